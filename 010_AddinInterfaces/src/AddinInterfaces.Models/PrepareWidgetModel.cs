using Newtonsoft.Json;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// One widget to get ready: its image, and its insight text when asked.
    /// </summary>
    public class PrepareWidgetModel
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("generate_image")] public bool GenerateImage { get; set; }
        [JsonProperty("generate_ai_text")] public bool GenerateAiText { get; set; }
    }
}
