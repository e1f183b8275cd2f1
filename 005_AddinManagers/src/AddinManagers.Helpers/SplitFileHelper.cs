using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using System.Linq;

namespace AddinManagers.Helpers
{
    /// <summary>
    /// A file made by Split File keeps the filter it was split by, restricted to its value;
    /// such a file's filter, function and report commands stay off and say why.
    /// </summary>
    public static class SplitFileHelper
    {
        public static bool IsSplitFileWithRestrictions(ICallContext context, ControlObjects ctrl)
        {
            var file = context?.FilePath;
            if (string.IsNullOrEmpty(file) || ctrl?.GlobalFilters == null)
            {
                return false;
            }
            return ctrl.GlobalFilters.For(file)?.Any(f => f != null && f.CreatedFromSplit == true && f.IsRestrictValues != false) == true;
        }

        public static string GetSplitFileTooltip(ControlObjects ctrl)
        {
            return ctrl?.RM?.GetString("SplitFileRestrictedTooltip") ?? "";
        }
    }
}
