using Newtonsoft.Json;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// The skeleton of a template's workbook-wide scan: how many document versions it covers and how many are scanned.
    /// </summary>
    public class TableScanExecutionGraph
    {
        [JsonProperty("scanned_doc_versions")]
        public int? ScannedDocVersions { get; set; }

        [JsonProperty("total_doc_versions")]
        public int? TotalDocVersions { get; set; }

        public bool HasFileCounts => ScannedDocVersions.HasValue && TotalDocVersions.HasValue;
    }
}
