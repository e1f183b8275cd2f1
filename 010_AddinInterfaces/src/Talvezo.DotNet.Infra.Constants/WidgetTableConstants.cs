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
    }
}
