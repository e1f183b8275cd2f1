namespace ExcelExtensions
{
    /// <summary>
    /// What the user picked on a sheet to publish or bind: a range or a chart, with the name it
    /// is known by.
    /// </summary>
    public interface ISelectedObject
    {
        string Name { get; }
        string Address { get; }
        /// <summary>The kind the server knows it by: "range" or "chart".</summary>
        string Type { get; }
        bool Rename(string newName);
        void Select();
    }
}
