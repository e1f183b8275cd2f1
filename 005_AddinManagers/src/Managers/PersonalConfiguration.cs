using System.Collections.Generic;
using Newtonsoft.Json;

namespace AddinManagers.Managers
{
    /// <summary>
    /// The body of the personal configuration route: the user's settings by key, under "personal_config"
    /// as the answer carries them.
    /// </summary>
    public class PersonalConfiguration
    {
        [JsonProperty("personal_config")]
        public Dictionary<string, string> Storage { get; set; }
    }
}
