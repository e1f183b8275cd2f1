/*
 * Describes saved drill-down favorites, by display name, for both table templates and metrics. The
 * list finds and deletes them by display name and makes a new numbered name that no favorite uses
 * yet.
 */
using System.Collections.Generic;
using System.Linq;

namespace AddinInterfaces.Models
{
    public class FavoriteDrillDown
    {
        public string DisplayName { get; set; }

        public string RowName { get; set; }

        public string ValueAggregator { get; set; }

        public string ValueName { get; set; }

        public string TemplatePivotTableName { get; set; }

        public string TemplateSheetName { get; set; }

        public int TemplateId { get; set; }

        public string TemplateName { get; set; }

        public bool IsTemplateDrillDown { get; set; }

        /// <summary>"metric" for a favorite saved from a metric pivot, null for a table one.</summary>
        public string Kind { get; set; }

        /// <summary>A metric favorite's drill level (metric or raw).</summary>
        public string Target { get; set; }

        /// <summary>The metric a metric favorite drills (its TemplateId is then 0).</summary>
        public int? MetricId { get; set; }

        /// <summary>
        /// The match is exact and case-sensitive, so any other Kind, including null, counts as a
        /// table favorite.
        /// </summary>
        public bool IsMetric => Kind == "metric";
    }

    public class FavoriteDrillDowns : List<FavoriteDrillDown>
    {
        public FavoriteDrillDown GetByDisplayName(string displayName)
        {
            if (Count == 0) return null;
            // Returns the first favorite with that name, since the list itself does not stop
            // duplicate names.
            return this.FirstOrDefault(a => a.DisplayName == displayName);
        }

        public void DeleteByName(string displayName)
        {
            // Removes every favorite carrying that name, not only the first one.
            RemoveAll(a => a.DisplayName == displayName);
        }

        /// <summary>
        /// Always adds a number, starting at 1: with "Sales 1" and "Sales 2" taken, "Sales" gives
        /// "Sales 3" even if plain "Sales" is free.
        /// </summary>
        public string NewUniqueName(string baseName)
        {
            int incrementor = 1;
            FavoriteDrillDown existingFDD = null;
            string newDisplayName;
            do
            {
                newDisplayName = string.Format("{0} {1}", baseName, incrementor++);
                existingFDD = GetByDisplayName(newDisplayName);
            } while (existingFDD != null);

            return newDisplayName;
        }
    }
}
