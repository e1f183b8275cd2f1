using System;
using System.Globalization;
using System.Linq;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Cuts a read grid into a page of whole rows for an agent response: from the row the
    /// cursor names (absent or bad = 0), as many rows as maxCells allows (at least one row).
    /// </summary>
    internal static class GridPager
    {
        internal const int DefaultMaxCells = 2000;
        internal const int MaxMaxCells = 20000;

        internal sealed class Page
        {
            public object[][] Values { get; set; }
            public object[][] Formulas { get; set; }
            public int Cursor { get; set; }
            public int ReturnedRows { get; set; }
            public int? NextCursor { get; set; }
            public bool Truncated { get; set; }
        }

        internal static Page Slice(object[][] values, object[][] formulas, int columnCount, string cursor, string maxCells)
        {
            int totalRows = values?.Length ?? 0;
            int start = int.TryParse(cursor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) && c > 0 ? Math.Min(c, totalRows) : 0;
            int budget = int.TryParse(maxCells, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) && m > 0 ? Math.Min(m, MaxMaxCells) : DefaultMaxCells;
            int rows = Math.Max(1, budget / Math.Max(1, columnCount));
            int take = Math.Min(rows, totalRows - start);
            int end = start + take;
            return new Page
            {
                Values = values?.Skip(start).Take(take).ToArray(),
                Formulas = formulas?.Skip(start).Take(take).ToArray(),
                Cursor = start,
                ReturnedRows = take,
                NextCursor = end < totalRows ? (int?)end : null,
                Truncated = end < totalRows
            };
        }
    }
}
