using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Reports
{
    /// <summary>
    /// The desktop app's answer for a report or budget builder: which report, and the id of the
    /// generated workbook to download.
    /// </summary>
    [DataContract]
    public class ReportExternalInfo : WidgetExternalInfo
    {
        [DataMember(Name = "reportId")]
        public int ReportId { get; set; }

        [DataMember(Name = "generatedReportId")]
        public int GeneratedReportId { get; set; }
    }
}
