using AddinInterfaces.Interfaces.Highlight;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// The highlight of one published item's range.
    /// </summary>
    public class HighlightPublishItemModel : IHighlightObject
    {
        public string Name { get; set; }
        public Microsoft.Office.Interop.Excel.Range RangeToHighlight { get; set; }
        public HighlightFeatures ShapeFeatures { get; set; }
    }
}
