using System.Collections.Generic;
using DotNetUtils;
using Excel = Microsoft.Office.Interop.Excel;

namespace TelteBex
{
    /// <summary>
    /// Reads the header names of a table (list object) drawn by an older version of the add-in.
    /// </summary>
    public static class LegacyTableHeaderNames
    {
        /// <summary>
        /// The text of each header cell, left to right; null when the header row can't be read.
        /// </summary>
        public static List<string> Collect(Excel.Workbook workbook, Excel.ListObject listObject)
        {
            try
            {
                var header = listObject?.HeaderRowRange;
                if (header == null)
                {
                    return null;
                }

                var names = new List<string>();
                var count = header.Columns.Count;
                for (var c = 1; c <= count; c++)
                {
                    var cell = header.Cells[1, c] as Excel.Range;
                    names.Add(System.Convert.ToString(cell?.Value2)?.Trim() ?? string.Empty);
                }
                return names;
            }
            catch (System.Exception ex)
            {
                ex.LogExceptionWarn($"LegacyTableHeaderNames.Collect workbook={workbook?.Name}");
                return null;
            }
        }
    }

    /// <summary>
    /// Decides whether a table stamped with the legacy version may be taken as drawn by the new
    /// implementation: a known schema, one header per column, every header named, none twice.
    /// </summary>
    public static class LegacyStampNewImplGate
    {
        public enum Verdict
        {
            Promoted,
            NoSchema,
            ColumnCountMismatch,
            BlankHeader,
            DuplicateHeader
        }

        public static Verdict Evaluate(int schemaId, int columnCount, IList<string> headerNames)
        {
            if (schemaId <= 0)
            {
                return Verdict.NoSchema;
            }
            if (headerNames == null || headerNames.Count != columnCount || columnCount == 0)
            {
                return Verdict.ColumnCountMismatch;
            }
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var name in headerNames)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    return Verdict.BlankHeader;
                }
                if (!seen.Add(name))
                {
                    return Verdict.DuplicateHeader;
                }
            }
            return Verdict.Promoted;
        }
    }
}
