using System.Collections.Generic;
using Newtonsoft.Json;

namespace AddinAPI.API
{
    /// <summary>
    /// One page of a function drill-down: the rows of the page, with the model header as the last
    /// element of the last page.
    /// </summary>
    public class DrillDownPaginationModel
    {
        [JsonProperty("page")]
        public int Page { get; set; }

        [JsonProperty("total_pages")]
        public int TotalPages { get; set; }

        /// <summary>
        /// Pages of one drill-down must come from the same table version.
        /// </summary>
        [JsonProperty("table_version")]
        public long? TableVersion { get; set; }

        [JsonProperty("objects")]
        public List<object> Objects { get; set; }
    }
}
