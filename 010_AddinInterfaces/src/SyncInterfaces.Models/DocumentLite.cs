using System.Runtime.Serialization;

namespace SyncInterfaces.Models
{
    /// <summary>
    /// The short answer for the latest version of a document: its id.
    /// </summary>
    [DataContract]
    public class DocumentLite
    {
        [DataMember(Name = "id")]
        public int? id { get; set; }

        [DataMember(Name = "name")]
        public string name { get; set; }
    }
}
