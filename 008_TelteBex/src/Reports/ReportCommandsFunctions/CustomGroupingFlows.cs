using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace TelteBex.Reports.ReportCommandsFunctions
{
    /// <summary>
    /// Column grouping steps of the report commands.
    /// </summary>
    public static class CustomGroupingFlows
    {
        // Excel keeps at most 8 outline levels.
        private const int MaxOutlineLevels = 8;

        /// <summary>
        /// Ungroups the report range's columns: one outline level, or every level when allLevels is
        /// set. False when nothing was grouped.
        /// </summary>
        public static bool UngroupColumns(this Range range, bool allLevels)
        {
            var worksheet = range?.Worksheet;
            if (worksheet == null)
            {
                return false;
            }

            int startColumn = range.Column;
            int endColumn = startColumn + range.Columns.Count - 1;
            bool ungrouped = false;
            for (int level = 0; level < MaxOutlineLevels && worksheet.UngroupColumns(startColumn, endColumn); level++)
            {
                ungrouped = true;
                if (!allLevels)
                {
                    break;
                }
            }

            return ungrouped;
        }
    }
}
