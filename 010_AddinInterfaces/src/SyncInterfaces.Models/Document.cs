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

        /// <summary>The process the file box belongs to, with its sibling file boxes.</summary>
        [DataMember(Name = "bucket_obj")]
        public Bucket bucket_obj { get; set; }

        /// <summary>The document's dimension tags with their values, in their order.</summary>
        [DataMember(Name = "dimension_tags")]
        public System.Collections.Generic.List<DimensionTag> get_dimension_tags { get; set; } = new System.Collections.Generic.List<DimensionTag>();
    }

    /// <summary>A dimension tag of a document: its name and the value the document holds for it.</summary>
    [DataContract]
    public class DimensionTag
    {
        [DataMember(Name = "name")]
        public string name { get; set; }

        [DataMember(Name = "value")]
        public string value { get; set; }
    }
}
