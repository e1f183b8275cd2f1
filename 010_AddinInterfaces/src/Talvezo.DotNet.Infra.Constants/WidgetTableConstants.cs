using AddinInterfaces.Models.Widgets;

namespace Talvezo.DotNet.Infra.Constants
{
    /// <summary>
    /// Name parts of the tables the add-in draws.
    /// </summary>
    public static class WidgetTableConstants
    {
        /// <summary>
        /// The prefix of a drawn table's list object name.
        /// </summary>
        public static string DR_LIST_PREFIX => WidgetBaseInfo.DR_LIST_PREFIX;

        /// <summary>
        /// The prefix a detached (cloned) table's list object is renamed to, so it no longer counts as a drawn table.
        /// </summary>
        public const string DR_CLONED_LIST_PREFIX = "dr_cloned_tbl_";

        /// <summary>
        /// A drawn table's list object: the prefix and the widget key (schema id and index).
        /// </summary>
        public static string DR_LIST_REGEX => $"^{DR_LIST_PREFIX}\\d+_\\d+$";

        /// <summary>
        /// A copy Excel made of a drawn table (a sheet copy): the source name with a number appended.
        /// </summary>
        public static string DR_CLONED_LIST_REGEX => $"^{DR_LIST_PREFIX}\\d+_\\d+_\\d+$";

        public static string NAMED_RANGE_TABLE_TEMPLATE => WidgetBaseInfo.NAMED_RANGE_TABLE_TEMPLATE;
        public static string END_NAMED_RANGE_TABLE_TEMPLATE => WidgetBaseInfo.END_NAMED_RANGE_TABLE_TEMPLATE;
        public static string FIELD_COL_PREFIX => AddinInterfaces.Models.WidgetTableField.FIELD_COL_PREFIX;
        public static string FIELD_PIVOT_PREFIX => AddinInterfaces.Models.WidgetTableField.FIELD_PIVOT_PREFIX;
    }
}
