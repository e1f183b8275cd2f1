using ExcelExtensions;
using DotNetUtils;
using Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.Publish
{
    /// <summary>
    /// Maps a selection to the initial object to embed, the sheet it is published from,
    /// and whether it can be published at all.
    /// </summary>
    public static class EmbedSelection
    {
        /// <summary>
        /// An active chart embeds as the whole chart; otherwise the selected range is embedded.
        /// </summary>
        public static ISelectedObject InitialSelection(Chart activeChart, Range selection)
            => activeChart == null ? (ISelectedObject)new SelectedRange(selection) : new SelectedChart(activeChart);

        /// <summary>A chart without a containing worksheet cannot be published.</summary>
        public static bool IsUnpublishableChart(ISelectedObject selectedObject)
            => selectedObject is SelectedChart && SheetNameOf(selectedObject) == null;

        /// <summary>
        /// A range uses its own worksheet name; anything else, such as a chart, goes through
        /// SheetNameOf.
        /// </summary>
        public static string PublishSheetName(ISelectedObject selectedObject)
        {
            var selectedRange = selectedObject as SelectedRange;
            return selectedRange == null
                ? SheetNameOf(selectedObject)
                : selectedRange.Range?.Worksheet?.Name;
        }

        public static string SheetNameOf(ISelectedObject selectedObject)
        {
            try
            {
                if (selectedObject is SelectedRange selectedRange)
                    return selectedRange.Range?.Worksheet?.Name;
                if (selectedObject is SelectedChart chart)
                    return (chart.Chart?.Parent as ChartObject)?.Parent is Worksheet sheet ? sheet.Name : null;
                return null;
            }
            catch (System.Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "EmbedSelection.SheetNameOf", null, true);
                return null;
            }
        }
    }
}
