using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace AddinInterfaces.Models
{
    /// <summary>Per workbook, the cells whose metric call left global filters unreached.</summary>
    public class UnreachedFilterStore : ConcurrentDictionary<string, UnreachedFilterMap>
    {
        public UnreachedFilterStore() : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }

        public UnreachedFilterMap For(string file) => file == null ? null : GetOrAdd(file, _ => new UnreachedFilterMap());

        public void Clear(string file)
        {
            if (file != null && TryGetValue(file, out var map))
                map.Clear();
        }

        /// <summary>Forgets a workbook (closed or renamed).</summary>
        public bool Remove(string file) => file != null && TryRemove(file, out _);
    }

    /// <summary>One workbook's cells (by sheet-qualified address) and the global filters their metric call did not reach.</summary>
    public class UnreachedFilterMap : ConcurrentDictionary<string, UnreachedFilterEntry>
    {
        public UnreachedFilterMap() : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }

        /// <summary>
        /// Records a cell's latest evaluation: the metric it calls and the filters that did not reach it.
        /// No unreached filters (null or empty) removes the cell.
        /// </summary>
        public void Record(string metricKey, string metricName, string cell, List<string> unreachedFilters)
        {
            var key = NormalizeCell(cell);
            if (key.Length == 0)
                return;
            var filters = unreachedFilters?.Where(f => !string.IsNullOrWhiteSpace(f)).Distinct().ToList();
            if (filters == null || filters.Count == 0)
            {
                TryRemove(key, out _);
                return;
            }
            this[key] = new UnreachedFilterEntry(metricKey, metricName, filters);
        }

        public bool Remove(string cell) => TryRemove(NormalizeCell(cell), out _);

        /// <summary>The filter/metric pairs with the cells of each, ordered by filter then metric.</summary>
        public List<UnreachedFilterGroup> Groups =>
            this.SelectMany(cell => cell.Value.Filters.Select(filter => new { Filter = filter, Cell = cell.Key, cell.Value }))
                .GroupBy(x => new { x.Filter, x.Value.MetricKey }, x => x)
                .Select(g => new UnreachedFilterGroup(g.Key.Filter, g.Key.MetricKey, g.First().Value.MetricName,
                    g.Select(x => x.Cell).OrderBy(c => c, StringComparer.InvariantCultureIgnoreCase).ToList()))
                .OrderBy(g => g.Filter, StringComparer.InvariantCultureIgnoreCase)
                .ThenBy(g => g.MetricName, StringComparer.InvariantCultureIgnoreCase)
                .ToList();

        /// <summary>
        /// The one form a cell is kept under: "Sheet!A1", without "$" signs, a leading "=" or the
        /// quotes of a quoted sheet name ("'My Sheet'!$C$6" gives "My Sheet!C6").
        /// </summary>
        public static string NormalizeCell(string cell)
        {
            if (string.IsNullOrWhiteSpace(cell))
                return string.Empty;
            var text = cell.Trim().TrimStart('=');
            SplitCell(text, out var sheet, out var address);
            address = address.Replace("$", "").ToUpperInvariant();
            if (sheet.Length > 1 && sheet.StartsWith("'") && sheet.EndsWith("'"))
                sheet = sheet.Substring(1, sheet.Length - 2).Replace("''", "'");
            return sheet.Length == 0 ? address : sheet + "!" + address;
        }

        /// <summary>Splits "Sheet!A1" at its last "!"; with no "!" the sheet is empty.</summary>
        public static void SplitCell(string cell, out string sheetName, out string address)
        {
            cell = cell ?? string.Empty;
            var bang = cell.LastIndexOf('!');
            sheetName = bang < 0 ? string.Empty : cell.Substring(0, bang);
            address = bang < 0 ? cell : cell.Substring(bang + 1);
        }
    }

    /// <summary>What a cell's metric call left unreached: the metric and the filter names.</summary>
    public class UnreachedFilterEntry
    {
        public UnreachedFilterEntry(string metricKey, string metricName, List<string> filters)
        {
            MetricKey = metricKey;
            MetricName = metricName;
            Filters = filters;
        }

        public string MetricKey { get; }
        public string MetricName { get; }
        public List<string> Filters { get; }
    }

    /// <summary>A global filter that did not reach a metric, and the cells that call that metric.</summary>
    public class UnreachedFilterGroup
    {
        public UnreachedFilterGroup(string filter, string metricKey, string metricName, List<string> cells)
        {
            Filter = filter;
            MetricKey = metricKey;
            MetricName = metricName;
            Cells = cells;
        }

        public string Filter { get; }
        public string MetricKey { get; }
        public string MetricName { get; }
        public List<string> Cells { get; }
        public int CellCount => Cells.Count;
    }
}
