/*
 * Builds Excel named-range names as prefix, column id, kind and the postfix passed through
 * SafeNameForNamedRange; for example column 3 gives dr_analysis_3_horiz_vals_ followed by that
 * converted postfix.
 */
using System.Runtime.CompilerServices;

namespace ExcelExtensions
{
    public static class Analysis
    {
        /// <summary>
        /// Shared prefix of every name built here.
        /// </summary>
        public static string _dr_analysis = "dr_analysis_";

        public static string BuildHorizontalNamedRangeVals(int columnId, string postfix)
        {
            return
                $"{_dr_analysis}{columnId}_horiz_vals_{postfix.SafeNameForNamedRange()}";
        }

        public static string BuildHorizontalNamedRangeDiffs(int columnId, string postfix)
        {
            return
                $"{_dr_analysis}{columnId}_horiz_diff_{postfix.SafeNameForNamedRange()}";
        }

        public static string BuildVerticalNamedRange(int columnId, string postfix = null)
        {
            return
                $"{_dr_analysis}{columnId}_vert_{postfix.SafeNameForNamedRange()}";
        }
    }
}
