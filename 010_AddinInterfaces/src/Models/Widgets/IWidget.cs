namespace AddinInterfaces.Models.Widgets
{
    /// <summary>
    /// Where a widget stands in a file: its schema id and index.
    /// </summary>
    public interface IWidget
    {
        string FilePath { get; set; }
        int SchemaId { get; }
        int Index { get; }
    }
}
