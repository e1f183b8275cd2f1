namespace AddinInterfaces.Models.Reports
{
    /// <summary>A report's (or budget's) settings as the settings dialog shows and changes them.</summary>
    public class ReportSettingsModel
    {
        public int ReportId { get; set; }
        public string ReportName { get; set; }
        public string Worksheet { get; set; }
        public bool IsDynamic { get; set; }
    }
}
