using Newtonsoft.Json;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// The scan state of one table template, as the server reports it.
    /// </summary>
    public class TableTemplateStatus
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Percent scanned; 100 (or more) is finished.
        /// </summary>
        [JsonProperty("scan_progress")]
        public int? ScanProgress { get; set; }
    }
}
