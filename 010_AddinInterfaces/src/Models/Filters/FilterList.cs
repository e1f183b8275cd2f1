/*
 * Holds widget filters; its signature joins each filter's signature with "_" and is empty for an
 * empty list.
 */
using System.Collections.Generic;
using System.Linq;
using SyncInterfaces.Interfaces;

namespace AddinInterfaces.Models.Filters
{
    public class FilterList : List<Filter>, ISchemaSignature
    {
        public FilterList()
        {
        }

        public FilterList(IEnumerable<Filter> filters) : base(filters)
        {
        }

        public string Signature => Count == 0 ? "" : string.Join("_", this.Select(a => a.Signature));
    }
}
