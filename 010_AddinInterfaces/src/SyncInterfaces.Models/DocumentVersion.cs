using System;
using System.Linq;
using System.Runtime.Serialization;

namespace SyncInterfaces.Models
{
    /// <summary>
    /// One submitted version of a document with its tag values.
    /// </summary>
    [DataContract]
    public class DocumentVersion
    {
        [DataMember(Name = "id")]
        public int id { get; set; }

        [DataMember(Name = "date_tag_latest")]
        public bool date_tag_latest { get; set; }

        [DataMember(Name = "create_time")]
        public long? create_time { get; set; }

        [DataMember(Name = "tags")]
        public TagsValues tags { get; set; }

        [DataMember(Name = "cycle_values")]
        public CycleValues CycleValues { get; set; }

        public string CreateTimeStr => create_time == null
            ? ""
            : DateTimeOffset.FromUnixTimeSeconds(create_time.Value).LocalDateTime.ToString("g");

        /// <summary>
        /// A copy of the tags whose entries can be changed without touching the original.
        /// </summary>
        public static TagsValues CloneTags(TagsValues tags)
        {
            return tags == null ? new TagsValues() : new TagsValues(tags.Where(a => a != null).Select(a => a.Clone()));
        }

        /// <summary>
        /// A copy of the tags with the value of the tag named name set (added when missing).
        /// </summary>
        public static TagsValues CloneTagsAndSetValue(TagsValues tags, string name, object value)
        {
            var ret = CloneTags(tags);
            var tag = ret.GetByName(name);
            if (tag == null)
            {
                ret.Add(new TagValue { name = name, value = value });
            }
            else
            {
                tag.value = value;
                tag.label = null;
            }
            return ret;
        }

        /// <summary>
        /// A copy of the tags with each of the new values put in place of the tag with its id.
        /// </summary>
        public static TagsValues CloneTagsAndSetValues(TagsValues tags, TagsValues newValues)
        {
            var ret = CloneTags(tags);
            foreach (var v in newValues ?? new TagsValues())
            {
                if (v == null) continue;
                var idx = ret.FindIndex(a => a.id == v.id);
                if (idx >= 0) ret[idx] = v.Clone();
                else ret.Add(v.Clone());
            }
            return ret;
        }
    }
}
