/*
 * Holds the string names under which the add-ins log actions, plus the source and surface labels
 * that go with them. An action name from here becomes AnalyticsData.Action, and the Excel or
 * PowerPoint data class supplies EXCEL_SOURCE or POWERPOINT_SOURCE as Source. QueryString writes
 * both as log_source and log_action, and BuildUrl appends that to a request URL. QueryString sends
 * the values, not the field names, so changing a value changes what gets logged. The members are
 * static fields rather than const, so they cannot serve as switch case labels and can be
 * reassigned at run time.
 */
namespace AddinInterfaces.Interfaces
{
    public static class AnalyticsConstants
    {
        /// <summary>
        /// PowerPoint add-in actions. Where one mirrors an Excel action below, its value is the
        /// Excel value with 'pp_' in front, e.g. PP_FILE_OPEN 'pp_file_open' beside FILE_OPEN
        /// 'file_open'.
        /// </summary>
        public static string PP_CONNECT_FILE = "pp_connect_file";
        public static string PP_FILE_OPEN = "pp_file_open";
        public static string PP_REFRESH_ALL = "pp_refresh_all";
        public static string PP_REFRESH_SLIDE = "pp_refresh_slide";
        public static string PP_LIVE = "pp_live";
        public static string PP_ADD_OBJECT = "pp_add_object";
        public static string PP_ADD_TEXT_OBJECT = "pp_add_text_object";
        /// <summary>
        /// Built as the Excel REPORT_FILTER value with 'pp_' in front, so the logged name contains
        /// 'data' although neither field name does.
        /// </summary>
        public static string PP_REPORT_FILTER = "pp_report_data_filter";
        public static string PP_REPORT_FILTER_LIST_ONLY = "pp_report_filter_list_only";
        public static string PP_INSERT_LOGO = "pp_insert_logo";
        public static string PP_ADD_NEW_GLOBAL_FILTER = "pp_add_new_global_filter";
        /// <summary>
        /// Most names ending in _CONNECT pair with a base name whose value lacks the '_connect'
        /// ending, e.g. PP_HELP 'pp_help' and PP_HELP_CONNECT 'pp_help_connect'. Some, like this
        /// one, have no base field at all.
        /// </summary>
        public static string PP_DATE_PICKER_OPEN_CONNECT = "pp_date_picker_open_connect";
        public static string PP_GLOBAL_FILTERS_OPEN_CONNECT = "pp_global_filters_open_connect";
        public static string PP_HELP = "pp_help";
        public static string PP_HELP_CONNECT = "pp_help_connect";
        public static string PP_IMPORT_WIDGET = "pp_import_widget";
        public static string PP_IMPORT_WIDGET_CONNECT = "pp_import_widget_connect";
        public static string PP_LIVE_CONNECT = "pp_live_connect";
        public static string PP_OPEN_GLOBAL_FILTERS_MANAGEMENT = "pp_open_global_filters_management";
        public static string PP_REFRESH_ALL_CONNECT = "pp_refresh_all_connect";
        /// <summary>
        /// Insights-text refresh actions: five values covering a plain, a per-slide and an
        /// all-slides scope, the latter two each with a _CONNECT form.
        /// </summary>
        public static string PP_REFRESH_ALL_SLIDE_INSIGHTS_TEXT = "pp_refresh_all_slide_insights_text";
        public static string PP_REFRESH_ALL_SLIDE_INSIGHTS_TEXT_CONNECT = "pp_refresh_all_slide_insights_text_connect";
        public static string PP_REFRESH_INSIGHTS_TEXT = "pp_refresh_insights_text";
        public static string PP_REFRESH_SLIDE_CONNECT = "pp_refresh_slide_connect";
        public static string PP_REFRESH_SLIDE_INSIGHTS_TEXT = "pp_refresh_slide_insights_text";
        public static string PP_REFRESH_SLIDE_INSIGHTS_TEXT_CONNECT = "pp_refresh_slide_insights_text_connect";
        public static string PP_REMOVE_GLOBAL_FILTER = "pp_remove_global_filter";

