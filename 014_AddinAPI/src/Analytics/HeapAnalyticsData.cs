/*
 * Data contract for one Heap track event; each DataMember name fixes the JSON key written for that
 * property, and Properties carries free-form per-event fields.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AddinAPI.Analytics
{
    [DataContract]
    public class HeapAnalyticsData
    {
        [DataMember(Name = "app_id")]
        public uint AppId { get; set; }
        [DataMember(Name = "identity")]
        public string Identity { get;set; }
        [DataMember(Name = "event")]
        public string Event { get; set; }
        [DataMember(Name = "timestamp")]
        public string TimeStamp { get; set; }
        [DataMember(Name = "properties")]
        public Dictionary<string, object> Properties { get; set; }
    }
}
