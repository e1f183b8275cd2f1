/*
 * Wires a PowerPoint add-in to its shared add-in framework. PowerPointEvents listens to PowerPoint
 * window and presentation events. When EnableEvents is true, each handler asks the UI context to
 * invalidate the ribbon, and opening a presentation also hands that file to the widget data
 * provider. RibbonController gives Office the ribbon and context-menu XML. When Office calls
 * OnLoad, it builds the UI context, the static app context, the PowerPoint add-in manager and the
 * menu manager. Each callback named in the XML then forwards to that menu manager, so OnLoad has
 * to run before any other ribbon callback can do anything.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinManagers;
using AddinMenu;
using Talvezo.DotNet.WinUtils;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using SyncInterfaces.Interfaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using AddinInterfaces;
using DotNetUtils;
using Office = Microsoft.Office.Core;

namespace RenviVex
{
    /// <summary>
    /// The caller assigns the properties before calling Init. Init reads Application immediately,
    /// and the handlers later use UiContext and, on open, AddinManager and GlobalEventsPublisher is
    /// not read by any code here.
    /// </summary>
    public class PowerPointEvents : IHostAppEvents
    {
        #region IHostAppEvents


        public Microsoft.Office.Interop.PowerPoint.Application Application { get; set; }

        public IAddinManager AddinManager { get; set; }

        public IUIContext UiContext { get; set; }
        public IGlobalEventsPublisher GlobalEventsPublisher { get; set; }
        /// <summary>
        /// Starts as true. While it is false, every handler returns at once and touches neither the
        /// ribbon nor the data provider.
        /// </summary>
        public bool EnableEvents { get; set; } = true;

        #endregion IHostAppEvents

        /// <summary>
        /// Each += adds another subscription, so calling Init twice would make each handler run
        /// twice per event.
        /// </summary>
        public void Init()
        {
            Application.WindowActivate += Application_WindowActivate;
            Application.WindowDeactivate += Application_WindowDeactivate;
            Application.PresentationSave += Application_PresentationSave;
            Application.PresentationBeforeClose += Application_PresentationBeforeClose;
            Application.PresentationOpen += Application_PresentationOpen;
        }

        /// <summary>
        /// Does nothing, so the handlers attached in Init stay attached after End.
        /// </summary>
        public void End()
        {
        }

        /// <summary>
        /// Deactivating a window refreshes the ribbon, so controls that depend on the active
        /// presentation are asked for their state again.
        /// </summary>
        private void Application_WindowDeactivate(Presentation Pres, DocumentWindow Wn)
        {
            if (!EnableEvents)
                return;

            ForceInvalidateRibbon();
        }

        /// <summary>
        /// Does the same refresh as deactivation, so the ribbon reflects the window that just
        /// became active.
        /// </summary>
        private void Application_WindowActivate(Presentation Pres, DocumentWindow Wn)
        {
            if (!EnableEvents)
                return;

            ForceInvalidateRibbon();
        }

        /// <summary>
        /// The inner call already catches and logs its own exceptions, so this outer catch only
        /// covers anything thrown outside that call.
        /// </summary>
        private void Application_PresentationSave(Presentation Pres)
        {
            if (!EnableEvents)
                return;

            try
            {
                ForceInvalidateRibbon();
            }
            catch (Exception e)
            {
                e.LogExceptionError("App_WorkbookAfterSave");
            }
        }

        /// <summary>
        /// Cancel is never assigned, so PowerPoint always goes on closing. The two Info lines log
        /// the file path before the refresh and a marker after it, which shows whether the refresh
        /// finished.
        /// </summary>
        private void Application_PresentationBeforeClose(Presentation Pres, ref bool Cancel)
        {
            if (!EnableEvents)
                return;
            
            try
            {
                DotNetUtils.LogHelper.Info($"Closing {Pres.FullName}");
                ForceInvalidateRibbon();
                DotNetUtils.LogHelper.Info("Close after invalidate.");
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{nameof(Application_PresentationBeforeClose)}");
            }
        }

        /// <summary>
        /// The method is async void because PowerPoint's event delegate returns void. PowerPoint
        /// gets control back at the first await that has not completed, and the rest runs later.
        /// The try/catch wraps the await, so a failure in HandleDocumentOpen is logged here and not
        /// lost.
        /// </summary>
        private async void Application_PresentationOpen(Presentation Pres)
        {
            if (!EnableEvents)
                return;

            try
            {
                // The using block ends only after the awaited task finishes, so the token source
                // stays alive for the whole call that uses context.Cts.
                using (var cts = new System.Threading.CancellationTokenSource())
                {
                    IWidgetDataProvider dataProvider = AddinManager.WidgetDataProvider;
                    // The full path of the presentation is the key for the server data and also
                    // for the running-app context on the lines below. A presentation that has
                    // never been saved gives whatever FullName PowerPoint reports for it.
                    AddinInterfaces.Models.ManagedFileServerData pres = AddinManager.WidgetDataProvider.GetOrCreateServerData(Pres.FullName);
                    // Pairs the server data for this file with the UI context, so the data
                    // provider can reach both the data and the ribbon.
                    AddinInterfaces.Models.CallContext context = new AddinInterfaces.Models.CallContext(pres, UiContext);
                    context.Cts = cts;
                    context.RunningApp = AddinManager.CurrentContext(Pres, Pres.FullName);
                    // The analytics object is built from the same context, and FILE_OPEN marks
                    // this call as the open case.
                    await dataProvider.HandleDocumentOpen(context, new AnalyticsDataPowerPoint(AnalyticsConstants.FILE_OPEN, context));
                    
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{nameof(Application_PresentationOpen)}");
            }
            
        }

        /// <summary>
        /// Every event handler above uses this method. It catches any exception from
        /// InvalidateRibbon, including the NullReferenceException thrown when UiContext is unset,
        /// and logs it as a warning, so a failed refresh never stops the event.
        /// </summary>
        private void ForceInvalidateRibbon()
        {
            try
            {
                UiContext.InvalidateRibbon();
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn($"{nameof(ForceInvalidateRibbon)}");
            }
        }
    }

    [ComVisible(true)]
    public partial class RibbonController : Office.IRibbonExtensibility
    {
        /// <summary>
        /// These are ribbon attribute fragments that can be spliced into generated control XML.
        /// Each callback name in them must match a public method of this class, because Office
        /// finds callbacks by name.
        /// </summary>
        private const string _defaultMenuSize = " size='large'";
        private const string _defaultMenuHandlers = @"  getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' ";
        private const string _defaultMenuHandlersDisabled = @"  getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' enabled='false' getImage='OnRibbonGetImage' ";
        private const string _defaultVisibilityHandler = @" getVisible='OnRibbonVisible' ";
        private const string _defaultTooltipHandler = @" getScreentip='OnRibbonGetTooltip'";

        private const string _defaultRibbonMenuHandlerDisabled = @" enabled='false' getImage='OnRibbonGetImage' getLabel='OnRibbonGetLabel' size='large'";
        private const string _defaultRibbonMenuHandler = @" getEnabled='OnRibbonEnabled'  getImage='OnRibbonGetImage' getLabel='OnRibbonGetLabel' size='large'";
        private const string _defaultRibbonGroupMenuHandler = @" getImage='OnRibbonGetImage' getLabel='OnRibbonGetLabel' ";
        private const string _defaultMenuHandlersNoVisibility = @"  getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' ";
        private const string _defaultRibbonMenuHandlerWithVisibility = @" getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' getLabel='OnRibbonGetLabel' size='large'  getVisible='OnRibbonVisible' ";

        /// <summary>
        /// Set in OnLoad. Until then it is null, and Dispose only relies on its own try/catch.
        /// </summary>
        private IAddinManager _addinManager;

        /// <summary>
        /// Must be set before Office calls OnLoad, because OnLoad passes it to the
        /// PowerPointAddinManager constructor.
        /// </summary>
        public Microsoft.Office.Interop.PowerPoint.Application App { get; set; } 

        /// <summary>
        /// The field initializer builds this ribbon XML once for each instance. It can call
        /// CreateMenuSection only because that method is static. Every id here is what the menu
        /// manager dispatches on. Each generated section adds buttons prefix_1 to prefix_11, whose
        /// tag is their number.
        /// </summary>
        private string _ribbonXml = @"
      <customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui' onLoad='OnLoad'>
      <ribbon>
        <tabs>
          <tab id='tab_talvezo_1' label='Ledgerline'>
<!-- Begin Connect Product -->
            <group id='pp_first_group_connect'  getVisible='OnRibbonVisible' >
               <!-- <button id='pp_sync_now_connect'  getScreentip='OnRibbonGetTooltip'  size='large'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' /> -->
                <splitButton id='pp_refresh_split_button_connect'  size='large'  getVisible='OnRibbonVisible' >
                    <button id='pp_refresh_all_slides_connect'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage'   getScreentip='OnRibbonGetTooltip'/>
                    <menu id='pp_refresh_menu_connect'>
                        <button id='pp_refresh_slide_connect'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
                        <button id='pp_refresh_slide_insights_text_connect'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
                        <button id='pp_refresh_all_slides_insights_text_connect'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
                    </menu>
                </splitButton>
            </group>

            <group id='pp_second_group_connect'  getVisible='OnRibbonVisible' >
                <button id='pp_import_widget_connect'  size='large'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage'   getScreentip='OnRibbonGetTooltip'/>
                <button id='pp_live_connect'  size='large'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage'   getScreentip='OnRibbonGetTooltip'/>
                <button id='pp_date_picker_connect'  size='large'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage'   getScreentip='OnRibbonGetTooltip'/>
            </group>

            <group id='pp_third_group_connect'  getVisible='OnRibbonVisible' >
                <button id='pp_add_global_filter_connect'  size='large'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage'   getScreentip='OnRibbonGetTooltip'/>
                "
                + CreateMenuSection(12, "filter_connect") + @"
            </group>

            <group id='pp_fourth_group_connect'  getVisible='OnRibbonVisible' >
                <button id='pp_login_logout_big_connect'  getScreentip='OnRibbonGetTooltip'  size='large'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
				<menu id='pp_account_connect'  getScreentip='OnRibbonGetTooltip'  getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' getLabel='OnRibbonGetLabel' size='large'  getVisible='OnRibbonVisible' >
					<button id='pp_login_logout_connect'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
				</menu>
                <button id='pp_settings_connect'  size='large'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage'   getScreentip='OnRibbonGetTooltip'/>
            </group>

            <group id='pp_fifth_group_connect'  getVisible='OnRibbonVisible' >
                
            </group>
<!-- End Connect Product -->

            <group id='workflow' label='File'  getVisible='OnRibbonVisible' >
                <button id='connect_file_pp'  getScreentip='OnRibbonGetTooltip'  size='large'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
                <button id='submit_pp'  getScreentip='OnRibbonGetTooltip'  size='large'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />   

                <menu id='submit_file_status'   getScreentip='OnRibbonGetTooltip'  getEnabled='OnRibbonEnabled'  getImage='OnRibbonGetImage' getLabel='OnRibbonGetLabel' size='large'  getVisible='OnRibbonVisible' >                   
                    <button id='submit_file_status_draft'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />                        
                    <button id='submit_file_status_final'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />                        
                </menu>

                <splitButton id='refresh_pp_split_button'  size='large'  getVisible='OnRibbonVisible' >
                    <button id='pp_refresh_all_slides'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage'   getScreentip='OnRibbonGetTooltip'/>
                    <menu id='refresh_menu_pp'>
                         <button id='pp_refresh_slide'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
                         <button id='pp_refresh_slide_insights_text'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
                         <button id='pp_refresh_all_slides_insights_text'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
                    </menu>
                </splitButton>
            </group>           

            <group id='group_data' label='Report View'  getVisible='OnRibbonVisible' >
                <button id='import_widget_pp'  size='large'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage'   getScreentip='OnRibbonGetTooltip'/>
                <button id='live_pp_ribbon'  size='large'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage'   getScreentip='OnRibbonGetTooltip'/>
                <button id='date_picker_pp'  size='large'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage'   getScreentip='OnRibbonGetTooltip'/>
                <button id='add_global_filter_pp'  size='large'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage'   getScreentip='OnRibbonGetTooltip'/>
            </group>

            <group id='filters_group_ribbon'  getVisible='OnRibbonVisible'   getImage='OnRibbonGetImage' getLabel='OnRibbonGetLabel' >
                " + CreateMenuSection(12, "filter") + @"
            </group>

            <group id='group_info' label='Info'  getVisible='OnRibbonVisible' >
               <button id='process_name'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
               <button id='file_status_name'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />               
               <button id='period_name_pp'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
               <button id='dimension_1' tag='1'  getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
               <button id='dimension_2' tag='2'  getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
               <button id='dimension_3' tag='3'  getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
               <button id='latest_not_latest_pp'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage'    getScreentip='OnRibbonGetTooltip'/>
               <button id='last_data_refresh' getLabel='OnRibbonGetLabel'  getVisible='OnRibbonVisible' />
            </group>

            <group id='group_user_info' label='User'  getVisible='OnRibbonVisible' >
				<button id='login_logout_big'  getScreentip='OnRibbonGetTooltip'  size='large'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
				<menu id='account'  getScreentip='OnRibbonGetTooltip'  getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' getLabel='OnRibbonGetLabel' size='large'  getVisible='OnRibbonVisible' >
					<button id='disconnect_file'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
					<button id='login_logout'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
                    <button id='settings_pp_ribbon'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage'   getScreentip='OnRibbonGetTooltip'/>
				</menu>
            </group>
          </tab>
        </tabs>
      </ribbon>

    <contextMenus>
        <contextMenu idMso='ContextMenuShape'>
			<menu id='pp_context_menu' label='Ledgerline' insertBeforeMso='Cut'>
				<button id='context_menu_refresh_insights_text'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
				<button id='context_menu_refresh_slide_insights_text'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
                <button id='context_menu_refresh_all_slides_insights_text'   getLabel='OnRibbonGetLabel' onAction='OnRibbonClick' getVisible='OnRibbonVisible' getEnabled='OnRibbonEnabled' getImage='OnRibbonGetImage' />
			</menu>
		</contextMenu>
    </contextMenus>
      </customUI>";

        /// <summary>
        /// Does no work, because Office supplies the ribbon UI later through OnLoad and all setup
        /// waits until then.
        /// </summary>
        public RibbonController()
        {
        }

        /// <summary>
        /// These three fields stay null until OnLoad assigns them. The ribbon callbacks and Dispose
        /// read them afterwards.
        /// </summary>
        IRibbonUI _ribbonUi;
        IUIContext _uiContext;
        PowerPointMenuManager _menuManager;

        #region Work Block

        #region Helper Method

        /// <summary>
        /// Ignores ribbonID and returns the same XML for every ribbon type Office asks about.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            return _ribbonXml;
        }

        /// <summary>
        /// Office calls this once the XML has loaded. The order of steps matters: the UI context
        /// first, then the app context and its request settings, then the add-in manager built from
        /// both, then the menu manager built from the manager's control objects. MenuManager goes
        /// onto the UI context only at the end, once all handlers exist.
        /// </summary>
        public void OnLoad(Office.IRibbonUI ribbonUI)
        {
            _ribbonUi = ribbonUI;
            _uiContext = new AddinMenu.UIContext
            {
                SynchronizationContext = ThisAddIn.WinFormsSyncContext,
                RibbonUI = _ribbonUi,
                AppIcon = RenviVex.Properties.Resources_en_US.Hippo
            };

            // This is a process-wide static flag. Setting it to false here switches off
            // Excel-style date conversion for any data processed after this point.
            DataProcessingExtensions.ConvertDatesToExcelDate = false;

            // AddinUtils.AppContext is static, and the manager below receives this instance, so a
            // later OnLoad would replace the shared context.
            AddinUtils.AppContext = new AddinContext();            
            AddinUtils.AppContext.RequestSettings = new DotNetUtils.RestRequestSettings
            {
                AllowRestRequestCompression = false,
                RestRequestTraceFormat = "msppt-{0}"
            };

            // The object initializer sets IncludeTotals to false before the explicit Init call
            // below runs.
            _addinManager = new PowerPointAddinManager(AddinUtils.AppContext, _uiContext, App)
            {
                IncludeTotals = false
            };

            ((PowerPointAddinManager)_addinManager).Init();

            // The UI context gets its back-reference to the manager only after the manager's Init
            // has returned.
            _uiContext.AddinManager = _addinManager;
           
            // Ctrl is the manager's own ControlObjects instance. Handlers set on it, such as the
            // date picker below, are therefore visible to the add-in manager too.
            _menuManager = new PowerPointMenuManager()
            {
                Ctrl = ((PowerPointAddinManager)_addinManager).ControlObjects,
                AddinManager = _addinManager
            };

            // The two static menu loaders run before BuildMenuHandlers, which receives the two
            // assemblies found by name below.
            AddinMenuStaticLoader.Load();
            AddinPowerPointMenu.AddinPowerPointMenu.LoadMenu();
            
            List<Assembly> assemblies = new List<Assembly>
            {
                DynamicLoader.GetAssemblyByName("AddinPowerPointMenu"),
                DynamicLoader.GetAssemblyByName("AddinMenu")
            };
            _menuManager.BuildMenuHandlers(assemblies.ToArray());
            // The as-cast makes DatePickerManager null, not an exception, when no handler exists
            // for date_picker_pp or the handler is not an IDatePickerManager.
            _menuManager.Ctrl.DatePickerManager = _menuManager.TryGetHandler("date_picker_pp") as IDatePickerManager;
            _uiContext.MenuManager = _menuManager;
        }
        /// <summary>
        /// Async void, because Office's onAction callback returns void. Office gets control back at
        /// the first await that has not completed, and the click handler finishes later on.
        /// </summary>
        public async void OnRibbonClick(Office.IRibbonControl control)
        {
            await _menuManager.OnRibbonClick(control);
        }

        /// <summary>
        /// Office calls this for every control with getLabel. The menu manager picks the text from
        /// control.Id.
        /// </summary>
        public string OnRibbonGetLabel(Office.IRibbonControl control)
        {
            return _menuManager.OnRibbonGetLabel(control);
        }
        
        /// <summary>
        /// Used by controls that declare getScreentip. The menu manager decides the tooltip text.
        /// </summary>
        public string OnRibbonGetTooltip(Office.IRibbonControl control)
        {
            return _menuManager.OnRibbonGetTooltip(control);
        }
        
        /// <summary>
        /// Its result controls whether the control is enabled. Controls declared with
        /// enabled='false' never reach this callback.
        /// </summary>
        public bool OnRibbonEnabled(Office.IRibbonControl control)
        {
            return _menuManager.OnRibbonEnabled(control);
        }
        /// <summary>
        /// Groups as well as buttons use this, so returning false for a group hides everything
        /// inside it.
        /// </summary>
        public bool OnRibbonVisible(Office.IRibbonControl control)
        {
            return _menuManager.OnRibbonVisible(control);
        }

        /// <summary>
        /// Returns the image the menu manager chooses for the control's id.
        /// </summary>
        public Bitmap OnRibbonGetImage(Office.IRibbonControl control)
        {
            return _menuManager.OnRibbonGetImage(control);
        }
        /// <summary>
        /// The loop runs i from 1 to count minus 1, so count 12 gives 11 buttons and a count of 1
        /// or less gives an empty string. For prefix filter and i = 3, the call gets the pieces
        /// &lt;button id=', filter_3', and the tooltip and click handler attributes followed by
        /// tag='3'/&gt;.
        /// </summary>
        private static string CreateMenuSection(int count, string prefix)
        {
            StringBuilder sb = new StringBuilder(512);
            for (int i = 1; i < count; i++)
            {
                sb.AppendThree("<button id='", string.Format("{0}_{1}'", prefix, i), string.Format("{0} {1} tag='{2}'/>", _defaultTooltipHandler, _defaultMenuHandlers, i));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Asks the add-in manager to close down. Any exception is swallowed, including the one
        /// thrown when OnLoad never ran and _addinManager is still null.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _addinManager.OnClose();
            }
            catch (Exception) { }
        }
        #endregion  Helper Method

        #endregion Work Block
    }
}