        /// <summary>
        /// Excel add-in actions for files, submission, refresh and drill-down. Most values are the
        /// field name in lower case, but several differ, such as GET_LATEST 'get_latest_version'
        /// and PO_GENERATE_LINK, so search logs by value.
        /// </summary>
        public static string CONNECT_FILE = "connect_file";
        public static string SUBMIT_FINAL = "submit_final";
        public static string SUBMIT_ADD_PUBLISH = "submit_add_publish";
        public static string DISCONNECT_FILE = "disconnect_file";
        public static string REPORT_REFRESH = "report_refresh";
        public static string REPORT_REFRESH_DATA = "report_refresh_data";
        /// <summary>
        /// REFRESH_TABLES_DATA and REFRESH_TABLE_DATA differ by a single 's' in value as well as in
        /// name, so a log filter on one misses the other.
        /// </summary>
        public static string REFRESH_TABLES_DATA = "refresh_tables_data";
        public static string REFRESH_TABLE_DATA = "refresh_table_data";
        public static string FILE_OPEN = "file_open";
        public static string PO_GENERATE_LINK = "publish_object_generate_link";
        public static string GET_LATEST = "get_latest_version";
        public static string DRILL_DOWN_LIST = "drill_down_list";
        public static string DRILL_DOWN_GRAPH = "drill_down_graph";
        public static string REPORT_FILTER = "report_data_filter";
        public static string REPORT_FILTER_LIST_ONLY = "report_filter_list_only";
        /// <summary>
        /// One horizontal and two vertical analysis actions; the vertical ones are told apart only
        /// by their 'abs' and 'pos_neg' endings.
        /// </summary>
        public static string HORIZONTAL_ANALYSIS = "horizontal_analysis";
        public static string VERTICAL_ANALYSIS_ABS = "vertical_analysis_abs";
        public static string VERTICAL_ANALYSIS_POS_NEG = "vertical_analysis_pos_neg";
        public static string DRILL_DOWN_PIVOT = "drill_down_pivot";

        public static string UPGRADE_VERSION = "upgrade_version";
        /// <summary>
        /// Its value contains 'and_functions', while REFRESH_TABLES_FUNCTIONS_DATA_CONNECT's value
        /// is 'refresh_tables_functions_data_connect', so the connect value is not this value plus
        /// '_connect'.
        /// </summary>
        public static string REFRESH_TABLES_FUNCTIONS_DATA = "refresh_tables_and_functions_data";

        /// <summary>
        /// Holds the same value as REFRESH_SELECTED_CELLS, so an event logged through either field
        /// reads the same afterwards.
        /// </summary>
        public static string REFRESH_PARTIAL_FUNCTIONS = "refresh_selected_cells";
        public static string REFRESH_FILTER_DEPENDENCY = "refresh_filter_dependency";

        /// <summary>
        /// Adding a published item is logged separately per item kind: dashboard or widget.
        /// </summary>
        public static string ADD_PUBLISH_ITEM_DASHBOARD = "add_publish_item_dashboard";
        public static string ADD_PUBLISH_ITEM_WIDGET = "add_publish_item_widget";

        public static string DOCUMENT_RESET_PASSWORD = "doc_reset_password";
        public static string UPDATE_PUBLISHED_WIDGET = "update_published_widget";
        public static string SPLIT_FILE = "split_file";

        /// <summary>
        /// Dynamic range manage, add and help actions, with _RIBBON and _MENU endings recording
        /// where the user started them.
        /// </summary>
        public static string DYNAMIC_RANGE_MANAGE_RIBBON = "dynamic_range_manage_ribbon";
        public static string DYNAMIC_RANGE_MANAGE_MENU = "dynamic_range_manage_menu";
        public static string DYNAMIC_RANGE_ADD_MENU = "dynamic_range_add_menu";
        public static string DYNAMIC_RANGE_ADD_RIBBON = "dynamic_range_add_ribbon";
        public static string DYNAMIC_RANGE_HELP_RIBBON = "dynamic_range_help_ribbon";

        /// <summary>
        /// Dynamic range schema and data operations: loading a schema or data, updating or cloning
        /// a schema, and recovering a range.
        /// </summary>
        public static string DYNAMIC_RANGE_SCHEMA_LOAD = "dynamic_range_schema_load";
        public static string DYNAMIC_RANGE_DATA_LOAD = "dynamic_range_data_load";
        public static string DYNAMIC_RANGE_SCHEMA_UPDATE = "dynamic_range_schema_update";
        public static string DYNAMIC_RANGE_RECOVER = "dynamic_range_recover";
        public static string DYNAMIC_RANGE_CLONE_SCHEMA = "dynamic_range_clone_schema";


