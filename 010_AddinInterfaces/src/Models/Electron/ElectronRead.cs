/*
 * String constants naming the messages read from the Electron window. They are grouped as
 * functions, tables, unselection, global filters and dynamic ranges, along with keys for the
 * widget and filebox connection.
 */
namespace AddinInterfaces.Models.Electron
{
    /// <summary>
    /// These are what electron inputs
    /// </summary>
    public static class ElectronRead
    {
        public static string WIDGET_ID = "widgetId";
        public static string CONNECTED_FILEBOX_PARAMS = "connectedFileboxParams";
        public static string CONNECTED_FILEBOX = "connectedFilebox";

        // Functions
        public static string SELECT_FUNCTION = "selectFunction";
        public static string EDIT_FUNCTION = "editFunction";
        public static string DELETE_FUNCTION = "deleteFunction";

        // Tables
        public static string SELECT_TABLE = "selectTable";

        // Unselect Functions/Tables
        public static string UNSELECT_FUNCTION = "unselectFunction";
        /// <summary>
        /// Unselection has one message per kind, pairing with SELECT_FUNCTION and SELECT_TABLE
        /// above.
        /// </summary>
        public static string UNSELECT_TABLE = "unselectTable";

        // Tables
        public static string EDIT_TABLE = "editTable";
        public static string EXPORT_TABLE = "exportTable";
        public static string DELETE_TABLE = "deleteTable";

        // Global filters
        public static string ADD_GLOBAL_FILTER = "addGlobalFilter";
        public static string DELETE_GLOBAL_FILTER = "deleteGlobalFilter";
        public static string REMOVE_GLOBAL_FILTER = "removeGlobalFilter";



        // Dynamic ranges
        public static string ADD_EDIT_DYNAMIC_RANGE = "addEditDynamicRange";

    }
}
