using System.Collections.Generic;
using System.Linq;
using DotNetUtils;
using AddinInterfaces.Models.Widgets;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace AddinInterfaces.Models
{
    public class CellSelection
    {
        /// <summary>
        /// Key is widget, sheet, then address joined by underscores, for example "w1_Sheet1_A1".
        /// Two parts that themselves contain underscores can yield the same key.
        /// </summary>
        public static string BuildKey(string widgetKey, string address, string sheet)
        {
            return widgetKey + "_" + sheet + "_" + address;
        }

        public Range Cell { get; set; }

        public Widget Widget { get; set; }

        public string AggFunction { get; set; }

        public string Key { get; set; }
    }


    /// <summary>
    /// Cells picked across report widgets, in the order they were added.
    /// </summary>
    public class CellSelections : List<CellSelection>
    {
        /// <summary>The precedent walk met a formula it could not follow by its text (INDIRECT/OFFSET), or a reference it could not resolve.</summary>
        public bool SkippedDynamicRef { get; set; }
        public bool SkippedUnresolvedRef { get; set; }

        /// <summary>Metric calls met on the way whose metric is not loaded yet.</summary>
        public List<UnloadedMetricCall> UnloadedMetricCalls { get; } = new List<UnloadedMetricCall>();

        public void AddUnloadedMetricCalls(IEnumerable<UnloadedMetricCall> calls) => UnloadedMetricCalls.AddRange(calls ?? Enumerable.Empty<UnloadedMetricCall>());

        public bool HasKey(string key)
        {
            return this.Any(a => a.Key == key);
        }

        /// <summary>
        /// Keeps the first selection for each widget key, so one Widget object is returned per key.
        /// </summary>
        public IList<Widget> UniqueWidgets
        {
            get { return this.DistinctBy(b => b.Widget.Key).Select(m => m.Widget).ToList(); }
        }
        public string FirstAgg()
        {
            if (Count == 0) return null;
            return this[0].AggFunction;
        }

        public Widget FirstWidget()
        {
            if (Count == 0) return null;
            return this[0].Widget;
        }

        /// <summary>
        /// Returns null when empty. Matching is by widget reference, not by key, so another
        /// instance with the same key is not included.
        /// </summary>
        public HashSet<string> AddressesForFirstWidget()
        {
            Widget widget = FirstWidget();
            if (widget == null) return null;
            HashSet<string> firstWidgetAddresses = new HashSet<string>();
            foreach (CellSelection cs in this.Where(w => w.Widget == widget))
            {
                // Duplicates across ranges collapse because of the set union.
                firstWidgetAddresses.UnionWith(cs.Cell.TryGetAddresses());
            }
            return firstWidgetAddresses;
        }

        public IList<Range> CellsForWidget(Widget widget)
        {
            return this.Where(w => w.Widget == widget).Select(b => b.Cell).ToList();
        }

        public HashSet<string> MissingFunctionNamedRanges { get; set; } = new HashSet<string>();
    }

}
