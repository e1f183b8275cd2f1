using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// A chart entry in a publish list; Object holds the Excel Chart and Address holds its title.
    /// </summary>
    public class PublishChartItem : PublishItem
    {
        /// <summary>
        /// Selects the XL object (or just returns if not present)
        /// </summary>
        public override void Select()
        {
            try
            {
                // Returns quietly when Object is null or not a Chart, so Select is a no-op for
                // stale entries.
                if (!(Object is Chart)) return;
                ((((Chart)Object).Parent) as ChartObject).Activate();
            }
            catch (System.Exception ex)
            {
                ex.LogExceptionError("Select Chart");
            }
        }

        protected override string GetDisplayName()
        {
            // An unset Object gives an empty display name rather than a partial label.
            return Object != null ? $@"{Name} ({PublishSelectorType.chart} {(Object as Chart).TryGetChartTitle()})" : "";
        }

        /// <summary>
        /// Expects a SelectedChart; any other ISelectedObject throws an invalid cast here.
        /// </summary>
        public override void UpdateObject(ISelectedObject selectionHelperSelectedObject)
        {
            var selectedChart = (SelectedChart)selectionHelperSelectedObject;
            var oldChart = (Chart) Object;

            // The old chart is reset before the new one takes this item's name, so the name is
            // handed over from old to new, and kept when both are the same chart.
            oldChart.TryRenameChart("Chart");
            selectedChart.Chart.TryRenameChart(Name);
            Object = selectedChart.Chart;
            Address = selectedChart.Chart.TryGetChartTitle();
        }
    }
}
