/*
 * Wraps nested query lists, serialized to JSON under the key "queries".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AddinAPI.API
{
    public class FunctionsModel
    {
        [JsonProperty("queries")]
        public Dictionary<string, Dictionary<string, List<string>>> Queries { get; set; }
    }
}
