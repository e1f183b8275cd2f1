using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace AddinInterfaces.Models
{
    /// <summary>Per workbook, the cells whose metric call left global filters unreached.</summary>
    public class UnreachedFilterStore : ConcurrentDictionary<string, UnreachedFilterMap>
    {
        public UnreachedFilterStore() : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }

        public UnreachedFilterMap For(string file) => file == null ? null : GetOrAdd(file, _ => new UnreachedFilterMap());

        public void Clear(string file)
        {
            if (file != null && TryGetValue(file, out var map))
                map.Clear();
        }
    }

    /// <summary>One workbook's cells (by address) and the global filters their metric call did not reach.</summary>
    public class UnreachedFilterMap : ConcurrentDictionary<string, List<string>>
    {
    }
}
