/*
 * Holds one filter's chosen values as strings and turns them into query values, display text and
 * cache keys. FilterValuesList groups these and finds, replaces or removes them by filter id. The
 * full constructor HTML-decodes the values, then MapValues builds a display-string to
 * stored-string map for Date and Time filters, which ValuesForQuery reads back. An empty Values
 * means every value is selected, and both IsAllSelected and CreateDisplayString follow that rule.
 * The short constructors make Values and AllCachedValues one shared list and skip the mapping.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using ExcelExtensions;

using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Filters
{
    [DataContract]
    public class FilterValues : ICacheable
    {
        public static int MAX_SELECTED_ITEMS = 1000;

        /// <summary>
        /// The locally set flag; ListOnly also honours the filter's own IsNewListOnly.
        /// </summary>
        private bool _listOnly;

        public Widget Widget { get; set; }

        /// <summary>
        /// Single-value selection: value.ToString() becomes the only entry, and Values and
        /// AllCachedValues are the same list object, so changing one changes the other. MapValues
        /// is not called, so GetOriginalValue returns null for every value.
        /// </summary>
        public FilterValues(GlobalFilter filter, object value)
        {
            Filter = filter;
            List<string> values = new List<string>() { value.ToString() };
            AllCachedValues = values;
            Values = values;
        }

        /// <summary>
        /// Starts with nothing selected, which counts as all selected; Values and AllCachedValues
        /// share one empty list and no display map is built.
        /// </summary>
        public FilterValues(FilterBase filter)
        {
            Filter = filter;
            Values = AllCachedValues = new List<string>();
        }

        /// <summary>
        /// Same empty start as the filter-only constructor, with the owning widget also recorded.
        /// </summary>
        public FilterValues(Widget widget, FunctionFilter filter)
        {
            Widget = widget;
            Filter = filter;
            Values = AllCachedValues = new List<string>();
        }

        public List<string> AllCachedValues { get; set; }

        /// <summary>
        /// Shorthand: no all-values counterpart, a fresh empty cache list, not list-only, no null
        /// values, and the remaining flags at their defaults (createdFromSplit null, isExcluded
        /// false, isRestrictValues true).
        /// </summary>
        public FilterValues(Widget widget, FilterBase filter, List<string> values = null)
            : this(widget, filter, values, null, new List<string>(), false, false)
        {
        }

        public FilterValues(Widget widget, FilterBase filter, List<string> values, FilterValues allValues, List<string> allCachedValues, bool listOnly = false, bool includeNullValues = false,
            bool? createdFromSplit = null, bool isExcluded = false, bool isRestrictValues = true)
        {
            CreatedFromSplit = createdFromSplit;
            IsExcluded = isExcluded;
            IsRestrictValues = isRestrictValues;
            ListOnly = listOnly;
            Widget = widget;
            Filter = filter;
            FilterWithValues = allValues;
            AllCachedValues = allCachedValues;
            IncludeNullValues = includeNullValues;
            // A new list is built, so the caller's list is not the one stored; each entry is
            // HTML-decoded on the way in, and a null values argument leaves the selection empty.
            Values = new List<string>();

            values?.ForEach(v => Values.Add(v.HtmlDecode()));

            // Must run after Filter and Values are set, since it reads Filter.DataType and walks
            // Values.
            MapValues();
        }

        public void UpdateSchema(FilterBase filter)
        {
            Filter = filter;
        }

        /// <summary>
        /// Takes over another instance's state by reference: Values and AllCachedValues become the
        /// other's list objects, not copies. CreatedFromSplit, IsExcluded and IsRestrictValues keep
        /// their current values. The display map is rebuilt because Values changed.
        /// </summary>
        public void ReInit(FilterValues other)
        {
            Widget = other.Widget;
            Filter = other.Filter;
            FilterWithValues = other.FilterWithValues;
            Values = other.Values;
            ListOnly = other.ListOnly;
            IncludeNullValues = other.IncludeNullValues;
            AllCachedValues = other.AllCachedValues;
            MapValues();
            return;
        }

        /// <summary>
        /// Cheap differences are checked first. Two selections that both count as all selected are
        /// equal even when their contents differ, for example an empty list against three of three
        /// values. Otherwise order matters: [a, b] and [b, a] differ.
        /// </summary>
        public bool HasDiff(FilterValues other)
        {
            if (other.Filter != Filter) /// SAME Reference
            {
                return true;
            }

            if (other.ListOnly != ListOnly)
            {
                return true;
            }

            if (other.IncludeNullValues != IncludeNullValues)
            {
                return true;
            }

            if (other.IsAllSelected && IsAllSelected)
            {
                return false;
            }

            return !other.Values.SequenceEqual(Values);
        }

        /// <summary>
        /// The key is built from the current contents of Values, so equal selections share a key.
        /// </summary>
        public string CacheKey => $"{Filter.Id}_global_{Filter.IsGlobal}_{string.Join("|", Values).CalculateMD5()}";

        [DataMember]
        public FilterBase Filter { get; private set; }

        /// <summary>
        /// The instance holding every available value; IsAllSelected compares counts against its
        /// Values.
        /// </summary>
        public FilterValues FilterWithValues { get; private set; }

        /// <summary>
        /// Only counts are compared, not contents: with 3 values selected and 3 in FilterWithValues
        /// this is true. Without a FilterWithValues, a non-empty selection is not all selected.
        /// </summary>
        public bool IsAllSelected
        {
            get
            {
                if (Values.IsNullOrEmpty())
                {
                    return true;
                }

                if (FilterWithValues == null)
                {
                    return false;
                }

                return Values.Count == FilterWithValues.Values.Count;
            }
        }

        public List<string> Values { get; private set; }

        public List<string> DisplayValues => Values.Select(v => ToDisplayValue(v)).ToList();

        public List<string> DisplayValuesAsExcelDate => Values.Select(v => ToDisplayValue(v, true)).ToList();

        [DataMember]
        public List<object> ValuesForQuery
        {
            get
            {
                var queryValues = new List<object>();

                // Each stored string is converted by the filter's data type; any other type is
                // passed on as text.
                if (Filter.DataType == DataType.Bool)
                {
                    queryValues = Values.Select(s => (object)s.ToBoolFromString()).ToList();
                }
                else if (Filter.DataType == DataType.Float || Filter.DataType == DataType.Integer)
                {
                    queryValues = Values.Select(s => (object)s.ToDecimalFromString()).ToList();
                }
                else if (Filter.DataType == DataType.Date
                    || Filter.DataType == DataType.Time)
                {
                    queryValues = Values.Select(f =>
                    {
                        // For Date and Time, the stored original behind a display string is
                        // preferred: a blank original is passed as it is, otherwise it is
                        // converted to a long. A value with no mapping is converted directly.
                        var originalValue = GetOriginalValue(f);
                        if (originalValue != null)
                        {
                            return originalValue.IsBlankOrNull() ? originalValue : (object)originalValue.ToLongOrZero();
                        }
                        return f.ToLongOrZero();
                    }).ToList();
                }
                else
                {
                    queryValues = Values.Select(f => (object)f.ToString()).ToList();
                }

                // The null marker is added only beside real values, so an empty selection stays
                // empty and keeps its all-selected meaning.
                if (IncludeNullValues && queryValues.Count > 0)
                {
                    queryValues.Add(DataProcessingExtensions.Null);
                }

                return queryValues;
            }
        }

        /// <summary>
        /// Time has no branch of its own here and goes through the general text path; dateAsExcel
        /// only affects Date.
        /// </summary>
        public string ToDisplayValue(object val, bool dateAsExcel = false)
        {
            if (Filter.DataType == DataType.Date)
            {
                if (dateAsExcel)
                {
                    return val.ToExcelStringDateTimeValueOrDefault();
                }
                else
                {
                    return val.ToStringDateTimeValueOrDefault();
                }
            }
            else if (Filter.DataType == DataType.Float)
            {
                return val.ToStringDecimalValueOrDefault();
            }
            else if (Filter.DataType == DataType.Bool)
            {
                return val.ToBoolValueOrNull();
            }
            else if (Filter.DataType == DataType.Integer)
            {
                return val.ToStringLongValueOrDefault();
            }
            else
            {
                return val.ToStringValueOrDefaultInvalid();
            }
        }

        /// <summary>
        /// First compares both sides in the same normalised text form, then falls back to
        /// formatting the argument as this filter's display value, so a raw value can match a
        /// stored display-formatted one.
        /// </summary>
        public bool HasValue(object value)
        {
            var _r = Values.Any(v => v.ToStringValueOrDefaultInvalid() == value.ToStringValueOrDefaultInvalid());
            if (!_r)
            {
                _r = Values.Any(v => v.ToStringValueOrDefaultInvalid() == ToDisplayValue(value));
            }

            return _r;
        }

        /// <summary>
        /// Maps a display string to its stored string, filled only for Date and Time filters; each
        /// MapValues call replaces it wholesale.
        /// </summary>
        private Dictionary<string, string> _displayToOrigValues { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Returns null when the display string was not mapped, which includes every value of a
        /// non-date filter.
        /// </summary>
        public string GetOriginalValue(string displayValue)
        {
            if (!_displayToOrigValues.ContainsKey(displayValue))
            {
                return null;
            }

            return _displayToOrigValues[displayValue];
        }

        private void MapValues()
        {
            _displayToOrigValues = new Dictionary<string, string>();

            foreach (var _i in Values)
            {
                // Dictionary.Add throws on a repeated display string; the catch logs it and the
                // loop continues, so the first stored value for that display string wins.
                try
                {
                    if (Filter.DataType == DataType.Date
                        || Filter.DataType == DataType.Time)
                    {
                        _displayToOrigValues.Add(_i.ToStringDateTimeValueOrDefault(), _i);
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError($"MapValues {Filter.DataType}, val={_i}");
                }
            }
        }

        /// <summary>
        /// An empty selection shows as the all-values label rather than an empty string.
        /// </summary>
        public string CreateDisplayString(bool displayAsExcelDate = false)
        {
            if (Values.IsNullOrEmpty())
            {
                return AddinInterfaces.Models.Filters.Filter.FILTER_ALL;
            }

            if (displayAsExcelDate)
            {
                return string.Join(DataProcessingExtensions.MultiValueSeparator, DisplayValuesAsExcelDate);
            }

            return string.Join(DataProcessingExtensions.MultiValueSeparator, DisplayValues);
        }

        public void SortValues()
        {
            if (Filter == null)
            {
                return;
            }

            // Sorts in place by the filter's sort order and data type. When Values is shared with
            // AllCachedValues, both change, and CacheKey changes too since it joins Values in
            // order.
            Values?.Sort(new StringValueSort(Filter.Sorting, Filter.DataType));
        }

        /// <summary>True when a value is a JSON object (an object filter, sent as it is).</summary>
        public bool IsValuesContainsJobject() => Values?.Any(v => v != null && v.TrimStart().StartsWith("{")) == true;

        /// <summary>The JSON object values merged into one dictionary, as the API takes an object filter.</summary>
        public object GetObjectFilterForApi()
        {
            var result = new Dictionary<string, object>();
            // Later objects overwrite earlier properties of the same name: {"a":1} then
            // {"a":2,"b":3} gives a=2, b=3. Values that are not objects are skipped.
            foreach (var v in Values.Where(v => v != null && v.TrimStart().StartsWith("{")))
            {
                foreach (var p in Newtonsoft.Json.Linq.JObject.Parse(v).Properties())
                {
                    result[p.Name] = p.Value.ToObject<object>();
                }
            }
            return result;
        }

        /// <summary>
        /// When set, ValuesForQuery adds the null marker to a non-empty selection.
        /// </summary>
        public bool IncludeNullValues { get; set; }
        /// <summary>
        /// Set on a filter a split made; whether the selected values are left out rather than kept,
        /// and whether only they may be picked. Kept with the filter's stored values.
        /// </summary>
        public bool? CreatedFromSplit { get; set; }
        public bool? IsExcluded { get; set; }
        public bool? IsRestrictValues { get; set; }

        /// <summary>
        /// Gives null rather than throwing when no filter is set.
        /// </summary>
        public string SafeNameOrNull => Filter?.Name;

        /// <summary>
        /// The setter only changes the local flag, so setting false cannot switch off a filter's
        /// IsNewListOnly; the getter needs Filter to be set.
        /// </summary>
        public bool ListOnly { get => _listOnly || Filter.IsNewListOnly; set => _listOnly = value; }
    }
    /// <summary>
    /// Lookups by id return the first match, and derived lists hold the same FilterValues
    /// instances, not copies.
    /// </summary>
    [DataContract]
    public class FilterValuesList : List<FilterValues>, ICacheable
    {
        public FilterValuesList()
        {
        }

        public FilterValuesList(IEnumerable<FilterValues> list)
        {
            AddRange(list);
        }

        public FilterValuesList(FilterValuesList list)
        {
            AddRange(list);
        }

        public FilterValuesList(FilterValues val)
        {
            Add(val);
        }

        /// <summary>
        /// Item2 tells whether exclusion applied. With no excluded filter, Item1 is the union of
        /// every filter's schema values and then every selection. With any excluded filter, it is
        /// the intersection of the filters' schema value lists and selections are ignored: [1, 2,
        /// 3] and [2, 3, 4] give [2, 3]. An empty list gives an empty Item1 and false.
        /// </summary>
        public (List<object>, bool) ValuesWithSchemaTypes
        {
            get
            {
                (List<object>, bool) _re = (new List<object>(), false);
                if (Count == 0)
                {
                    return (_re);
                }

                if (this.All(a => !a.Filter.IsExcluded))
                {
                    foreach (var _va in this.Where(k => !k.Filter.Values.IsNullOrEmpty()).Select(a => a.Filter.Values))
                    {
                        // Union drops duplicates by default object equality and keeps first-seen
                        // order.
                        _re.Item1 = _re.Item1.Union(_va).ToList();
                    }

                    foreach (var _va in this.Where(k => !k.Values.IsNullOrEmpty()).Select(a => a.Values))
                    {
                        _re.Item1 = _re.Item1.Union(_va).ToList();
                    }

                    return (_re);
                }

                if (this.Any(a => a.Filter.IsExcluded))
                {
                    // Filters whose schema list is null are left out of the intersection.
                    var _db = this.Select(a => a.Filter.Values).Where(b => b != null);
                    _re.Item1 = _db.Skip(1).Aggregate(new HashSet<object>(_db.First()), (h, e) =>
                    {
                        h.IntersectWith(e);
                        return h;
                    }).ToList();

                    _re.Item2 = true;
                }

                return _re;
            }
        }

        /// <summary>
        /// An empty list yields a null key; otherwise the joined per-filter keys are hashed with
        /// MD5, so it inherits each item's content-based key.
        /// </summary>
        public string CacheKey => Count == 0
                    ? null
                    : string.Join("_", this.Select(a => a.CacheKey)).CalculateMD5();

        /// <summary>
        /// The first filter whose first field is the given template field.
        /// </summary>
        public FilterValues FindByFirstTemplateId(int templateId) => this.FirstOrDefault(a => a.Filter?.Fields?.FirstOrDefault()?.Id == templateId);

        public FilterValues FindById(int filterId)
        {
            // Gives the first match or null; every item must have a Filter.
            return this.FirstOrDefault(a => a.Filter.Id == filterId);
        }

        public FilterValuesList AllForFunction(int functionId)
        {
            FilterValuesList _fv = new FilterValuesList();
            // Function filters store their widget key, so the key built from the function id and 0
            // is matched by exact string; other filter types are skipped.
            var _key = WidgetBaseInfo.BuildWidgetKey(functionId, 0);

            foreach (var _i in this)
            {
                if (_i.Filter is FunctionFilter _ff && _ff.WidgetKey == _key)
                {
                    _fv.Add(_i);
                }
            }

            return (_fv);
        }

        public List<int> GetAllIds => this.Select(a => a.Filter.Id).ToList();

        /// <summary>The templates the filters' fields come from, each once.</summary>
        public List<int> GetAllTemplateIds => this.Where(a => a?.Filter != null).SelectMany(a => a.Filter.GetUniqueTemplateIds()).Distinct().ToList();

        /// <summary>Empties every filter's chosen values (the filters stay).</summary>
        public void ClearWidgetFilterValues()
        {
            foreach (var filterValues in this)
            {
                // Clears the lists in place; where Values is shared with AllCachedValues, as after
                // the short constructors, the cache empties too.
                filterValues?.Values?.Clear();
            }
        }

        public FilterValuesList FindByTableId(int tableId)
        {
            // The result holds the same FilterValues objects, so changes made through it show here
            // as well.
            return (new FilterValuesList(this.Where(a => a.Filter.TableId == tableId)));
        }

        public FilterValuesList FindByIds(IEnumerable<int> ids)
        {
            return (new FilterValuesList(this.Where(a => ids.Contains(a.Filter.Id))));
        }

        /// <summary>
        /// Only the first filter with the id is removed; its three named ranges are deleted, through
        /// the name manager, only when requested.
        /// </summary>
        public void RemoveFilter(IRunningAppContextArgs args, int id, bool removeNamedRange, INameRangesManager nameRangesManager)
        {
            var _opFi = this.FirstOrDefault(a => a.Filter.Id == id);
            if (_opFi == null)
            {
                return;
            }

            Remove(_opFi);

            if (removeNamedRange)
            {
                // Range names come from the removed filter's own overrides, so a TableFilter with
                // id 7 gives dr_table_name_filter_7, dr_table_filter_7 and
                // dr_table_filter_control_7.
                nameRangesManager.DeleteNameRanges(args.Document.AsWorkbook(), new HashSet<string> { _opFi.Filter.NameNamedRange, _opFi.Filter.ValueNamedRange, _opFi.Filter.ControlledNamedRange });
            }
        }

        /// <summary>
        /// Replaces by filter id: only the first entry with that id is removed, and the new one is
        /// appended at the end, so the entry's position is not kept. Always returns true.
        /// </summary>
        public bool UpdateFilterValue(FilterValues filterValues)
        {
            var _fi = FindById(filterValues.Filter.Id);
            if (_fi != null)
            {
                Remove(_fi);
            }

            Add(filterValues);
            return (true);
        }
    }
}