        /// <summary>
        /// Returned as Source by AnalyticsDataExcel and AnalyticsDataPowerPoint. For a URL with no
        /// '?', BuildUrl on a PowerPoint event with Action PP_LIVE and no FileBoxId appends
        /// '?log_source=powerpoint_addin&amp;log_action=pp_live'. With FileBoxId 7, it also appends
        /// '&amp;log_fileboxid=7'.
        /// </summary>
        public static string EXCEL_SOURCE = "excel_addin";
        public static string POWERPOINT_SOURCE = "powerpoint_addin";

        /// <summary>
        /// Surface and source of the events the COM add-ins send to product analytics.
        /// </summary>
        /// <summary>
        /// Ribbon and menu actions the COM add-in's action map reports; each value is the name in lower case.
        /// </summary>
        public static string ACCOUNT_LOG_OUT_OPEN = "account_log_out_open";
        /// <summary>
        /// _CONNECT form of ACCOUNT_LOG_OUT_OPEN. The PowerPoint forms of both sit in the AddinMenu
        /// group further down as PP_ACCOUNT_LOG_OUT_OPEN and PP_ACCOUNT_LOG_OUT_OPEN_CONNECT.
        /// </summary>
        public static string ACCOUNT_LOG_OUT_OPEN_CONNECT = "account_log_out_open_connect";
        public static string ADD_NEW_FUNCTION = "add_new_function";
        public static string ADD_NEW_TABLE = "add_new_table";
        public static string ADD_PLANNING_MODE = "add_planning_mode";
        public static string ADD_REFRESH_TRIGGER = "add_refresh_trigger";
        public static string ADD_TO_INPUT = "add_to_input";
        public static string APPLY_EXISTING_GLOBAL_FILTER = "apply_existing_global_filter";
        public static string APPLY_EXISTING_LIST = "apply_existing_list";
        public static string APPLY_EXISTING_TABLE_FILTER = "apply_existing_table_filter";
        public static string CLEAN_NAMED_RANGES = "clean_named_ranges";
        public static string DOWNLOAD_COMPATIBLE_FILE = "download_compatible_file";
        public static string DRILL_DOWN_CLEAN = "drill_down_clean";
        public static string DRILL_DOWN_FAVORITE = "drill_down_favorite";
        public static string DRILL_DOWN_LIST_CONNECT = "drill_down_list_connect";
        public static string DRILL_DOWN_PIVOT_CONNECT = "drill_down_pivot_connect";
        public static string DR_CONTROL = "dr_control";
        public static string EDIT_EXISTING_FUNCTION = "edit_existing_function";
        public static string EDIT_EXISTING_TABLE = "edit_existing_table";
        public static string EDIT_PLANNING_MODE = "edit_planning_mode";
        public static string EDIT_TAG = "edit_tag";
        public static string EMBEDDED_RANGE_APPLY = "embedded_range_apply";
        public static string EMBEDDED_RANGE_CREATE = "embedded_range_create";
        public static string EXPORT_AS_PDF = "export_as_pdf";
        public static string EXPORT_AS_VALUES = "export_as_values";
        public static string FILTERS_CLEAR = "filters_clear";
        public static string FORMULA_BUILDER = "formula_builder";
        public static string HELP_OPEN = "help_open";
        public static string HELP_OPEN_CONNECT = "help_open_connect";
        public static string MANAGE_EMBEDDED_RANGES = "manage_embedded_ranges";
        public static string MANAGE_REFRESH_TRIGGERS = "manage_refresh_triggers";
        public static string OPEN_DATE_PICKER = "open_date_picker";
        public static string OPEN_FUNCTIONS_MANAGEMENT = "open_functions_management";
        public static string OPEN_GLOBAL_FILTERS_MANAGEMENT = "open_global_filters_management";
        public static string OPEN_LISTS_MANAGEMENT = "open_lists_management";
        public static string OPEN_PUBLISH_MANAGEMENT = "open_publish_management";
        public static string OPEN_REPORT_BUILDER_DYNAMIC_SETTINGS = "open_report_builder_dynamic_settings";
        public static string OPEN_TABLES_MANAGEMENT = "open_tables_management";
        public static string OPEN_TABLE_FILTERS_MANAGEMENT = "open_table_filters_management";
        public static string OPEN_UNIFIED_MANAGE_FILTERS = "open_unified_manage_filters";
        public static string REFRESH_SELECTED_CELLS = "refresh_selected_cells";
        public static string REFRESH_SELECTED_CELLS_CONNECT = "refresh_selected_cells_connect";
        public static string REFRESH_TABLES_FUNCTIONS_DATA_CONNECT = "refresh_tables_functions_data_connect";
        public static string REFRESH_TABLE_DATA_CONNECT = "refresh_table_data_connect";
        public static string RELOAD = "reload";
        public static string RELOAD_CONNECT = "reload_connect";
        public static string REPORT_BUILDER_OPEN = "report_builder_open";
        public static string SAVE_DATE_PICKER = "save_date_picker";
        public static string SETTINGS_OPEN = "settings_open";
        public static string SHOW_ERRORS_PANE = "show_errors_pane";
        public static string SUBMIT_DRAFT = "submit_draft";
        public static string SUBMIT_FILE = "submit_file";

