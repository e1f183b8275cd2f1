using AddinInterfaces.Interfaces.Repair;

namespace AddinInterfaces.Models.Reports
{
    /// <summary>
    /// A report range found on a sheet (by its "dr_report_{id}" name) that is a copy of a report
    /// placed elsewhere, so it must be cloned on the server or removed.
    /// </summary>
    public class ClonedReport : IDetachedObject
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string WorksheetName { get; set; }
        public Microsoft.Office.Interop.Excel.Range Range { get; set; }
        public virtual string ObjectType => "report";
        public string Description => $"{ObjectType} '{Name}' ({Id}) on sheet '{WorksheetName}'";
    }
}
