/*
 * Holds the ribbon's filters and selectors together as IRibbonObject entries and finds them by
 * filter id, by ribbon index or by sort position. ValidOnly builds a new list from the entries
 * whose IsValid returns true.
 */
using System.Collections.Generic;
using System.Linq;

namespace AddinInterfaces.Models
{
    public class RibbonFilters : List<Interfaces.IRibbonObject>
    {
        public RibbonFilters()
        {
        }

        public RibbonFilters(IEnumerable<RibbonFilter> other)
        {
            AddRange(other);
        }

        public RibbonFilters(IEnumerable<Interfaces.IRibbonObject> other)
        {
            AddRange(other);
        }

        /// <summary>
        /// Removes every entry sharing the key, not only the first.
        /// </summary>
        public void DeleteByWidgetKey(string widgetKey)
        {
            RemoveAll(a => a.WidgetKey == widgetKey);
        }

        public Interfaces.IRibbonObject GetFilterById(int filterId)
        {
            return this.FirstOrDefault(z => z.Id == filterId);
        }

        /// <summary>
        /// Matches on IndexOnRibbon, not on Id, despite the parameter name.
        /// </summary>
        public Interfaces.IRibbonObject GetFilterByRibbonIndex(int filterId)
        {
            return this.FirstOrDefault(z => z.IndexOnRibbon == filterId);
        }

        /// <summary>
        /// Takes a 1-based position over entries sorted by OrderKey: 1 returns the smallest
        /// OrderKey, and a position past the end returns null.
        /// </summary>
        public Interfaces.IRibbonObject GetFilterByCustomOrder(int filterIndex)
        {
            filterIndex--;
            var sorted = this.OrderBy(z => z.OrderKey).ToList();
            if (filterIndex >= sorted.Count)
            {
                return null;
            }

            return sorted[filterIndex];
        }

        public IEnumerable<int> AllIds => this.Select(a => a.Id);

        public RibbonFilters ValidOnly => new RibbonFilters(this.Where(a => a.IsValid()));

    }
}
