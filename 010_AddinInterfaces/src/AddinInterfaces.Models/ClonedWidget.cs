using AddinInterfaces.Interfaces.Repair;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// A table widget's list copied to another place (a copied sheet): it must be cloned on the
    /// server as a widget of its own, or removed.
    /// </summary>
    public class ClonedWidget : IDetachedObject
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ListObjectName { get; set; }
        public Microsoft.Office.Interop.Excel.Range Range { get; set; }
        public string WorksheetName => Range?.Worksheet?.Name;
        public string ObjectType => "table";
        public string Description => $"{ObjectType} '{Name}' ({Id}) on sheet '{WorksheetName}'";
    }
}
