using System.Runtime.Serialization;

namespace SyncInterfaces.Models
{
    /// <summary>
    /// The value a document version holds for one tag of its document's tag configuration
    /// (matched by id).
    /// </summary>
    [DataContract]
    public class TagValue
    {
        [DataMember(Name = "id")]
        public int id { get; set; }

        [DataMember(Name = "name")]
        public string name { get; set; }

        [DataMember(Name = "label")]
        public string label { get; set; }

        [DataMember(Name = "value")]
        public object value { get; set; }

        /// <summary>
        /// The label when there is one, else the raw value as text.
        /// </summary>
        public string DisplayName => !string.IsNullOrWhiteSpace(label) ? label : value?.ToString() ?? "";

        public TagValue Clone()
        {
            return (TagValue)MemberwiseClone();
        }
    }
}
