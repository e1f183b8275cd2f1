/*
 * Turns a widget's filter values and drill-down selections into plain objects shaped for the
 * server's filter JSON. ToServerFilterObject keeps only filters with a partial selection and wraps
 * each in a SrvModelMultiValues. It then merges each drill-down dimension into the matching
 * filter, or adds it as a new one. ToServerFilterObjects repeats this once per drill level. The
 * global-filter methods build lists of template and field ids, giving one merged object, one
 * object per active filter, or one object per filter whatever its selection.
 */
using DotNetUtils;
using System.Collections.Generic;
using System.Linq;

namespace AddinInterfaces.Models
{
    public static class ModelExtensions
    {
        /// <summary>
        /// Serves as the Select delegate in ToServerFilterObject; every model built this way starts
        /// with the filter's query values.
        /// </summary>
        public static SrvModel ToModel(Filters.FilterValues filterValues)
        {
            return new SrvModelMultiValues(filterValues);
        }

        public static object ToServerFilterObjects(this List<Filters.FilterValues> widgetFilters, List<DrillDownDimensions> drilldownFilter, bool convertDatesToTimeStamp = true)
        {
            var ret = new List<object>();
            // Produces one filter object per drill level, in level order, and each level repeats
            // the widget's own filters. An empty drill list gives an empty list; drilldownFilter
            // must not be null.
            drilldownFilter.ForEach(a =>
            {
                ret.Add(widgetFilters.ToServerFilterObject(a, convertDatesToTimeStamp));
            });
            return ret;
        }
        /// <summary>The drill request of a function (not a new table): its filters per drill level and one aggregator per level.</summary>
        public static (object, List<string>) ToServerFilterObjectsV4(this List<Filters.FilterValues> widgetFilters, List<DrillDownDimensions> drilldownFilter, bool convertDatesToTimeStamp = true)
            => (widgetFilters.ToServerFilterObjects(drilldownFilter, convertDatesToTimeStamp), drilldownFilter.Select(a => a.FirstAggregator()).ToList());

        public static object ToServerFilterObject(this List<Filters.FilterValues> widgetFilters, DrillDownDimensions drilldownFilter = null, bool convertDatesToTimeStamp = true)
        {
            // Keeps a filter only when it has a definition, is not list-only, has values to query
            // and is not all-selected.
            var ret = widgetFilters.Where(f => f.Filter != null && !f.ListOnly && f.ValuesForQuery.Any() && !f.IsAllSelected).Select(ToModel).ToList();

            if (drilldownFilter.IsNullOrEmpty() == false)
            {
                foreach (var item in drilldownFilter)
                {
                    SrvModel filter;
                    // A dimension with a positive field id matches an existing filter by field;
                    // one without a field id matches by name.
                    if (item.Field > 0)
                    {
                        filter = ret.FirstOrDefault(f => f.field == item.Field);
                    }
                    else
                    {
                        filter = ret.FirstOrDefault(f => f.name == item.Name);
                    }
                    // With conversion off, date dimensions keep their raw value; every other case
                    // goes through SourceValue.
                    var val = (convertDatesToTimeStamp == false && Types.IsDate(item.Type)) ? item.Value : item.SourceValue;
                    // Example: a drill on field 4 with value "East" appends "East" to filter 4's
                    // values unless that text is already there. When field 4 has no filter, a new
                    // filter holding only "East" is added.
                    if (filter == null)
                        ret.Add(new SrvModelMultiValues(item.Field, val, item.Name));
                    else if (filter.HasValue(val) == false)
                        filter.AddValue(val);
                }
            }

            return ret;
        }

        /// <summary>
        /// Shape of the single merged global filter: every involved field, one shared list of
        /// values and one shared exclusion flag.
        /// </summary>
        public class FilterObject2
        {
            public List<ServerField> fields { get; set; }
            public List<object> values { get; set; }
            public bool is_excluded { get; set; }
        }
        public static object ToServerGlobalFilterObject2(this Filters.FilterValuesList filtersList)
        {
            // Item1 supplies the values and Item2 the exclusion flag, taken for all the filters
            // together.
            var valuesWithSchemaTypes = filtersList.ValuesWithSchemaTypes;
            var f = new FilterObject2
            {
                fields = new List<ServerField>(),
                values = valuesWithSchemaTypes.Item1,
                is_excluded = valuesWithSchemaTypes.Item2
            };

            foreach (var item in filtersList)
            {
                if (item.Filter != null && !item.ListOnly && !item.IsAllSelected)
                {
                    // A filter without its own field list contributes its table id and id; a
                    // filter with a list contributes each listed field. Afterwards, duplicate
                    // template ids are cut down to the first field seen for each.
                    if (item.Filter.Fields == null)
                        f.fields.Add(new ServerField { template_id = item.Filter.TableId, id = item.Filter.Id });
                    else if (item.Filter.Fields != null)
                    {
                        foreach(var f1 in item.Filter.Fields)
                        {
                            f.fields.Add(new ServerField { template_id = f1.TemplateId, id = f1.Id });
                        }
                    }
                }
            }

