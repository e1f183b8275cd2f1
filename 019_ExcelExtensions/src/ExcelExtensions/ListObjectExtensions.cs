/*
 * Captures a table's filter and sort state as lists keyed by column name and puts it back later,
 * alongside name-based lookups of tables and columns. ApplyFilterOptions and ApplySortOptions
 * resolve each saved name again through GetListColumn, so a moved column is found at its new
 * position and a vanished one is skipped. The filter, sort and delete helpers log failures through
 * LogExceptionWarn instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DotNetUtils;
using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions
{
    /// <summary>
    /// A table's filter on one column, kept by column name so it can be put back after a redraw.
    /// </summary>
    public class FilterOption
    {
        /// <summary>
        /// Matched case-insensitively against the table's headers when reapplied.
        /// </summary>
        public string ColumnName { get; set; }
        public object Criteria1 { get; set; }
        public object Operator { get; set; }
        public object Criteria2 { get; set; }
    }

    public class FilterOptions : List<FilterOption>
    {
    }

    /// <summary>
    /// A table's sort on one column, kept by column name.
    /// </summary>
    public class SortOption
    {
        public string ColumnName { get; set; }
        /// <summary>
        /// The sort field's Order value as read, passed back unchanged to SortFields.Add.
        /// </summary>
        public object Order { get; set; }
    }

    public class SortOptions : List<SortOption>
    {
    }

    /// <summary>
    /// Helpers on tables (list objects). The filter and sort helpers read and set the host's
    /// AutoFilter and Sort objects late-bound; a host without them gives empty options.
    /// </summary>
    public static class ListObjectExtensions
    {
        /// <summary>
        /// Returns the first table whose name equals name ignoring case; null for no collection, an
        /// empty name or no match.
        /// </summary>
        public static ListObject GetListObjectByName(this ListObjects lists, string name)
        {
            if (lists == null || string.IsNullOrEmpty(name)) return null;
            foreach (ListObject list in lists)
            {
                if (string.Equals(list.Name, name, StringComparison.OrdinalIgnoreCase)) return list;
            }
            return null;
        }

        public static ListColumn GetListColumn(this ListColumns columns, string name)
        {
            if (columns == null || name == null) return null;
            foreach (ListColumn column in columns)
            {
                if (string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase)) return column;
            }
            return null;
        }

        public static bool TryDeleteColumn(this ListColumns columns, string name)
        {
            try
            {
                var column = columns.GetListColumn(name);
                column?.Delete();
                // False both when no column has that name and when Delete fails.
                return column != null;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn($"TryDeleteColumn {name}");
                return false;
            }
        }

        public static FilterOptions GetFilters(this ListObject table)
        {
            var ret = new FilterOptions();
            try
            {
                dynamic autoFilter = ((dynamic)table).AutoFilter;
                if (autoFilter == null) return ret;
                // AutoFilter.Filters is 1-based and ordered like the columns, so the i-th column
                // is paired with Filters[i].
                int i = 1;
                foreach (ListColumn column in table.ListColumns)
                {
                    dynamic filter = autoFilter.Filters[i++];
                    // Only active filters are kept, so a table with none gives an empty list.
                    if (filter.On)
                    {
                        ret.Add(new FilterOption { ColumnName = column.Name, Criteria1 = filter.Criteria1, Operator = filter.Operator, Criteria2 = filter.Count > 1 ? filter.Criteria2 : null });
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the walk; the options gathered before it are still returned.
                e.LogExceptionWarn("GetFilters");
            }
            return ret;
        }

        public static void ApplyFilterOptions(this ListObject table, FilterOptions filters)
        {
            if (table == null || filters == null) return;
            foreach (var option in filters)
            {
                try
                {
                    // Looked up by name again, so a column moved since capture is filtered at its
                    // new Index, which Range.AutoFilter takes as the field number within the
                    // table.
                    var column = table.ListColumns.GetListColumn(option.ColumnName);
                    if (column == null) continue;
                    ((dynamic)table.Range).AutoFilter(column.Index, option.Criteria1, option.Operator, option.Criteria2);
                }
                catch (Exception e)
                {
                    // One failed option is logged and the rest are still applied.
                    e.LogExceptionWarn($"ApplyFilterOptions {option.ColumnName}");
                }
            }
        }

        public static SortOptions GetSortOptions(this ListObject table)
        {
            var ret = new SortOptions();
            try
            {
                dynamic sortFields = ((dynamic)table).Sort.SortFields;
                for (int i = 1; i <= (int)sortFields.Count; i++)
                {
                    dynamic field = sortFields[i];
                    Range key = field.Key;
                    // The key's sheet column becomes a header index: a table starting in column C
                    // (3) with a key in column E (5) gives 5 - 3 + 1 = 3, the third header cell. A
                    // key outside any table leaves ColumnName null.
                    var column = key?.ListObject == null ? null : table.HeaderRowRange.Cells[1, key.Column - table.Range.Column + 1];
                    ret.Add(new SortOption { ColumnName = Convert.ToString(column?.Value2, CultureInfo.InvariantCulture), Order = field.Order });
                }
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("GetSortOptions");
            }
            return ret;
        }

        public static void ApplySortOptions(this ListObject table, SortOptions sortOptions)
        {
            // An empty list returns early, leaving the table's current sort in place.
            if (table == null || sortOptions == null || sortOptions.Count == 0) return;
            try
            {
                dynamic sort = ((dynamic)table).Sort;
                // Existing fields are cleared first so the saved ones are not added after them.
                sort.SortFields.Clear();
                foreach (var option in sortOptions)
                {
                    var column = table.ListColumns.GetListColumn(option.ColumnName);
                    if (column == null) continue;
                    // 0 is xlSortOnValues; a name no longer in the table is skipped.
                    sort.SortFields.Add(column.Range, 0, option.Order);
                }
                sort.Apply();
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("ApplySortOptions");
            }
        }

        public static void ClearTableFilters(this ListObject table)
        {
            try
            {
                dynamic autoFilter = ((dynamic)table).AutoFilter;
                autoFilter?.ShowAllData();
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("ClearTableFilters");
            }
        }

        /// <summary>
        /// Only the sort fields are removed; Apply is not called, so the rows keep their current
        /// order.
        /// </summary>
        public static void ClearTableSort(this ListObject table)
        {
            try
            {
                ((dynamic)table).Sort.SortFields.Clear();
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("ClearTableSort");
            }
        }
    }
}
