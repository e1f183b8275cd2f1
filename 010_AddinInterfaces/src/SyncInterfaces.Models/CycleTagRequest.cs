using System.Runtime.Serialization;

namespace SyncInterfaces.Models
{
    /// <summary>Asks the server for the scenario cycle of a document's tags (the tags as JSON) in a scenario.</summary>
    [DataContract]
    public class CycleTagRequest
    {
        [DataMember(Name = "tags")]
        public string Tags { get; set; }

        [DataMember(Name = "scenario")]
        public string Scenario { get; set; }
    }
}
