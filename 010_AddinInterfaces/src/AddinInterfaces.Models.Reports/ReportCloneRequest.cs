using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Reports
{
    /// <summary>The name the server gives the copy of a report (the source report's id is in the address).</summary>
    [DataContract]
    public class ReportCloneRequest
    {
        [DataMember(Name = "cloned_report_name")]
        public string ClonedReportName { get; set; }
    }
}