        /// <summary>
        /// A second surface and source pair, separate from EXCEL_SOURCE and POWERPOINT_SOURCE. The
        /// Source properties of the Excel and PowerPoint data classes return those two, not these.
        /// </summary>
        public static string COM_SURFACE = "office_com";
        public static string COM_ADDIN_SOURCE = "com_addin";
        /// <summary>
        /// Event names with the 'com_js_' prefix, each value stating its case: a Windows conflict,
        /// Windows file compatibility, and a migration invite that was shown or got no reply.
        /// </summary>
        public static string COM_JS_WINDOWS_CONFLICT = "com_js_windows_conflict";
        public static string COM_JS_WINDOWS_FILE_COMPATIBILITY = "com_js_windows_file_compatibility";
        public static string COM_JS_MIGRATION_INVITE_SHOWN = "com_js_migration_invite_shown";
        public static string COM_JS_MIGRATION_INVITE_NO_REPLY = "com_js_migration_invite_no_reply";

        /// <summary>
        /// Right-pane entry points. Unlike the snake_case names above, these values are readable
        /// labels with spaces and capital letters, all beginning 'Right pane -', so exact matches
        /// on them must keep case and spacing.
        /// </summary>
        public static string EXCEL_RIGHT_PANE_RIBBON = "Right pane - ribbon";
        public static string EXCEL_RIGHT_PANE_LOGIN = "Right pane - pane login";
        public static string EXCEL_RIGHT_PANE_LOGOUT = "Right pane - pane logout";
        
        public static string EXCEL_RIGHT_PANE_REFRESH = "Right pane - refresh";
        public static string EXCEL_RIGHT_PANE_REFRESH_SELECTED = "Right pane - refresh selected";
        public static string EXCEL_RIGHT_PANE_CONNECT_FILE_BUTTON = "Right pane - connect file button";
        public static string EXCEL_RIGHT_PANE_CONNECT_FILE_ICON = "Right pane - connect file icon";
        public static string EXCEL_RIGHT_PANE_FILE_SUBMIT = "Right pane - file submit";
        public static string EXCEL_RIGHT_PANE_FILE_DATE = "Right pane - file date";
        public static string EXCEL_RIGHT_PANE_LEARN_MORE_LINK = "Right pane -learn more link";
        public static string EXCEL_RIGHT_PANE_DR_IMAGE = "Right pane - pane dr image";
        public static string EXCEL_RIGHT_PANE_DRILL_LIST = "Right pane - drill list";

        /// <summary>
        /// Drill-down from the right pane: by favorites, by a custom choice, and the pivot case,
        /// whose value records that a pivot was made rather than naming a control.
        /// </summary>
        public static string EXCEL_RIGHT_PANE_DRILL_BY_FAVORITES = "Right pane - drill by favorites";
        public static string EXCEL_RIGHT_PANE_DRILL_BY_CUSTOM = "Right pane - drill by custom";
        public static string EXCEL_RIGHT_PANE_DRILL_DOWN_PIVOT = "Right pane - Pivot was made";

