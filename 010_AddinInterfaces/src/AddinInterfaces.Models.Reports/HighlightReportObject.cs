/*
 * Pairs a report's id and name with the range to frame and the shape settings that control how the
 * frame is drawn.
 */
using AddinInterfaces.Interfaces.Highlight;

namespace AddinInterfaces.Models.Reports
{
    /// <summary>
    /// The highlight of one report's range.
    /// </summary>
    public class HighlightReportObject : IHighlightObject
    {
        public int ReportId { get; set; }
        public string Name { get; set; }
        public Microsoft.Office.Interop.Excel.Range RangeToHighlight { get; set; }
        public HighlightFeatures ShapeFeatures { get; set; }
    }
}
