/*
 * String constants naming the commands written to the Electron window, each opening a page or
 * starting an action there. The values mix camelCase and snake_case, and several differ from their
 * field names: SETTINGS is "openSettings" and SYNC_INTEGRATIONS is "list_of_integrations". The
 * string value, not the field name, is what goes out.
 */
using DataContractJsonSerializer = System.Runtime.Serialization.Json.DataContractJsonSerializer;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>
    /// These are what electron outputs
    /// </summary>
    public static class ElectronWrite
    {
        public static string LOGOUT = "logout";
        public static string CREATE_WIDGET = "createWidget";
        public static string GLOBAL_FILTERS = "globalFilters";
        public static string CELL_HISTORY = "cellHistory";
        public static string HISTORY = "history";
        public static string INSIGHTS = "insights";
        public static string CREATE_KPI = "createKpi";
        public static string SYNC_INTEGRATIONS = "list_of_integrations";
        public static string NAME_VERSION = "nameVersion";
        public static string DATA_MAPPER = "dataMapper";
        public static string FILE_INFO = "fileInfo";
        public static string SHOW_LOGIN = "showLogin";
        public static string SHOW_DIFF = "showDiff";
        /// <summary>
        /// The field name and value differ here: CONNECT_UUID carries get_connect_params, while
        /// CONNECT_SYNC just below carries connect.
        /// </summary>
        public static string CONNECT_UUID = "get_connect_params";
        public static string CONNECT_SYNC = "connect";
        public static string GRAPHICAL_DRILL_DOWN = "graphicalDrillDown";
        public static string SETTINGS = "openSettings";
        public static string LIVE_CHART = "liveChart";
        public static string MAPPINGS = "list_of_mappings";
        public static string OPEN_FORMULA_DATA_EXPLORER = "open_formula_data_explorer";
        
        public static string QUIT = "quit";
        // Functions
        public static string MANAGE_FUNCTIONS = "manage_functions";

        // Tables
        public static string MANAGE_TABLES = "manage_tables";

        public static string DYNAMIC_RANGE_ADD_EDIT = "dynamic_range_add_edit";

    }
}
