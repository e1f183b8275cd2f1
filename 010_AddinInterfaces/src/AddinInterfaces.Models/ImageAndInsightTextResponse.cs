using Newtonsoft.Json;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// The server's answer for a widget's image (base64) and insight text.
    /// </summary>
    public class ImageAndInsightTextResponse
    {
        [JsonProperty("image")] public string Base64Image { get; set; }
        [JsonProperty("text")] public InsightText Text { get; set; }
    }
}
