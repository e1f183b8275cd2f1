/*
 * Holds a widget definition from the server: its rows, columns, values, filters and function
 * fields, plus formula data for metrics. FromArrayJSON deserializes a list and HTML-decodes the
 * names. It hands each schema the template resolver, then calls InitSchema with the widget key
 * from the local configs. InitSchema runs BuildAxises, which decodes and numbers the axes,
 * rebuilds AllAxises, prunes and sorts the filters and indexes function fields by name. InitSchema
 * then attaches each field's template field from the cached template. BuildColumnIndexes later
 * maps axes and values to DataTable column ordinals. GetAxisByIndex needs BuildAxises first, since
 * AllAxises is only set there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Filters;
using DotNetUtils;
using Newtonsoft.Json;
using SyncInterfaces.Interfaces;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class WidgetSchema : ISafeJsonValues
    {
        public static int DR_VALUES_ID = -1;

        /// <summary>
        /// Id reserved for a text field named DR_Values, which GetFunctionFieldById creates on
        /// first request.
        /// </summary>
        public static int DR_ADDIN_FIELD_ID = int.MaxValue - 1;

        /// <summary>A metric's value field: the column its drill-down values are read from.</summary>
        [DataMember(Name = "value_field_id")]
        public int? MetricValueFieldId { get; set; }

        /// <summary>
        /// Fields starts empty, so name lookups on a newly constructed schema find nothing rather
        /// than fail.
        /// </summary>
        public WidgetSchema()
        {
            Fields = new AxisDictionary();
        }

        /// <summary>
        /// Set by WidgetSchemas.BindTemplates. InitSchema reads templates through it, so it must be
        /// set before InitSchema runs.
        /// </summary>
        public ITemplatesAPI TemplatesResolver { get; set; }

        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name;

        [DataMember(Name = "template_id")]
        public int? TemplateId { get; set; }

        /// <summary>The dashboard a published widget stands on (the dashboards' widgets list).</summary>
        [DataMember(Name = "dashboard_id")]
        public int? DashboardId { get; set; }

        [DataMember(Name = "dashboard_name")]
        public string DashboardName { get; set; }

        [DataMember(Name = "filters")]
        public FilterList Filters;

        [DataMember(Name = "vals")]
        public ValuesAxis Values;

        [DataMember(Name = "cols")]
        public ColsAxis Cols;

        [DataMember(Name = "rows")]
        public RowsAxis Rows;

        /// <summary>
        /// Unlike TemplateId, a plain long, so it is never null.
        /// </summary>
        [DataMember(Name = "update_time")]
        public long UpdateTime;

        [DataMember(Name = "fields")]
        public AxisList __FunctionFields { get; set; }

        [DataMember(Name = "aggfun")]
        public string Aggfun;

        private FunctionAggType? _functionAggType = null;

        /// <summary>
        /// Parsed once from Aggfun, ignoring case, and cached, so later changes to Aggfun are not
        /// seen. Blank or unknown text gives Sum: "AVG" gives Average, while "median" gives Sum.
        /// </summary>
        public FunctionAggType FunctionAggType
        {
            get
            {
                if (_functionAggType == null && StringUtils.IsNullOrWhiteSpace(Aggfun))
                {
                    _functionAggType = FunctionAggType.Sum;
                }

                if (_functionAggType == null)
                {
                    switch (Aggfun.ToLower())
                    {
                        case "sum":
                            _functionAggType = FunctionAggType.Sum;
                            break;
                        case "avg":
                            _functionAggType = FunctionAggType.Average;
                            break;
                        case "min":
                            _functionAggType = FunctionAggType.Min;
                            break;
                        case "max":
                            _functionAggType = FunctionAggType.Max;
                            break;
                        case "count":
                            _functionAggType = FunctionAggType.Count;
                            break;
                        case "unique_count":
                            _functionAggType = FunctionAggType.UniqueCount;
                            break;
                        case "unique_values":
                            _functionAggType = FunctionAggType.UniqueValues;
                            break;
                        default:
                            _functionAggType = FunctionAggType.Sum;
                            break;
                    }
                }
                return _functionAggType.Value;
            }
        }

        [DataMember(Name = "calculated_value_names")]
        public HashSet<string> CalculatedValuesNames;

        /// <summary>A calculated metric: its formula over the operand metrics.</summary>
        [DataMember(Name = "is_calculated")]
        public bool IsCalculatedMetric { get; set; }

        [DataMember(Name = "formula")]
        public string MetricFormula { get; set; }

        [DataMember(Name = "operand_ids")]
        public List<int> MetricOperandIds { get; set; }

        [DataMember(Name = "dimensions")]
        public List<string> MetricDimensions { get; set; }

        /// <summary>The template a metric reads its data from.</summary>
        public int? MetricSourceTemplateId { get => TemplateId; set => TemplateId = value; }

        [DataMember(Name = "metric_kind")]
        public string MetricKind { get; set; }

        /// <summary>The version of the metric's data the server last delivered; it only moves forward.</summary>
        [DataMember(Name = "data_version")]
        public long? MetricDataVersion { get; set; }

        [DataMember(Name = "updated_at")]
        public string MetricUpdatedAt { get; set; }

        /// <summary>The number format a metric was created with ("number", "integer", "percent" ...).</summary>
        [DataMember(Name = "number_format")]
        public string MetricNumberFormat { get; set; }

        /// <summary>
        /// Counts row and column axes, with a null list counting as zero; two rows and one column
        /// give 3.
        /// </summary>
        public int ColsAndRows
        {
            get
            {
                var result = 0;
                if (!Cols.IsNullOrEmpty()) result += Cols.Count;
                if (!Rows.IsNullOrEmpty()) result += Rows.Count;
                return result;
            }
        }

        /// <summary>
        /// Rows then columns, so each entry sits at the position equal to its
        /// FunctionParameterIndex. Only BuildAxises sets it.
        /// </summary>
        public AxisList AllAxises { get; private set; }

        /// <summary>
        /// Function fields keyed by name. BuildAxises replaces it when fields arrive, and
        /// GetFunctionFieldByName reads it.
        /// </summary>
        public AxisDictionary Fields { get; set; }

        [DataMember(Name = "values_format")]
        public string ValuesFormat;

        [DataMember(Name = "label_format")]
        public string LabelFormat;

        [DataMember(Name = "dimension_field")]
        public Axis DimensionField;

        [DataMember(Name = "published_item")]
        public PublishItemWidget PublishItem;

        [DataMember(Name = "chart_type")]
        public string ChartType;
        
        /// <summary>
        /// Replaces every value with the one given. Values must not be null.
        /// </summary>
        public void SetValuesObject(Val val)
        {
            Values.Clear();
            Values.Add(val);
        }

        /// <summary>
        /// Columns are looked up by axis or value name, and a name with no column keeps its
        /// previous index. Rows, Cols and Values must all be non-null here, unlike in BuildAxises.
        /// </summary>
        public void BuildColumnIndexes(DataColumnCollection columns)
        {
            foreach (var axis in Rows)
            {
                CalcAxisIndex(columns, axis);
            }

            foreach (var axis in Cols)
            {
                CalcAxisIndex(columns, axis);
            }

            foreach (var val in Values)
            {
                var column = columns[val.Name];
                if (column == null) continue;
                val.DataTableColumnIndex = column.Ordinal;
            }
        }

        /// <summary>
        /// Without addFilters the filter list is emptied. With it, each filter is tied to this
        /// widget's template id.
        /// </summary>
        public void InitSchema(string widgetKey, bool addFilters)
        {
            BuildAxises(widgetKey);

            if (!addFilters)
            {
                Filters?.Clear();
            }
            else
            {
                Filters?.ForEach(f => f.TableId = TemplateId.ToIntOrZero());
            }

            // A missing template is logged and leaves every field's TemplateField unset. The axes
            // and filters built above stay in place.
            var tSchema = TemplatesResolver.GetSchemaFromCache(TemplateId.ToIntOrZero());
            if (tSchema == null)
            {
                LogHelper.Error($"Can't find template {TemplateId.ToIntOrZero()} for widget {widgetKey}");
                return;
            }

            var tFields = tSchema.Fields;
            foreach (var a in Fields.Values)
            {
                a.TemplateField = tFields.GetById(a.Id);
            }
        }

        private void CalcAxisIndex(DataColumnCollection columns, Axis a)
        {
            var column = columns[a.Name];
            if (column == null) return;
            a.DataTableColumnIndex = column.Ordinal;
        }

        /// <summary>
        /// Rows are numbered first and columns continue the count. With two rows and one column,
        /// the rows get 0 and 1 and the column gets 2. These are the function parameter positions.
        /// </summary>
        public void BuildAxises(string widgetKey)
        {
            var idx = 0;
            Rows?.ForEach(b =>
            {
                b.DoDecode();
                b.AxisType = AxisType.row;
                b.FunctionParameterIndex = idx++;
                b.VerifyType();
            });

            Cols?.ForEach(b =>
            {
                b.DoDecode();
                b.AxisType = AxisType.col;
                b.FunctionParameterIndex = idx++;
                b.VerifyType();
            });

            // AllAxises is replaced in both branches rather than appended to, so calling
            // BuildAxises again does not duplicate entries.
            if (ColsAndRows > 0)
            {
                AllAxises = new AxisList(ColsAndRows);
                if (Rows != null) AllAxises.AddRange(Rows);
                if (Cols != null) AllAxises.AddRange(Cols);
            }
            else
            {
                AllAxises = new AxisList();
            }

            Values?.ForEach(b =>
            {
                b.DoDecode();
            });

            // A filter on a row or column axis is dropped when it has no values and is not shown
            // in the graph. Kept filters take that axis's sorting, the row's when both match. The
            // list is rebuilt ordered by field id.
            if (Filters != null)
            {
                var realFilters = new List<Filter>();
                foreach (var f in Filters)
                {
                    f.DoDecode();
                    var axis = GetRowById(f.Id);
                    var axis1 = GetColById(f.Id);
                    if ((axis != null || axis1 != null) &&
                        (f.Values.IsNullOrEmpty() && (f.ShowInGraph == false))) continue;
                    f.WidgetKey = widgetKey;

                    if (axis != null)
                    {
                        f.Sorting = axis.Sorting;
                    }
                    else if (axis1 != null)
                    {
                        f.Sorting = axis1.Sorting;
                    }

                    realFilters.Add(f);
                }

                Filters = new FilterList(realFilters.OrderBy(a => a.Id));
            }

            // ToDictionary throws on two fields with the same name, so field names must be unique
            // within a widget.
            if (!__FunctionFields.IsNullOrEmpty())
            {
                __FunctionFields.DoDecode();
                Fields =
                    new AxisDictionary(
                        __FunctionFields.Select(s => new {s.Name, s})
                            .ToDictionary(x => x.Name, x => x.s));
            }
        }

        /// <summary>
        /// Schemas whose id has no local config are logged and skipped, but still returned. They
        /// never get InitSchema, so their AllAxises stays unset. BindTemplates runs first because
        /// InitSchema reads the resolver.
        /// </summary>
        public static WidgetSchemas FromArrayJSON(string json, bool addFilters, WidgetConfigs configs,
            ITemplatesAPI templatesResolver)
        {
            var s = Utils.DeserializeJSON<WidgetSchemas>(json);
            s.DoDecode();
            s.BindTemplates(templatesResolver);
            var schemas = s;
            foreach (var schema in schemas)
            {
                var widgetConfig = configs.GetById(schema.Id);
                if (widgetConfig == null)
                {
                    LogHelper.Error($"Could not found old widget {schema.Id}");
                    continue;
                }

                schema.InitSchema(widgetConfig.Key, addFilters);
            }

            return schemas;
        }

        /// <summary>
        /// An index past the end gives null, while a negative index throws.
        /// </summary>
        public Axis GetAxisByIndex(int index)
        {
            return AllAxises.Count <= index ? null : AllAxises[index];
        }

        /// <summary>
        /// Searches rows before columns, so a field on both returns the row axis. Rows must be
        /// non-null, and Cols too when the row search finds nothing.
        /// </summary>
        public Axis GetAxisById(int fieldId)
        {
            Axis row = Rows.FirstOrDefault(f => f.Id == fieldId);
            if (row == null)
            {
                row = Cols.FirstOrDefault(f => f.Id == fieldId);
            }

            return row;
        }

        /// <summary>
        /// Exact key lookup in Fields; a null name or an unknown key gives null.
        /// </summary>
        public Axis GetFunctionFieldByName(string name)
        {
            if (name == null) return null;
            if (Fields.ContainsKey(name))
            {
                return Fields[name];
            }
            return null;
        }

        /// <summary>
        /// Matches the name itself or the name with a "VT_" or "System_" prefix via CmpNoCase, e.g.
        /// "Date" finds "System_Date". The first match in list order wins.
        /// </summary>
        public Axis GetFunctionFieldByDateName(string name)
        {
            if (name == null) return null;
            return __FunctionFields.FirstOrDefault(f => StringUtils.CmpNoCase(f.Name, name) ||
                                                        StringUtils.CmpNoCase(f.Name, "VT_" + name) ||
                                                        StringUtils.CmpNoCase(f.Name, "System_" + name));
        }

        /// <summary>
        /// The DR_Values field is created on the first request for DR_ADDIN_FIELD_ID and appended
        /// to __FunctionFields, not to Fields, so name lookups never see it. Later requests reuse
        /// it.
        /// </summary>
        public Axis GetFunctionFieldById(int fieldId)
        {
            if (fieldId == DR_ADDIN_FIELD_ID && _drValuesField == null)
            {
                _drValuesField = new Axis(new Val(DR_ADDIN_FIELD_ID, "DR_Values", Types.TEXT_TYPE));
                __FunctionFields.Add(_drValuesField);
            }

            return __FunctionFields.FirstOrDefault(f => f.Id == fieldId);
        }

        public Axis GetRowById(int fieldId)
        {
            return Rows?.FirstOrDefault(f => f.Id == fieldId);
        }

        public Axis GetColById(int fieldId)
        {
            return Cols?.FirstOrDefault(f => f.Id == fieldId);
        }

        public Filter GetFilterById(int fieldId)
        {
            return Filters?.FirstOrDefault(f => f.Id == fieldId);
        }

        /// <summary>
        /// Cached so repeated requests for DR_ADDIN_FIELD_ID do not add the field twice.
        /// </summary>
        private Axis _drValuesField;

        /// <summary>
        /// Only the name is HTML-decoded here; axes, values and filters are decoded in BuildAxises.
        /// </summary>
        public void DoDecode()
        {
            Name = StringUtils.HtmlDecode(Name);
        }
    }

    [DataContract]
    public class WidgetSchemas : List<WidgetSchema>, ISafeJsonValues
    {
        public WidgetSchemas()
        {
        }

        public WidgetSchemas(IEnumerable<WidgetSchema> schemas) : base(schemas)
        {
        }

        /// <summary>
        /// Gives every schema the same resolver. FromArrayJSON calls this before InitSchema.
        /// </summary>
        public void BindTemplates(ITemplatesAPI templatesResolver)
        {
            this.ForEach(t => { t.TemplatesResolver = templatesResolver; });
        }

        public void DoDecode()
        {
            this.ForEach(t => { t.DoDecode(); });
        }

        /// <summary>
        /// Schemas without a template id are left out and duplicates are kept, so two widgets on
        /// template 5 give [5, 5].
        /// </summary>
        public List<int> AllTemplateIds => 
            this.Where(k => k.TemplateId.HasValue).Select(a => a.TemplateId.ToIntOrZero()).ToList();

        /// <summary>
        /// Exact, case-sensitive match; the first schema in list order wins.
        /// </summary>
        public WidgetSchema GetByName(string name)
        {
            return this.FirstOrDefault(a => a.Name == name);
        }

        public WidgetSchema GetById(int id)
        {
            return this.FirstOrDefault(a => a.Id == id);
        }

        /// <summary>
        /// Searches schemas in list order and returns the first match. A request for
        /// DR_ADDIN_FIELD_ID is answered by the first schema, which creates its DR_Values field if
        /// needed.
        /// </summary>
        public Axis GetFunctionFieldById(int id)
        {
            foreach (var wsc in this)
            {
                var field = wsc.GetFunctionFieldById(id);
                if (field != null)
                {
                    return field;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Decoding passes down to each record and from there to its extracted tables.
    /// </summary>
    [DataContract]
    public class HighlightDatas : List<HighlightData>, ISafeJsonValues
    {
        public void DoDecode()
        {
            this.ForEach(t => { t.DoDecode(); });
        }
    }

    [DataContract]
    public class HighlightData : ISafeJsonValues
    {
        [DataMember(Name = "extracted_tables")]
        public List<ExtractedTable> ExtractedTables { get; set; }

        public void DoDecode()
        {
            ExtractedTables?.ForEach(t => { t.DoDecode(); });
        }
    }

    [DataContract]
    public class ExtractedTable : ISafeJsonValues
    {
        [DataMember(Name = "table_name")]
        public string TableName { get; set; }

        [DataMember(Name = "sheet_name")]
        public string SheetName { get; set; }

        [DataMember(Name = "data")]
        public List<string> DataCells { get; set; }

        [DataMember(Name = "headers")]
        public List<string> HeaderCells { get; set; }

        /// <summary>
        /// Only the table and sheet names are HTML-decoded; header and data cell text stays as
        /// received.
        /// </summary>
        public void DoDecode()
        {
            TableName = StringUtils.HtmlDecode(TableName);
            SheetName = StringUtils.HtmlDecode(SheetName);
        }
    }

}
