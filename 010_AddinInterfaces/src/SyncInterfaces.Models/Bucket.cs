using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SyncInterfaces.Models
{
    /// <summary>The bucket (process) a file box belongs to, with the other file boxes of the same process.</summary>
    [DataContract]
    public class Bucket
    {
        [DataMember(Name = "name")]
        public string name { get; set; }

        /// <summary>The kind of bucket (a collection process is one).</summary>
        [DataMember(Name = "type")]
        public string type { get; set; }

        [DataMember(Name = "siblings")]
        public List<BucketSibling> siblings { get; set; }
    }

    /// <summary>Another file box of the same process: its id and name.</summary>
    [DataContract]
    public class BucketSibling
    {
        [DataMember(Name = "id")]
        public string id { get; set; }

        [DataMember(Name = "name")]
        public string name { get; set; }
    }
}
