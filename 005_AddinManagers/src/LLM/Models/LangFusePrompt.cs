using System.Collections.Generic;
using Newtonsoft.Json;

namespace AddinManagers.LLM.Models
{
    /// <summary>
    /// A prompt as the prompt service returns it; Content is the template text.
    /// </summary>
    public class LangFusePrompt
    {
        [JsonProperty("version")]
        public int Version { get; set; }

        [JsonProperty("prompt")]
        public string Content { get; set; }

        [JsonProperty("config")]
        public Dictionary<string, object> Config { get; set; }

        [JsonProperty("labels")]
        public List<string> Labels { get; set; }

        [JsonProperty("tags")]
        public List<string> Tags { get; set; }
    }
}
