/*
 * Maps a file key to its own FilterValuesList, built on demand so GetForFile never returns null.
 */
using System.Collections.Concurrent;
using AddinInterfaces.Models.Filters;

namespace AddinInterfaces.Models
{
    public class GlobalFiltersPerFile : ConcurrentDictionary<string, FilterValuesList>
    {
        /// <summary>
        /// Empties the file's list but keeps its entry; an unknown file is ignored.
        /// </summary>
        public void ClearForFile(string file)
        {
            if (ContainsKey(file))
            {
                this[file].Clear();
            }
        }

        public FilterValuesList GetForFile(string file)
        {
            EnsureExistForFile(file);
            return this[file];
        }

        private void EnsureExistForFile(string file)
        {
            if (!ContainsKey(file))
            {
                this[file] = new FilterValuesList();
            }
        }
    }
}
