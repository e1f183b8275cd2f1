using System.Runtime.Serialization;

namespace SyncInterfaces.Models
{
    /// <summary>
    /// One tag of a document's tag configuration. The type tells which period the tag holds
    /// (date, month, forecast, forecast_new, plan) or that it is a plain tag.
    /// </summary>
    [DataContract]
    public class TagConf
    {
        [DataMember(Name = "id")]
        public int id { get; set; }

        [DataMember(Name = "name")]
        public string name { get; set; }

        [DataMember(Name = "type")]
        public string type { get; set; }

        /// <summary>The values the tag offers, as the server lists them.</summary>
        [DataMember(Name = "values")]
        public System.Collections.Generic.List<object> values { get; set; }
    }
}
