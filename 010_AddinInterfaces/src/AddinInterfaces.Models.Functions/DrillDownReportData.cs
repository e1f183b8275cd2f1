using Newtonsoft.Json;

namespace AddinInterfaces.Models.Functions
{
    /// <summary>The report a drill-down export answers with: the id the CSV is downloaded by.</summary>
    public class DrillDownReportData
    {
        [JsonProperty("report_id")]
        public int ReportId { get; set; }
    }
}
