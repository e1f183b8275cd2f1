namespace AddinInterfaces.Interfaces.Highlight
{
    /// <summary>
    /// An object of the add-in (a report, a published item ...) that can be highlighted in the
    /// document; the manager hands it back to the handler of its type.
    /// </summary>
    public interface IHighlightObject
    {
        /// <summary>The name of the highlight shape drawn over the object.</summary>
        string Name { get; }
        Microsoft.Office.Interop.Excel.Range RangeToHighlight { get; }
        AddinInterfaces.Models.HighlightFeatures ShapeFeatures { get; }
    }
}
