using System.Runtime.Serialization;

namespace SyncInterfaces.Models
{
    /// <summary>
    /// A file box on the server: its name, owner rights, tag configuration and latest version.
    /// </summary>
    [DataContract]
    public class Document
    {
        [DataMember(Name = "id")]
        public int id { get; set; }

        [DataMember(Name = "name")]
        public string name { get; set; }

        [DataMember(Name = "bucket_name")]
        public string bucket_name { get; set; }

        [DataMember(Name = "location_based")]
        public bool location_based { get; set; }

        [DataMember(Name = "is_owner")]
        public bool IsOwner { get; set; }

        [DataMember(Name = "can_submit")]
        public bool CanSubmit { get; set; }

        [DataMember(Name = "locked")]
        public bool locked { get; set; }

        [DataMember(Name = "scenario")]
        public string Scenario { get; set; }

        [DataMember(Name = "latest_version_id")]
        public int? latest_version_id { get; set; }

        [DataMember(Name = "date_latest_version_id")]
        public int? date_latest_version_id { get; set; }

        [DataMember(Name = "tags_config")]
        public TagConfs tags_config { get; set; }

        /// <summary>The document's dimension tags (type "dimension"), in their order.</summary>
        public System.Collections.Generic.List<TagConf> get_dimension_tags
            => tags_config == null ? new System.Collections.Generic.List<TagConf>()
                : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(tags_config, c => c != null && string.Equals(c.type, "dimension", System.StringComparison.OrdinalIgnoreCase)));
    }
}
