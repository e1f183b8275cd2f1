/*
 * A list of tag values, looked up by id or name; null entries are skipped and the first match
 * wins, else null.
 */
using System.Collections.Generic;
using System.Linq;

namespace SyncInterfaces.Models
{
    public class TagsValues : List<TagValue>
    {
        public TagsValues() { }

        public TagsValues(IEnumerable<TagValue> values) : base(values) { }

        public TagValue GetById(int id) => this.FirstOrDefault(a => a != null && a.id == id);

        /// <summary>
        /// Ordinal ignore-case, so "Region" finds "REGION".
        /// </summary>
        public TagValue GetByName(string name) => this.FirstOrDefault(a => a != null && string.Equals(a.name, name, System.StringComparison.OrdinalIgnoreCase));
    }
}