        /// <summary>
        /// Menu actions of the shared menu handlers (AddinMenu).
        /// </summary>
        public static string ADD_NEW_GLOBAL_FILTER = "add_new_global_filter";
        public static string ADD_NEW_LIST = "add_new_list";
        public static string ADD_NEW_TABLE_FILTER = "add_new_table_filter";
        public static string ADD_NEW_UNIFIED_FILTER = "add_new_unified_filter";
        public static string ADD_NEW_UNIFIED_FILTER_WITHOUT_TEXT = "add_new_unified_filter_without_text";
        /// <summary>
        /// Budget builder add, open and remove, matching the REPORT_BUILDER_ADD and
        /// REPORT_BUILDER_REMOVE pair below.
        /// </summary>
        public static string BUDGET_BUILDER_ADD = "budget_builder_add";
        public static string BUDGET_BUILDER_OPEN = "budget_builder_open";
        public static string BUDGET_BUILDER_REMOVE = "budget_builder_remove";
        public static string COMPARATIVE_ANALYSIS = "comparative_analysis";
        public static string FIND_UNSUPPORTED_FUNCTIONS = "find_unsupported_functions";
        public static string GET_DATA_OPEN = "get_data_open";
        public static string GIFT_OPEN = "gift_open";
        public static string HIGLIGHT_OBJECTS_RIBBON = "higlight_objects_ribbon";
        public static string MESSAGE_OCCUPIED_CELL = "message_occupied_cell";
        public static string OPEN_BUDGET_BUILDER_DYNAMIC_SETTINGS = "open_budget_builder_dynamic_settings";
        public static string OPEN_LOOKUPS_CONNECT = "open_lookups_connect";
        /// <summary>
        /// PowerPoint account log-out actions: 'pp_' in front of ACCOUNT_LOG_OUT_OPEN's value, and
        /// its _CONNECT form.
        /// </summary>
        public static string PP_ACCOUNT_LOG_OUT_OPEN = "pp_account_log_out_open";
        public static string PP_ACCOUNT_LOG_OUT_OPEN_CONNECT = "pp_account_log_out_open_connect";
        public static string REMOVE_UNIFIED_FILTER = "remove_unified_filter";
        public static string REORDER_UNIFIED_FILTER = "reorder_unified_filter";
        public static string REPORT_BUILDER_ADD = "report_builder_add";
        public static string REPORT_BUILDER_REMOVE = "report_builder_remove";
        /// <summary>
        /// Four split-file variants, one for each mix of keeping formulas or values only with
        /// keeping or removing the dynamic range; all share the 'split_file_' start of SPLIT_FILE's
        /// value.
        /// </summary>
        public static string SPLIT_FILE_KEEP_FORMULAS_KEEP_DYNAMIC_RANGE = "split_file_keep_formulas_keep_dynamic_range";
        public static string SPLIT_FILE_KEEP_FORMULAS_REMOVE_DYNAMIC_RANGE = "split_file_keep_formulas_remove_dynamic_range";
        public static string SPLIT_FILE_VALUES_ONLY_KEEP_DYNAMIC_RANGE = "split_file_values_only_keep_dynamic_range";
        public static string SPLIT_FILE_VALUES_ONLY_REMOVE_DYNAMIC_RANGE = "split_file_values_only_remove_dynamic_range";
        public static string SUBMIT_ADD_PUBLISH_CONNECT = "submit_add_publish_connect";
        public static string SUBMIT_CREATE_NEW_EMBEDDED_ITEM_CONNECT = "submit_create_new_embedded_item_connect";
        /// <summary>
        /// Switching the add-in between modes, one value per target: cash, connect and fpna, as
        /// their values state.
        /// </summary>
        public static string SWITCH_ADDIN_TO_CASH = "switch_addin_to_cash";
        public static string SWITCH_ADDIN_TO_CONNECT = "switch_addin_to_connect";
        public static string SWITCH_ADDIN_TO_FPNA = "switch_addin_to_fpna";
        public static string SYNC_OBJECTS_COPY_SHEET_FOUND_ITEMS = "sync_objects_copy_sheet_found_items";
        public static string SYNC_OBJECTS_RIBBON = "sync_objects_ribbon";
        public static string SYNC_OBJECTS_RIBBON_FOUND_ITEMS = "sync_objects_ribbon_found_items";
        public static string SYNC_OBJECTS_RUN_REMOVE = "sync_objects_run_remove";
        public static string SYNC_OBJECTS_RUN_REPAIR = "sync_objects_run_repair";
        /// <summary>
        /// These two values end in an underscore, unlike every other value here, so text joined
        /// after them stays part of one underscore-separated name.
        /// </summary>
        public static string SYNC_OBJECTS_REPAIR_FOR_OBJECT = "sync_objects_repair_for_object_";
        public static string SYNC_OBJECTS_REMOVE_FOR_OBJECT = "sync_objects_remove_for_object_";
        public static string SYNC_OPEN = "sync_open";
        public static string UPGRADE_VERSION_CONNECT = "upgrade_version_connect";

    }
}
