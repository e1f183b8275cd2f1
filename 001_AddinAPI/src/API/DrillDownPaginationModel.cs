using System.Collections.Generic;
using System.Linq;
using DotNetUtils;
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

        [JsonProperty("value_field")]
        public AddinInterfaces.Models.Functions.ValueField ValueField { get; set; }

        /// <summary>The header (the last object) names its fields html-encoded, as the other schemas do.</summary>
        public void DoDecode()
        {
            if (Objects?.LastOrDefault() is Newtonsoft.Json.Linq.JObject header && header["fields"] is Newtonsoft.Json.Linq.JArray fields)
            {
                foreach (var field in fields.OfType<Newtonsoft.Json.Linq.JObject>().Where(f => f["name"]?.Type == Newtonsoft.Json.Linq.JTokenType.String))
                {
                    field["name"] = ((string)field["name"]).HtmlDecode();
                }
            }
            if (ValueField != null) ValueField.Name = ValueField.Name.HtmlDecode();
        }
    }
}
