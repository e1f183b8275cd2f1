using System.Collections.Generic;
using Newtonsoft.Json;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// The body that asks for widgets' images and insight texts to be prepared.
    /// </summary>
    public class PrepareWidgetRequest
    {
        [JsonProperty("widgets")] public List<PrepareWidgetModel> Widgets { get; set; }
        [JsonProperty("global_filters")] public object GlobalFilters { get; set; }
        [JsonProperty("date_picker")] public long DatePicker { get; set; }
    }
}