            // Like this, there might be a mess with duplicated template_ids, e.g. circular dependency like Region_1 -> Region_2, Region_2 -> Region_1, but this way we can catch both
            f.fields = f.fields.DistinctBy(a => a.template_id).ToList();

            // With no values, the result is an empty list rather than an object with empty values.
            if (f.values.IsNullOrEmpty())
                return new List<object>();

            return new List<object> { f };

        }

        /// <summary>
        /// One field reference in the server JSON: the template it belongs to, which may be null,
        /// and the field id.
        /// </summary>
        public class ServerField
        {
            public int? template_id { get; set; }
            public int id { get; set; }
        }

        /// <summary>
        /// One server object per global filter of the workbook, the list-only and all-selected ones
        /// too (a report is told every global filter there is), each with its own exclusion flag.
        /// </summary>
        public static object ToServerGlobalFilterObjectIncludeAllFilters(this Filters.FilterValuesList filtersList)
        {
            // Null entries and entries without a filter are skipped; a filter without its own
            // field list falls back to its table id and id.
            return filtersList.Where(a => a?.Filter != null).Select(g => new
            {
                fields = g.Filter.Fields != null
                    ? g.Filter.Fields.Select(f => new ServerField { template_id = f.TemplateId, id = f.Id }).ToList()
                    : new List<ServerField> { new ServerField { template_id = g.Filter.TableId, id = g.Filter.Id } },
                values = g.ValuesForQuery,
                is_excluded = g.IsExcluded,
                name = g.Filter.Name,
                type = g.Filter.Type
            }).ToList();
        }

        /// <summary>
        /// Returns one object per active global filter, all sharing the exclusion flag passed in.
        /// The result is an unevaluated query, so the filters are read when it is enumerated, not
        /// when the method is called.
        /// </summary>
        public static object ToServerGlobalFilterObject(this Filters.FilterValuesList filtersList, bool isExcluded = false)
        {
            
            return filtersList.Where(a => a?.Filter != null && !a.ListOnly && a.ValuesForQuery.Any() && !a.IsAllSelected).Select(g => {
                List<ServerField> fields;
                if (g.Filter.Fields != null)
                {
                    fields = g.Filter.Fields.Select(f => new ServerField { template_id = f.TemplateId, id = f.Id }).ToList();
                } 
                else
                {
                    fields = new List<ServerField>();
                    fields.Add(new ServerField { template_id = g.Filter.TableId, id = g.Filter.Id });
                }

                return new {
                    fields = fields,
                    values = g.ValuesForQuery,
                    is_excluded = isExcluded,
                    name = g.Filter.Name,
                    type = g.Filter.Type
                };
            });
        }
        
        public class SrvModelMultiValues : SrvModel
        {
            /// <summary>
            /// Holds a single drill-down value; is_excluded, type and function_id keep their
            /// defaults of false, null and 0.
            /// </summary>
            public SrvModelMultiValues(int field1, object value1, string name1) : base(field1, name1)
            {
                values = new List<object> { value1 };
                show_in_graph = false;
            }

            public List<object> values { get; set; }

            public SrvModelMultiValues(Filters.FilterValues filterValues) : base(filterValues)
            {
                values = filterValues.ValuesForQuery;
            }

            public override bool HasValue(object val)
            {
                // Compares by text, so the number 5 and the string "5" count as the same value.
                return values.Any(a => a.ToString() == val.ToString());
            }

            public override void AddValue(object val)
            {
                values.Add(val);
            }
        }

        /// <summary>
        /// Base of a server filter: field id, name, type, function id and exclusion flag.
        /// Subclasses decide how values are held and matched.
        /// </summary>
        public abstract class SrvModel
        {
            public abstract bool HasValue(object val);
            public abstract void AddValue(object val);

            protected SrvModel(Filters.FilterValues filterValues)
            {
                field = filterValues.Filter.Id;
                name = filterValues.Filter.Name;
                show_in_graph = false;
                is_excluded = false;
                type = filterValues.Filter.Type;
                // function_id comes from the widget's schema id, so the filter values must carry
                // both a Filter and a Widget.
                function_id = filterValues.Widget.SchemaId;
            }

            protected SrvModel(int field1, string name1)
            {
                field = field1;
                name = name1;
                show_in_graph = false;
            }

            public int field { get; set; }
            public bool is_excluded { get; set; }

            public string name { get; set; }
            public string type { get; set; }
            public bool show_in_graph { get; set; }
            public int function_id { get; set; }
        }
    }
}
