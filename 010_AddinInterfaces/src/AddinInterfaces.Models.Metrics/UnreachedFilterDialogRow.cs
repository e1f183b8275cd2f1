using System;
using System.Collections.Generic;
using System.Linq;

namespace AddinInterfaces.Models.Metrics
{
    /// <summary>One line of the cells-not-affected-by-filters dialog: a filter, a metric and the cells of one sheet.</summary>
    public class UnreachedFilterDialogRow
    {
        public string Filter { get; set; }
        public string Metric { get; set; }
        public string Sheet { get; set; }
        public List<string> Addresses { get; set; } = new List<string>();

        /// <summary>The sheet and its cells as the list shows them: "Sheet1!C6, C7".</summary>
        public string UsedIn => Sheet + "!" + string.Join(", ", Addresses);
    }

    public static class UnreachedFilterDialogRows
    {
        /// <summary>One row per filter, metric and sheet, in the map's group order; the metric shows its name, else its key.</summary>
        public static List<UnreachedFilterDialogRow> Build(UnreachedFilterMap map)
        {
            return map.Groups
                .SelectMany(group => group.Cells
                    .Select(cell => { UnreachedFilterMap.SplitCell(cell, out var sheet, out var address); return new { Sheet = sheet, Address = address }; })
                    .GroupBy(cell => cell.Sheet, StringComparer.InvariantCultureIgnoreCase)
                    .Select(sheet => new UnreachedFilterDialogRow
                    {
                        Filter = group.Filter,
                        Metric = string.IsNullOrWhiteSpace(group.MetricName) ? group.MetricKey : group.MetricName,
                        Sheet = sheet.Key,
                        Addresses = sheet.Select(cell => cell.Address).ToList()
                    }))
                .ToList();
        }
    }
}
