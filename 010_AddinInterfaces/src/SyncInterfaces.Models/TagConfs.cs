/*
 * Holds a tag configuration as a list, built empty or from any sequence.
 */
using System.Collections.Generic;

namespace SyncInterfaces.Models
{
    public class TagConfs : List<TagConf>
    {
        public TagConfs() { }

        public TagConfs(IEnumerable<TagConf> confs) : base(confs) { }
    }
}
