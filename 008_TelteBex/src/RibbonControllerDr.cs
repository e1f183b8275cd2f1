/*
 * Builds the Excel ribbon and cell, table, chart, pivot and formula-bar context menus as one XML
 * string, and routes every Office callback named in that XML to a shared menu manager. Office
 * calls GetCustomUI for the XML, then OnLoad, which creates the add-in context, wires one
 * feature-flag predicate into the flag gates, builds the add-in manager and the menu manager, and
 * optionally starts an agent sheet listener. After that, each click, label, image, tooltip,
 * enabled, visible and pressed callback forwards the control to the menu manager. OnBeginShutdown
 * and Dispose both stop the listener and close the add-in manager. A separate nullable flag read,
 * with a one-at-a-time background prefetch, feeds the registry targeted-delete gate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AddinAPI;
using TelteBex.AgentChannels;
using TelteBex.Properties;
using AddinExcelMenu.Helpers;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinMenu;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using WELRAREX.FeatureFlags;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using ExcelExtensions.FeatureFlags;
using SyncInterfaces.Models;
using IRibbonControl = Microsoft.Office.Core.IRibbonControl;
using IRibbonUI = Microsoft.Office.Core.IRibbonUI;

namespace TelteBex
{
    [ComVisible(true)]
    public partial class RibbonControllerDr : ExcelRibbon, IDisposable
    {
        /// <summary>
        /// Created in OnLoad and read by every ribbon callback below. The same instance is also
        /// handed to the UI context, the control objects and the agent dispatcher, so all menu
        /// paths share its handler state.
        /// </summary>
        private ExcelMenuManager _menuManager;
        public delegate global::RestSharp.Method MethodResolver();

        public delegate string SubmitUrlResolver(int documentId);

        private IAddinManager _addinManager;
        private IRibbonUI _ribbonUi;
        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked and Volatile calls. A value of 1
        /// means a background prefetch of the targeted-delete flag is running, so
        /// WarmTargetedDeleteFlag will not start another.
        /// </summary>
        private int _targetedDeleteWarmInFlight;

        /// <summary>
        /// Created in OnLoad with the sync context, ribbon handle and icon, then completed there
        /// with the add-in manager, resource manager and menu manager once those exist.
        /// </summary>
        private IUIContext _uiContext;

        // Agent-channels infra (idle unless enable_addin_excel_agent is on).
        private CommandDispatcher _agentDispatcher;
        /// <summary>
        /// Stays null when the agent flag is off or its setup throws, which is why every Stop call
        /// on it uses the null-conditional operator.
        /// </summary>
        private SheetCommandListener _agentSheetListener;

        // default size and styles for the main menu
        private const string _defaultMenuSize = " size='large'";

        /// <summary>
        /// Same callbacks as _defaultMenuHandlers but without getVisible. It is used on the main
        /// button inside each splitButton, whose visibility is already decided by the splitButton's
        /// own getVisible.
        /// </summary>
        private const string _defaultMenuHandlersNoVisibility =
            "  getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' ";

        /// <summary>
        /// Attribute fragment spliced into control tags. Each value names a public method on this
        /// class that Office calls by name through COM. The leading and trailing spaces keep
        /// attributes separated when fragments are concatenated back to back.
        /// </summary>
        private const string _defaultMenuHandlers =
            "  getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' ";

        /// <summary>
        /// Added separately to groups, menus and splitButtons that need runtime visibility but do
        /// not take the full handler set.
        /// </summary>
        private const string _defaultVisibilityHandler = " getVisible='OnRibbonVisible' ";
        /// <summary>
        /// Points the screentip of a control at OnRibbonGetTooltip. It is appended only to controls
        /// that show a runtime tooltip.
        /// </summary>
        private const string _defaultTooltipHandler = " getScreentip='OnRibbonGetTooltip'";

        /// <summary>
        /// Handler set for large drop-down menus: enabled, image and label come from callbacks, and
        /// size is fixed at large. Visibility is added separately where needed.
        /// </summary>
        private const string _defaultRibbonMenuHandler =
            " getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' getLabel='OnRibbonGetLabel' size='large'";

        /// <summary>
        /// Equivalent to _defaultRibbonMenuHandler plus _defaultVisibilityHandler in a single
        /// fragment. Drill-down menus receive it through DrillDownMenu.
        /// </summary>
        private const string _defaultRibbonMenuHandlerWithVisibility =
            " getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' getLabel='OnRibbonGetLabel' size='large'  getVisible='OnRibbonVisible' ";

        /// <summary>
        /// Same as _defaultRibbonMenuHandler but without a size attribute, so these menus and
        /// toggle buttons render at the ribbon's normal size.
        /// </summary>
        private const string _smallRibbonMenuHandler =
            " getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' getLabel='OnRibbonGetLabel'";

        /// <summary>
        /// Image and label only, with no getEnabled. It is used on groups and on context-menu
        /// submenus, which then stay enabled and take their visibility from
        /// _defaultVisibilityHandler where that is appended.
        /// </summary>
        private const string _defaultRibbonGroupMenuHandler = " getImage='OnRibbonGetImage' getLabel='OnRibbonGetLabel' ";
        private const string _defaultGetImage = " getImage='OnRibbonGetImage' ";

        /// <summary>
        /// Assembled once per instance from the constants and the two static builders, and returned
        /// unchanged by GetCustomUI. Control ids must be unique across the whole document, which is
        /// why repeated blocks carry suffixes such as _connect, _menu or _table_menu. The
        /// contextMenus section inserts menus into built-in Excel menus through idMso and
        /// insertBeforeMso, which needs the 2009/07 customui namespace.
        /// </summary>
        private string _ribbonXml = @"
<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui' onLoad='OnLoad'>
	<ribbon>
		<tabs>
			<tab id='tab_talvezo_1' label='Talvezo'>
<!-- Begin Connect Product -->
				<group id='analysis_root_connect' "+ _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					<button id='get_data_connect' "+ _defaultMenuSize + _defaultMenuHandlers + @"/>
					" + DrillDownMenu(5, _defaultRibbonMenuHandlerWithVisibility, "_connect") + @"
				</group>
				<group id='data_root_connect' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					<splitButton id='refresh_split_button_connect' " + _defaultMenuSize + _defaultVisibilityHandler + @" >
						<button id='refresh_ribbon_connect' " + _defaultMenuHandlersNoVisibility + _defaultTooltipHandler + @"/>
						<menu id='refresh_ribbon_menu_connect'>
							<button id='refresh_selected_cells_ribbon_connect' " + _defaultMenuHandlers + @"/>
							<button id='refresh_table_table_ribbon_connect' " + _defaultMenuHandlers + @"/>
						</menu>
					</splitButton>
					<button id='sync_now_connect' " + _defaultMenuSize + _defaultMenuHandlers + @"/>
				</group>
				<group id='export_root_connect' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					<menu id='export_root_menu_connect' " + _defaultTooltipHandler + _defaultRibbonMenuHandler + _defaultVisibilityHandler + @" >
						<button id='save_with_values_only_connect' " + _defaultMenuHandlers + @"/>
						<button id='export_as_pdf_connect' " + _defaultMenuHandlers + @"/>
						<button id='split_file_ribbon_connect' " + _defaultMenuHandlers + @"/>
					</menu>
                    <button id='lookups_connect' "+ _defaultMenuSize + _defaultMenuHandlers + _defaultTooltipHandler+@"/>
					<button id='date_picker_connect' "+ _defaultMenuSize + _defaultMenuHandlers + _defaultTooltipHandler+@"/>
					<button id='invite_user_connect' "+ _defaultMenuSize + _defaultMenuHandlers + @"/>
					<button id='functions_management_connect' "+ _defaultMenuSize + _defaultMenuHandlers + @"/>
                    <button id='embed_new_no_items_connect' " + _defaultTooltipHandler + _defaultMenuSize + _defaultMenuHandlers + @"/>
                    <menu id='embed_items_drop_down' " + _defaultTooltipHandler + _defaultRibbonMenuHandler + _defaultVisibilityHandler + @" >
                        <button id='embed_new_item_connect' " + _defaultMenuHandlers + @"/>
                        <button id='submit_embedded_items_connect' " + _defaultMenuHandlers + @"/>
                        <button id='manage_embedded_ranges_connect' " + _defaultMenuHandlers + @"/>
                    </menu>
					<menu id='dynamic_ranges_root_ribbon_connect' " + _defaultRibbonMenuHandlerWithVisibility + _defaultTooltipHandler + @" >
						<button id='dynamic_ranges_add_html_ribbon_connect' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
						<button id='dynamic_ranges_manage_html_ribbon_connect' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
						<toggleButton id='refresh_dynamic_ranges_connect' " + _smallRibbonMenuHandler + @" onAction='OnRibbonCheckboxDo' getPressed='OnRibbonCheckBoxGetPressed'/>
						<button id='dynamic_ranges_recover_ribbon_connect' " + _defaultMenuHandlers + @"/>
						<button id='dynamic_ranges_help_ribbon_connect' " + _defaultMenuHandlers + @"/>
					</menu>
				</group>
				<group id='unified_filters_group_connect' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					<splitButton id='unified_filters_root_connect' " + _defaultMenuSize + _defaultVisibilityHandler + @" >
						<button id='unified_manage_filters_connect' " + _defaultMenuHandlersNoVisibility + _defaultTooltipHandler +@"/>
						<menu id='unified_filters_menu_connect'>
							<button id='unified_clear_filters_connect' " + _defaultMenuHandlers + @"/>
						</menu>
					</splitButton>
					" + CreateMenuSection(10, "unified_filter_connect") + @"  
				</group>
				<group id='filters_root_connect' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					<button id='global_filter_connect' " + _defaultMenuSize + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
					" + CreateMenuSection(10, "filter_connect") + @"
				</group>
<!-- End Connect Product -->
				<group id='workflow' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					<button id='connect_file' "+ _defaultMenuSize + _defaultTooltipHandler +_defaultMenuHandlers + @"/>
					<button id='submit' "+ _defaultMenuSize + _defaultMenuHandlers+ _defaultTooltipHandler + @"/>
					<menu id='submit_file_status' " + _defaultTooltipHandler + _defaultRibbonMenuHandlerWithVisibility + @">
						<button id='submit_file_status_draft' " + _defaultMenuHandlers + @"/>
						<button id='submit_file_status_final' " + _defaultMenuHandlers + @"/>
					</menu>
					<splitButton id='refresh_split_button' " + _defaultMenuSize + _defaultVisibilityHandler + @" >
						<button id='refresh_ribbon' " + _defaultMenuHandlersNoVisibility + _defaultTooltipHandler + @"/>
						<menu id='refresh_ribbon_menu'>
							<button id='refresh_selected_cells_ribbon' " + _defaultMenuHandlers + @"/>
							<button id='refresh_table_table_ribbon' " + _defaultMenuHandlers + @"/>
						</menu>
					</splitButton>
					<button id='upgrade_version' " + _defaultTooltipHandler + _defaultMenuSize + _defaultMenuHandlers + @"/>
				</group>
				<group id='analysis_group_ribbon' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">                                
					" + DrillDownMenu(1, _defaultRibbonMenuHandlerWithVisibility) + @"
					<menu id='analysis_ribbon' " + _defaultTooltipHandler + _defaultRibbonMenuHandler + _defaultVisibilityHandler + @" >
						<button id='comparative_analysis' " + _defaultMenuHandlers + @"/>
						<menu id='vertical_analysis_root'" + _defaultGetImage + @" label='Contribution'>
							<button id='vertical_analysis_abs' " + _defaultMenuHandlers + @"/>
							<button id='vertical_analysis_pos_neg' " + _defaultMenuHandlers + @"/>
							<button id='analysis_off' " + _defaultMenuHandlers + @"/>
						</menu>
						<button id='drill_down_visual' " + _defaultMenuHandlers + @"/>       
					</menu>
				</group>
				<group id='group_data' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
                    <button id='get_data_fpna' "+ _defaultMenuSize + _defaultMenuHandlers + @"/>
					<splitButton id='report_split_button' " + _defaultMenuSize + _defaultVisibilityHandler + @" >
						<button id='report_builder_ribbon' " + _defaultMenuHandlersNoVisibility + _defaultTooltipHandler + @"/>
						<menu id='report_ribbon_menu'>
							<button id='report_ribbon_menu_ribbon' " + _defaultMenuHandlers + @"/>
							<button id='report_dynamic_settings_ribbon' " + _defaultMenuHandlers + @"/>
						</menu>
					</splitButton>
					<menu id='functions_ribbon' " + _defaultRibbonMenuHandler + _defaultTooltipHandler + _defaultVisibilityHandler + @">
						<button id='add_function_ribbon' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
						<button id='edit_selected_function_ribbon' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
						<button id='manage_function_ribbon' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
						<button id='data_explorer_ribbon' " + _defaultMenuHandlers + @"/>
						<menu id='function_advanced' label='Advanced'>
							<button id='test_function_ribbon' " + _defaultMenuHandlers + @"/>
						</menu>
					</menu>
					<menu id='report_ribbon' " + _defaultRibbonMenuHandler + _defaultTooltipHandler + _defaultVisibilityHandler + @">
						<button id='add_global_filter' " + _defaultMenuHandlers + @"/>
						<button id='clear_global_filters_ribbon_report' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
						<button id='clean_named_ranges' " + _defaultMenuHandlers + @"/>
						<button id='clean_reports' " + _defaultMenuHandlers + @"/>
					</menu>
					<menu id='auto_refresh_ribbon' " + _smallRibbonMenuHandler + _defaultTooltipHandler + _defaultVisibilityHandler + @">
						<button id='add_to_refresh_trigger_menu' " + _defaultMenuHandlers + @"/>
						<button id='manage_refresh_triggers_menu' " + _defaultMenuHandlers + @"/>
						<toggleButton id='refresh_onopen_triggers_menu' " + _smallRibbonMenuHandler + @" onAction='OnRibbonCheckboxDo' getPressed='OnRibbonCheckBoxGetPressed'/>
					</menu>
					<menu id='table_ribbon' " + _smallRibbonMenuHandler + _defaultTooltipHandler + _defaultVisibilityHandler + @">
						<button id='add_table_ribbon' " + _defaultMenuHandlers + @"/>
						<button id='edit_selected_table_ribbon' " + _defaultMenuHandlers + @"/>
						<button id='manage_tables_ribbon' " + _defaultMenuHandlers + @"/>
					</menu>
					<menu id='dynamic_ranges_root_ribbon' " + _smallRibbonMenuHandler + _defaultTooltipHandler + _defaultVisibilityHandler + @" >
						<button id='dynamic_ranges_add_html_ribbon' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
						<button id='dynamic_ranges_manage_html_ribbon' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
						<toggleButton id='refresh_dynamic_ranges' " + _smallRibbonMenuHandler + @" onAction='OnRibbonCheckboxDo' getPressed='OnRibbonCheckBoxGetPressed'/>
						<button id='dynamic_ranges_recover_ribbon' " + _defaultMenuHandlers + @"/>
						<button id='dynamic_ranges_help_ribbon' " + _defaultMenuHandlers + @"/>
					</menu>
				</group>
				<group id='group_report_view' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					<splitButton id='unified_filters_root' " + _defaultVisibilityHandler + @" >
						<button id='unified_manage_filters' " + _defaultMenuHandlersNoVisibility + _defaultTooltipHandler +@"/>
						<menu id='unified_filters_menu'>
							<button id='unified_clear_filters' " + _defaultMenuHandlers + @"/>
						</menu>
					</splitButton>
					<menu id='filters_ribbon' " + _smallRibbonMenuHandler + _defaultTooltipHandler + _defaultVisibilityHandler + @" >
						<button id='manage_filters_function_ribbon' " + _defaultMenuHandlers + @"/>
						<button id='add_global_filter_function_ribbon' " + _defaultMenuHandlers + @"/>
					</menu>
					<menu id='lists_button_ribbon' " + _smallRibbonMenuHandler + _defaultTooltipHandler + _defaultVisibilityHandler + @">
						<button id='manage_lists_function_ribbon' " + _defaultMenuHandlers + @"/>
					</menu>
					<button id='date_picker' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
					<button id='fx_report_view' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
					<menu id='roll_forward_root' " + _smallRibbonMenuHandler + _defaultVisibilityHandler + _defaultTooltipHandler + @" >
						<button id='rollforward_do_ribbon' " + _defaultMenuHandlers + @"/>
						<button id='rollforward_add_ribbon' " + _defaultMenuHandlers + @"/>
						<button id='rollforward_manage_ribbon' " + _defaultMenuHandlers + @"/>
					</menu>
				</group>
				<group id='group_budget_view' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					<splitButton id='budget_split_button' " + _defaultMenuSize + _defaultVisibilityHandler + @" >
						<button id='budget_builder_ribbon' " + _defaultMenuHandlersNoVisibility + _defaultTooltipHandler + @"/>
						<menu id='budget_ribbon_menu'>
							<button id='budget_dynamic_settings_ribbon' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
						</menu>
					</splitButton>
				</group>
				<group id='share_group' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					<menu id='publish_objects_menu' " + _defaultTooltipHandler + _defaultRibbonMenuHandler + _defaultVisibilityHandler + @" >
						<button id='published_objects_dashboards' " + _defaultMenuHandlers + @"/>
						<button id='manage_published_objects' " + _defaultMenuHandlers + @"/>
						<menu id='publish_advanced' label='Advanced'>
							<button id='manage_input_objects_menu' " + _defaultMenuHandlers + @"/>
							<button id='add_to_input_menu' " + _defaultMenuHandlers + @"/>
						</menu>
					</menu>
					<menu id='export_root_menu' " + _defaultTooltipHandler + _defaultRibbonMenuHandler + _defaultVisibilityHandler + @" >
						<button id='save_with_values_only' " + _defaultMenuHandlers + @"/>
						<button id='export_as_pdf' " + _defaultMenuHandlers + @"/>
						<button id='split_file_ribbon' " + _defaultMenuHandlers + @"/>
					</menu>
				</group>
				<group id='filters_group_ribbon' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					" + CreateMenuSection(10, "filter") + @"                
				</group>
				<group id='lists_group_ribbon' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">                
					" + CreateMenuSection(6, "list") + @"
				</group>
				<group id='group_info' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					<button id='process_name' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
					<button id='period_name' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
					<button id='dimension_1' tag='1' " + _defaultMenuHandlers + @"/>
					<button id='latest_not_latest' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
					<button id='open_status_ribbon' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
                    <button id='show_data_errors' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
					<button id='download_os_compatible_file' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
					<button id='scan_status_ribbon' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
				</group>
				<group id='user_info' " + _defaultRibbonGroupMenuHandler + @" >
					<button id='login_logout_big' " + _defaultMenuSize + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
					<menu id='account' " + _defaultRibbonMenuHandler + _defaultVisibilityHandler + _defaultTooltipHandler + @" >
						<button id='switch_add_in_to_connect' " + _defaultMenuHandlers + @"/> 
						<button id='switch_add_in_to_fpna' " + _defaultMenuHandlers + @"/>
						<button id='switch_add_in_to_cash' " + _defaultMenuHandlers + @"/> 
						<button id='billing' " + _defaultMenuHandlers + @"/>
						<button id='disconnect_file' " + _defaultMenuHandlers + @"/>
						<button id='login_logout' " + _defaultMenuHandlers + @"/>
						<button id='switch_organization' " + _defaultMenuHandlers + @"/>	
					</menu>
					<splitButton id='options_split_button' " + _defaultMenuSize + _defaultVisibilityHandler + @" >
						<button id='options_ribbon' " + _defaultMenuHandlersNoVisibility + _defaultTooltipHandler + @"/>
						<menu id='options_ribbon_menu'>
							<button id='knowledge_base_ribbon' " + _defaultMenuHandlers + @"/>
							<button id='university_button_connect' " + _defaultMenuHandlers + @"/>
							<button id='refresh_side_ribbon' " + _defaultMenuHandlers + @"/>
							<button id='clear_electron_cache' " + _defaultMenuHandlers + @"/>
							<button id='settings_ribbon' " + _defaultMenuHandlers + @"/>
							<button id='zip_log_ribbon' " + _defaultMenuHandlers + @"/>
							<button id='version_ribbon' " + _defaultMenuHandlers + @"/>
							<menu id='options_ribbon_advanced' " + _defaultVisibilityHandler + _defaultGetImage + @" getLabel='OnRibbonGetLabel' >
								<menuSeparator id='sep_13001'/>
								<button id='about_ribbon' " + _defaultMenuHandlers + @"/>
								<button id='sync_objects' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
								<button id='config_onedrive' " + _defaultMenuHandlers + _defaultTooltipHandler + @"/>
								<button id='unsupported_functions' " + _defaultMenuHandlers + @"/>
								<button id='performance_summary_ribbon' " + _defaultMenuHandlers + @"/>
								<button id='toggle_dr_control' " + _defaultMenuHandlers + @"/>
								<button id='test_llm' " + _defaultMenuHandlers + @"/>
								<button id='toggle_drill_down_favorites' " + _defaultMenuHandlers + @"/>
								<button id='events_log_ribbon' " + _defaultMenuHandlers + @"/>
								<button id='clear_global_filters_ribbon' " + _defaultMenuHandlers + @"/>
								<button id='clean_reports_tables_ribbon' " + _defaultMenuHandlers + @"/>
								<button id='used_functions_tables_ribbon' " + _defaultMenuHandlers + @"/>
								<button id='clean_named_ranges_functions_ribbon' " + _defaultMenuHandlers + @"/>
								<button id='ribbon_language' " + _defaultMenuHandlers + @"/>
								<button id='volatile_functions' " + _defaultMenuHandlers + @"/>
								<button id='reset_document_password' " + _defaultMenuHandlers + @"/>
								<button id='saved_as_files_ribbon' " + _defaultMenuHandlers + @"/>
								<button id='extended_logs_ribbon' " + _defaultMenuHandlers + @"/>
								<button id='remove_active_content' " + _defaultMenuHandlers + @"/>
								<menu id='legacy_tables_sub' label='Legacy Tables'>
									<button id='show_legacy_tables' " + _defaultMenuHandlers + @"/>
									<button id='convert_table' " + _defaultMenuHandlers + @"/>
								</menu>
								<button id='getting_started' " + _defaultMenuHandlers + @"/>
							</menu>
						</menu>
					</splitButton>
					<button id='upgrade_version_connect' " + _defaultTooltipHandler + _defaultMenuHandlers + _defaultMenuSize + @"/>
				</group>
				<group id='additional_root_connect' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					<button id='gift_connect' " + _defaultMenuHandlers + _defaultMenuSize + @"/>
				</group>
                
			</tab>
		</tabs>
	</ribbon>
	<contextMenus>
		<contextMenu idMso='ContextMenuCell'>
			<menu id='TalveZoRoot' label='Talvezo' insertBeforeMso='Cut'>
                " + DrillDownMenu(2, _defaultRibbonGroupMenuHandler, "_menu") + @"    
				<menu id='report_functions_menu' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					<button id='add_function_menu' " + _defaultMenuHandlers + @"/>
					<button id='edit_selected_function_menu' " + _defaultMenuHandlers + @"/>
					<button id='refresh_selected_cells_menu' " + _defaultMenuHandlers + @"/>
					<button id='manage_function_menu' " + _defaultMenuHandlers + @"/>
					<button id='data_explorer_menu' " + _defaultMenuHandlers + @"/>
				</menu>
				<menu id='ai_menu_root' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					<button id='ai_explain_menu' " + _defaultMenuHandlers + @"/>					
					<button id='ai_variance_analysis' " + _defaultMenuHandlers + @"/>					
				</menu>
                <button id='formula_bar_select_parameter_menu' " + _defaultMenuHandlers + @"/>
				<button id='refresh_menu' " + _defaultMenuHandlers + @"/>
				<button id='comparative_analysis_menu' " + _defaultMenuHandlers + @"/>
			</menu>
		</contextMenu>
		<contextMenu idMso='ContextMenuChartArea'>
			<menu id='TalveZoRootChartArea' label='Talvezo' insertBeforeMso='Cut'>
				<button id='copy_embedded_picture_data_chart' " + _defaultMenuHandlers + @"/>
			</menu>
		</contextMenu>
		<contextMenu idMso='ContextMenuListRange'>
			<menu id='TalveZoRootTable' label='Talvezo' insertBeforeMso='Cut'>                
                " + DrillDownMenu(3, _defaultRibbonGroupMenuHandler, "_table_menu") + @"
				<menu id='report_functions_table_menu' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					<button id='add_function_table_menu' " + _defaultMenuHandlers + @"/>
					<button id='edit_selected_function_table_menu' " + _defaultMenuHandlers + @"/>
					<button id='refresh_selected_cells_table_menu' " + _defaultMenuHandlers + @"/>
					<button id='manage_function_table_menu' " + _defaultMenuHandlers + @"/>
					<button id='data_explorer_table_menu' " + _defaultMenuHandlers + @"/>
				</menu>
				<menu id='table_table_menu' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					<button id='add_table_menu' " + _defaultMenuHandlers + @"/>
					<button id='edit_selected_table_menu' " + _defaultMenuHandlers + @"/>
					<button id='manage_tables_table_menu' " + _defaultMenuHandlers + @"/>
					<button id='refresh_table_table_menu' " + _defaultMenuHandlers + @"/>
				</menu>
			</menu>
		</contextMenu>
		<contextMenu idMso='ContextMenuCellLayout'>
			<menu id='TalveZoRootPagePreview' label='Talvezo' insertBeforeMso='Cut'>                                        
                " + DrillDownMenu(4, _defaultRibbonGroupMenuHandler, "_preview_menu") + @"
				<menu id='report_functions_page_preview_menu' " + _defaultRibbonGroupMenuHandler + _defaultVisibilityHandler + @">
					<button id='add_function_page_preview_menu' " + _defaultMenuHandlers + @"/>
					<button id='edit_selected_function_page_preview_menu' " + _defaultMenuHandlers + @"/>
					<button id='refresh_selected_cells_page_preview_menu' " + _defaultMenuHandlers + @"/>
					<button id='manage_function_page_preview_menu' " + _defaultMenuHandlers + @"/>
					<button id='data_explorer_page_preview_menu' " + _defaultMenuHandlers + @"/>
				</menu>
				<button id='refresh_page_preview_menu' " + _defaultMenuHandlers + @"/>
				<button id='comparative_analysis_page_preview_menu' " + _defaultMenuHandlers + @"/>
			</menu>
		</contextMenu>
		<contextMenu idMso='ContextMenuPivotTable'>
			<menu id='TalveZoRootPivot' label='Talvezo' insertBeforeMso='Copy'>
				<button id='drill_down_ribbon_save_favorite_pivot' " + _defaultMenuHandlers + @"/>
				<button id='drilldown_settings_pivot' " + _defaultMenuHandlers + @"/>
			</menu>
		</contextMenu>
		<contextMenu idMso='ContextMenuFormulaBar'>
			<menu id='TalveZoRootFormulaBar' label='Talvezo' insertBeforeMso='Cut'>
				<button id='formula_bar_select_parameter' " + _defaultMenuHandlers + @"/>
			</menu>
		</contextMenu>
	</contextMenus>
</customUI>";

        public void OnLoad(IRibbonUI ribbon)
        {
            // Keeps the handle Office passes in. It is also placed into the UI context built on
            // the next line.
            _ribbonUi = ribbon;
            // The UI context starts with only the sync context, ribbon handle and icon.
            // AddinManager, ResourceManager and MenuManager are filled in further down, after the
            // add-in manager is initialised.
            _uiContext = new UIContext
            {
                SynchronizationContext = ValsaNix.WinFormsSyncContext,
                RibbonUI = _ribbonUi,
                AppIcon = Resources_en_US.Hippo
            };
            // Replaces the static application context. Every later step in this method, including
            // the flag predicate and the add-in manager, reads from this instance, so it must be
            // assigned first.
            AddinUtils.AppContext = new AddinContext();
            // Compression follows the local configuration. The trace format carries a single {0}
            // placeholder with an msexcel- prefix.
            AddinUtils.AppContext.RequestSettings = new RestRequestSettings
            {
                AllowRestRequestCompression =  AddinUtils.GetLocalConfig().AllowRestRequestCompression,
                RestRequestTraceFormat = "msexcel-{0}"
            };
            // The provider is initialised with the context before any flag is read. The predicate
            // below and TryGetTargetedDeleteFlag both call it.
            UnleashFeatureFlagsProvider.Initialize(AddinUtils.AppContext);
            // Single predicate shared by every flag gate. It is evaluated each time a gate calls
            // it, so the answer follows whatever configuration the context holds at that moment.
            Func<string, bool> ffPredicate = flagName =>
            {
                ConfigSettings cfg = AddinUtils.AppContext?.ConfigSettings;
                // With no configuration, or with an organisation id or user id of 0, the flag
                // reads as off without asking the provider. For example, OrganizationId 12 with
                // UserId 0 returns false.
                if (cfg == null || cfg.OrganizationId == 0 || cfg.UserId == 0)
                {
                    return false;
                }
                // The flag is evaluated for this organisation, user and environment. The same
                // three values are used in TryGetTargetedDeleteFlag.
                FeatureFlagsContext ctx = new FeatureFlagsContext(cfg.OrganizationId, cfg.UserId, cfg.GetEnvironment());
                return UnleashFeatureFlagsProvider.IsEnabled(flagName, ctx);
            };
            // Publish the predicate to the ExcelExtensions feature-flag gates.
            DynamicRangeFeatureFlags.Initialize(ffPredicate);
            // The gates receive a delegate rather than a value, so nothing here has to be re-run
            // when the configuration later gains nonzero ids.
            DrillDownFeatureFlags.Initialize(ffPredicate);
            ScanIndicationFeatureFlags.Initialize(ffPredicate);
            ScanProgressAnalyticsFeatureFlags.Initialize(ffPredicate);
            PublishFeatureFlags.Initialize(ffPredicate);
            FilterFeatureFlags.Initialize(ffPredicate);
            MetricFeatureFlags.Initialize(ffPredicate);
            SplitFeatureFlags.Initialize(ffPredicate);
            OpenBootstrapFeatureFlags.Initialize(ffPredicate);
            NotificationEventsFeatureFlags.Initialize(ffPredicate);
            ExTableFeatureFlags.Initialize(ffPredicate);
            // This is the last of twelve gates initialised with the same predicate. All of them
            // are set before the add-in manager is built.
            AgentAnnouncementFeatureFlags.Initialize(ffPredicate);
            // Built with the context and UI context created above and with Excel's Application
            // object. Init runs before ControlObjects is touched on the following lines.
            ExcelAddinManager addinManager = new ExcelAddinManager(AddinUtils.AppContext, _uiContext, ExcelDnaUtil.Application);
            addinManager.Init();
            // Server-takeover logout gate, wired as a Func<bool>.
            addinManager.ControlObjects.SessionExpiryGate.LegacyImmediateLogout = () => ffPredicate("session_expired__legacy_immediate_logout");
            // Registry targeted delete, wired as a predicate into the gate — same shape as SessionExpiryGate.
            addinManager.ControlObjects.WidgetRegistryGate.TargetedDelete = TryGetTargetedDeleteFlag;
            // Telemetry export gate — the predicate is evaluated later, not at OnLoad time.
            addinManager.InitTelemetry(() => ffPredicate("telemetry__otlp_export"));
            // The field is set only after Init and gate wiring, so callbacks that read
            // _addinManager see a configured manager.
            _addinManager = addinManager;
            // Combines the add-in manager, its control objects and a fresh range-selection helper.
            // It is the target of every ribbon callback and of the agent dispatcher.
            _menuManager = new ExcelMenuManager
            {
                AddinManager = _addinManager,
                Ctrl = addinManager.ControlObjects,
                RangeUserSelection = new RangeUserSelection()
            };
            // The UI context and the control objects below receive the same menu-manager instance,
            // so handlers reached through either see the same state.
            _uiContext.AddinManager = _addinManager;
            _uiContext.ResourceManager = addinManager.ControlObjects.RM;
            _uiContext.MenuManager = _menuManager;
            addinManager.ControlObjects.MenuManager = _menuManager;
            // Both static loaders run before BuildMenuHandlers scans the two assemblies listed
            // next.
            AddinMenuStaticLoader.Load();
            AddinExcelMenu.AddinExcelMenu.Load();
            // Handlers are collected only from these two assemblies, looked up by name.
            var assemblies = new List<Assembly>
            {
                DynamicLoader.GetAssemblyByName("AddinMenu"),
                DynamicLoader.GetAssemblyByName("AddinExcelMenu"),
            };
            // After this call the menu manager can answer the callbacks named in _ribbonXml.
            _menuManager.BuildMenuHandlers(assemblies.ToArray());

            // Bring up the agent-channels pump. Gated init: when
            // enable_addin_excel_agent is off the workbook has no listener and the
            // ribbon is the only menu driver. Failures here are non-blocking — the
            // ribbon must keep working for the user.
            if (_addinManager.HasFeatureFlag("enable_addin_excel_agent"))
            {
                try
                {
                    // Collaborators for the agent pipeline. The presence gate is fed by the add-in
                    // manager's widget data provider.
                    var resolver = new ExcelWorkbookResolver();
                    var controlSheet = new AgentControlSheet();
                    var presenceGate = new AgentPresenceGate(
                        new WidgetDataPresenceSource(_addinManager.WidgetDataProvider));
                    // The dispatcher is given the same menu manager the ribbon uses, plus the UI
                    // sync context, so agent commands go through the same handlers as ribbon
                    // clicks.
                    _agentDispatcher = new CommandDispatcher(_menuManager, resolver, ValsaNix.WinFormsSyncContext);
                    // Excel's Application is cast to the interop type the listener expects. The
                    // listener also takes the dispatcher, control sheet, sync context and presence
                    // gate.
                    _agentSheetListener = new SheetCommandListener(
                        (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application,
                        _agentDispatcher,
                        controlSheet,
                        ValsaNix.WinFormsSyncContext,
                        presenceGate);
                    // Started only after every collaborator exists. If any constructor above
                    // throws, Start is never reached and _agentSheetListener stays null.
                    _agentSheetListener.Start();
                }
                catch (Exception ex)
                {
                    // The error is logged and not rethrown, so OnLoad completes and the ribbon
                    // keeps working without the agent listener.
                    ExceptionUtils.LogExceptionError(ex, "OnLoad: agent channels init");
                }
            }
        }

        /// <summary>
        /// Office calls this as it begins shutting down. Each step below has its own try/catch, so
        /// a failure in one does not skip the rest.
        /// </summary>
        public override void OnBeginShutdown(ref Array custom)
        {
            try
            {
                LogHelper.Info("OnBeginShutdown->Call base");
                // ExcelRibbon's own shutdown handling runs first, with the custom array passed
                // through by reference.
                base.OnBeginShutdown(ref custom);
                LogHelper.Info("OnBeginShutdown->End Call base");
            }
            catch
            {
                // ignored
            }

            // Removal of the IntelliSense server is its own step, so a throw here still lets the
            // listener stop and the manager close.
            try
            {
                // The IntelliSense server is only uninstalled when ValsaNix.IsVelixoPresent
                // returns false.
                if (!ValsaNix.IsVelixoPresent())
                {
                    ExcelDna.IntelliSense.IntelliSenseServer.Uninstall();
                }
            }
            catch
            {
                // ignored
            }

            try
            {
                // Stops the agent listener before the add-in manager closes. The null-conditional
                // operator skips this when the listener was never created.
                _agentSheetListener?.Stop();
            }
            catch
            {
                // ignored
            }
            
            try
            {
                // May also run from Dispose. Each call is wrapped in its own catch.
                _addinManager?.OnClose();
            }
            catch
            {
                // ignored
            }
            
            try
            {
                // Runs last so that the earlier steps can still write log entries.
                LogHelper.ShutDown();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Generates count minus 1 buttons, numbered from 1. For example, CreateMenuSection(10,
        /// "filter") yields ids filter_1 through filter_9 with tags '1' to '9', and
        /// CreateMenuSection(6, "list") yields list_1 through list_5. Each button gets the tooltip
        /// and full handler set, including getVisible, so unused slots can be hidden at runtime.
        /// </summary>
        private static string CreateMenuSection(int count, string prefix)
        {
            // 512 is only the starting capacity; the builder grows as buttons are appended.
            var sb = new StringBuilder(512); // Optional: preinitialize the capacity
            // filters and lists menus are limited to 10 elements each
            // they start at 1 as favorite is entrance 0
            for (var i = 1; i < count; i++)
            {
                // The three pieces are joined in order. For i = 3 with prefix "list", the output
                // is a button with id 'list_3', the tooltip and default handlers, and tag='3'.
                sb.AppendThree(@"<button id='", $@"{prefix}_{i}'", $@"{_defaultTooltipHandler} {_defaultMenuHandlers} tag='{i}'/>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns one drill-down menu with 20 numbered favourite buttons tagged 1 to 20, plus
        /// save, settings, by-pivot, list and clean buttons. The postfix keeps ids unique across
        /// its five uses (_connect, none, _menu, _table_menu, _preview_menu). sep gives the
        /// separator a distinct id, sep1 to sep5.
        /// </summary>
        private static string DrillDownMenu(int sep, string defaultHandler, string postfix = "")
        {
            // new dynamic menu
            return $@"<menu id='drill_down_root_ribbon{postfix}' {_defaultTooltipHandler} {defaultHandler}>                   
                    <menu id='drilldown_by_pivot_favorites{postfix}' {_defaultRibbonGroupMenuHandler}>
                        <button id='drill_down_ribbon_save_favorite{postfix}' {_defaultMenuHandlers}/>
                        <button id='drilldown_settings{postfix}' {_defaultMenuHandlers}/>
                        <menuSeparator id='sep{sep}'/> 
                        <button id='drilldown_by_pivot_favorites_1{postfix}'  {_defaultMenuHandlers} tag='1'/>
                        <button id='drilldown_by_pivot_favorites_2{postfix}'  {_defaultMenuHandlers} tag='2'/>
                        <button id='drilldown_by_pivot_favorites_3{postfix}'  {_defaultMenuHandlers} tag='3'/>
                        <button id='drilldown_by_pivot_favorites_4{postfix}'  {_defaultMenuHandlers} tag='4'/>
                        <button id='drilldown_by_pivot_favorites_5{postfix}'  {_defaultMenuHandlers} tag='5'/>
                        <button id='drilldown_by_pivot_favorites_6{postfix}'  {_defaultMenuHandlers} tag='6'/>
                        <button id='drilldown_by_pivot_favorites_7{postfix}'  {_defaultMenuHandlers} tag='7'/>
                        <button id='drilldown_by_pivot_favorites_8{postfix}'  {_defaultMenuHandlers} tag='8'/>
                        <button id='drilldown_by_pivot_favorites_9{postfix}'  {_defaultMenuHandlers} tag='9'/>
                        <button id='drilldown_by_pivot_favorites_10{postfix}'  {_defaultMenuHandlers} tag='10'/>
                        <button id='drilldown_by_pivot_favorites_11{postfix}'  {_defaultMenuHandlers} tag='11'/>
                        <button id='drilldown_by_pivot_favorites_12{postfix}'  {_defaultMenuHandlers} tag='12'/>
                        <button id='drilldown_by_pivot_favorites_13{postfix}'  {_defaultMenuHandlers} tag='13'/>
                        <button id='drilldown_by_pivot_favorites_14{postfix}'  {_defaultMenuHandlers} tag='14'/>
                        <button id='drilldown_by_pivot_favorites_15{postfix}'  {_defaultMenuHandlers} tag='15'/>
                        <button id='drilldown_by_pivot_favorites_16{postfix}'  {_defaultMenuHandlers} tag='16'/>
                        <button id='drilldown_by_pivot_favorites_17{postfix}'  {_defaultMenuHandlers} tag='17'/>
                        <button id='drilldown_by_pivot_favorites_18{postfix}'  {_defaultMenuHandlers} tag='18'/>
                        <button id='drilldown_by_pivot_favorites_19{postfix}'  {_defaultMenuHandlers} tag='19'/>
                        <button id='drilldown_by_pivot_favorites_20{postfix}'  {_defaultMenuHandlers} tag='20'/>
                    </menu>
                    <button id='drilldown_by_pivot{postfix}' {_defaultMenuHandlers}/>                    
                    <button id='drilldown_list{postfix}'  {_defaultMenuHandlers}/>                    
                    <button id='drilldown_clean{postfix}' {_defaultMenuHandlers}/>                    
                </menu>";
        }

        #region RIBBON DR MENU
        /// <summary>
        /// Try to initialize the sync context
        /// https://github.com/Excel-DNA/Samples/blob/master/ThreadChecker/ThreadChecker.cs
        /// </summary>
        private void InitSyncContext()
        {
            // Excel-DNA will normally assign a propert SynchronizationContext to the current (main) thread 
            // before making ribbon callbacks.
            if (SynchronizationContext.Current == null)
            {
                // The assigned context is the WinFormsSyncContext held by ValsaNix. With it in
                // place, code after an await in the async handlers resumes through that context
                // rather than on a thread-pool thread.
                SynchronizationContext.SetSynchronizationContext(ValsaNix.WinFormsSyncContext);
            }
        }
        
        /// <summary>
        /// ribbonId is ignored; the same XML is returned for any request.
        /// </summary>
        public override string GetCustomUI(string ribbonId)
        {
            // Office reads this XML before calling OnLoad, so every callback named in it must
            // exist as a public method on this class.
            return _ribbonXml;
        }

        /// <summary>
        /// async void because Office expects a void callback. Any exception has to be caught
        /// inside, or it would surface on the sync context with no caller to observe it.
        /// </summary>
        public async void OnRibbonClick(IRibbonControl control)
        {
            try
            {
                // Runs before the await, so the continuation inside the menu manager resumes on
                // the UI context.
                InitSyncContext();
                // Office gets control back at the first incomplete await, so the ribbon is not
                // blocked while the handler finishes.
                await _menuManager.OnRibbonClick(control);
            }
            catch (Exception e)
            {
                // The error is logged and the click simply ends. Nothing is reported back to
                // Office.
                ExceptionUtils.LogExceptionError(e, nameof(OnRibbonClick));
            }
        }

        /// <summary>
        /// Office calls this for every control with getLabel. It has no try/catch, so an exception
        /// from the menu manager reaches Office.
        /// </summary>
        public string OnRibbonGetLabel(IRibbonControl control)
        {
            return _menuManager.OnRibbonGetLabel(control);
        }

        /// <summary>
        /// Wired to the toggle buttons' onAction. val is the new pressed state Office passes in.
        /// </summary>
        public async void OnRibbonCheckboxDo(IRibbonControl control, bool val)
        {
            try
            {
                InitSyncContext();
                // Follows the same pattern as OnRibbonClick: the context is ensured first, then
                // the await, and failures are only logged.
                await _menuManager.OnCheckBoxDo(control, val);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, nameof(OnRibbonCheckboxDo));
            }
        }

        /// <summary>
        /// Supplies the pressed state of the toggle buttons through their getPressed attribute.
        /// </summary>
        public bool OnRibbonCheckBoxGetPressed(IRibbonControl control)
        {
            return _menuManager.OnRibbonCheckBoxGetPressed(control);
        }

        /// <summary>
        /// Backs every getScreentip attribute added through _defaultTooltipHandler.
        /// </summary>
        public string OnRibbonGetTooltip(IRibbonControl control)
        {
            return _menuManager.OnRibbonGetTooltip(control);
        }

        /// <summary>
        /// Office calls this for every control carrying getEnabled. The answer comes entirely from
        /// the menu manager.
        /// </summary>
        public bool OnRibbonEnabled(IRibbonControl control)
        {
            return _menuManager.OnRibbonEnabled(control);
        }

        /// <summary>
        /// Decides which groups, menus and buttons are shown, including the numbered filter, list
        /// and favourite slots.
        /// </summary>
        public bool OnRibbonVisible(IRibbonControl control)
        {
            return _menuManager.OnRibbonVisible(control);
        }

        /// <summary>
        /// Returns a Bitmap for every getImage attribute, groups included.
        /// </summary>
        public Bitmap OnRibbonGetImage(IRibbonControl control)
        {
            return _menuManager.OnRibbonGetImage(control);
        }

        /// <summary>
        /// Performs the same listener-stop and manager-close steps as OnBeginShutdown, each guarded
        /// separately.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _agentSheetListener?.Stop();
            }
            catch
            {
                // ignored
            }
            try
            {
                // No null-conditional here. If OnLoad never ran, the NullReferenceException from a
                // null _addinManager is caught by the empty catch below.
                _addinManager.OnClose();
            }
            catch
            {
                // ignored
            }
        }
        #endregion

        // Targeted-delete feature flag. Without a usable configuration or a cached
        // value it returns null so registry work stays on the direct (non-targeted)
        // path. On a cache miss a fire-and-forget prefetch is started so a later
        // delete sees a real value.
        private bool? TryGetTargetedDeleteFlag()
        {
            // Returns one of three values: true or false from the cached flag, and null for no
            // usable configuration, a cache miss, or any exception.
            try
            {
                ConfigSettings cfg = AddinUtils.AppContext?.ConfigSettings;
                // Same guard as the shared predicate, but the result is null instead of false, so
                // the gate treats it as unknown rather than off.
                if (cfg == null || cfg.OrganizationId == 0 || cfg.UserId == 0)
                {
                    return null;
                }
                FeatureFlagsContext ctx = new FeatureFlagsContext(cfg.OrganizationId, cfg.UserId, cfg.GetEnvironment());
                // Only a cached value is used here. On a hit, its stored boolean is returned
                // directly.
                if (UnleashFeatureFlagsProvider.TryGetCachedEnabled("addin_tables__registry_targeted_delete", ctx, out bool enabled))
                {
                    return enabled;
                }

                // Cache miss — warm this one flag's value without awaiting it, so the
                // thread a registry delete runs on is never stalled.
                WarmTargetedDeleteFlag(ctx);
                // Returns null immediately after starting the prefetch. The delete that triggered
                // the miss takes the direct path, and a later call may find the value cached.
                return null;
            }
            catch (Exception e)
            {
                // A flag read must never break the delete path — warn and fall
                // back to the direct path.
                ExceptionUtils.LogExceptionWarn(e, nameof(TryGetTargetedDeleteFlag));
                // Any exception in the configuration or flag read ends here as a warning and a
                // null result.
                return null;
            }
        }

        // Fire-and-forget, interlocked so rapid deletes only ever kick off one warm at a
        // time.
        private void WarmTargetedDeleteFlag(FeatureFlagsContext ctx)
        {
            // Atomically sets the flag from 0 to 1 and returns the old value. For example, two
            // deletes arriving together: the first sees 0, sets 1 and starts the task, and the
            // second sees 1 and returns.
            if (Interlocked.CompareExchange(ref _targetedDeleteWarmInFlight, 1, 0) != 0)
            {
                return;
            }

            // The task is not awaited and its Task result is discarded, so the caller's thread
            // continues immediately.
            Task.Run(async () =>
            {
                try
                {
                    // The token cancels after 10 seconds. That cancellation surfaces as
                    // OperationCanceledException, which the first catch below handles.
                    using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                    {
                        // Prefetches only the targeted-delete flag for the same context built in
                        // TryGetTargetedDeleteFlag. ConfigureAwait(false) keeps the continuation
                        // off any captured context.
                        await UnleashFeatureFlagsProvider.PrefetchAsync(
                            new[] { "addin_tables__registry_targeted_delete" },
                            ctx,
                            cts.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // silent — the 10s safety timeout is not an error; retried next delete.
                    LogHelper.Debug($"{nameof(WarmTargetedDeleteFlag)} — warm timed out; retrying on the next delete");
                }
                catch (Exception e)
                {
                    // Other failures are logged as warnings. As with a timeout, the next cache
                    // miss starts a new attempt.
                    ExceptionUtils.LogExceptionWarn(e, nameof(WarmTargetedDeleteFlag));
                }
                finally
                {
                    // Runs on success, timeout and error alike. Resetting the flag to 0 lets the
                    // next cache miss start a fresh prefetch; without it, no further warm would
                    // ever run.
                    Volatile.Write(ref _targetedDeleteWarmInFlight, 0);
                }
            });
        }
    }
}
