/*
 * Holds one widget's schema, config, filters and the data last fetched for it, along with
 * per-query error, failure and missing-value bookkeeping. The config decides which data store
 * matters: tables use WidgetDataForTable, new-formula functions use FlatDataNew keyed by client
 * key, and the others use FlatData with the row and column value trees. BuildFlatData copies a
 * processed server answer in, optionally merging new-formula values into those already held, while
 * CleanData resets the stores. ForceFunctionRecals and SetWidgetControl write a fresh time-based
 * tick into the widget's control named range in the workbook. Filters are loaded from storage or
 * edited one by one, and are then reconciled with the schema's filter list.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using DotNetUtils;
using ExcelExtensions;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Performance;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using AddinInterfaces.Interfaces;
using Talvezo.DotNet.ServerModels;

namespace AddinInterfaces.Models.Widgets
{
    public class Widget : WidgetBaseInfo
    {
        public Dictionary<string, HashSet<string>> ClientKeyToMissingValues = new Dictionary<string, HashSet<string>>();

        public Dictionary<string, HashSet<string>> AccumulatedMissingKeys = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Flat row and column nodes, replaced wholesale by BuildFlatData and emptied by CleanData.
        /// </summary>
        public ValueNodes FlatRows = new ValueNodes();
        public ValueNodes FlatCols = new ValueNodes();
        /// <summary>
        /// The capacity of 128 only preallocates space; CleanData recreates these lookups with the
        /// same capacity instead of clearing them.
        /// </summary>
        public Dictionary<int, ValueNode> IndexedRowsValues = new Dictionary<int, ValueNode>(128);
        public Dictionary<int, ValueNode> IndexedColsValues  = new Dictionary<int, ValueNode>(128);

        /// <summary>
        /// BuildFlatData replaces this with the processed data's server errors;
        /// NewFunctionServerErrors exposes this same dictionary.
        /// </summary>
        public Dictionary<string, FunctionErrorDataList> NewFunctionErrors = new Dictionary<string, FunctionErrorDataList>();

        /// <summary>
        /// Replaced only by CleanData and BuildFlatData.
        /// </summary>
        public WidgetDataForTable WidgetDataForTable { get; private set; } = new WidgetDataForTable();

        public FunctionDataQueries RequestDataQueries { get; set; } = new FunctionDataQueries();

        public FunctionDataQueries TestDataQueries { get; set; } = new FunctionDataQueries();

        public AxisFlatStringValues AxisFlatStringValues { get; } = new AxisFlatStringValues();

        /// <summary>
        /// Values for widgets that are not new formulas; BuildFlatData replaces this map rather
        /// than merging into it.
        /// </summary>
        public Dictionary<string, object> FlatData = new Dictionary<string, object>();

        /// <summary>
        /// New-formula values per client key; BuildFlatData merges into these per row key when
        /// asked to append.
        /// </summary>
        public Dictionary<string, FlatDataCaseSensitive> FlatDataNew = new Dictionary<string, FlatDataCaseSensitive>();

        /// <summary>
        /// Starts as a new list, but MergeFilters may swap in the caller's list instance.
        /// </summary>
        public FilterValuesList CustomWidgetFilters { get; set; } = new FilterValuesList();
        /// <summary>The widget's own filters, as a function-data request sends them.</summary>
        public FilterValuesList FunctionFiltersForRequest => CustomWidgetFilters;

        /// <summary>
        /// Prefixes the key with DR_LIST_PREFIX.
        /// </summary>
        public static string ListNameFromKey(string key)
        {
            return DR_LIST_PREFIX + key;
        }

        /// <summary>
        /// Passes false as the base's function flag and leaves the kind unset, so Kind derives it
        /// from the config or info.
        /// </summary>
        public Widget(string fileName, string key, bool isNewTable) : base(fileName, key, false, isNewTable)
        {
        }

        /// <summary>
        /// Same as the next overload with isNewTable false.
        /// </summary>
        public Widget(string fileName, int schemaId, int index) : base(fileName, schemaId, index, false, false)
        {
        }

        public Widget(string fileName, int schemaId, int index, bool isNewTable) : base(fileName, schemaId, index, false, isNewTable)
        {
        }

        /// <summary>
        /// Function and Metric kinds set the base's function flag and Table sets its new-table
        /// flag; the kind is also pinned, so Kind ignores the config.
        /// </summary>
        public Widget(string fileName, int schemaId, int index, WidgetKind kind) : base(fileName, schemaId, index, kind == WidgetKind.Function || kind == WidgetKind.Metric, kind == WidgetKind.Table) { _kind = kind; }

        public Widget(string fileName, string key, WidgetKind kind) : base(fileName, key, kind == WidgetKind.Function || kind == WidgetKind.Metric, kind == WidgetKind.Table) { _kind = kind; }

        /// <summary>
        /// Null means Kind is worked out afresh from the config or info on every read.
        /// </summary>
        private WidgetKind? _kind;

        /// <summary>The widget's kind: the one it was made with, else the one its config stores, else what its config or info says (function, table, template table).</summary>
        public override WidgetKind Kind
        {
            get => _kind ?? (Config != null && Config.Kind != WidgetKind.Unset ? Config.Kind
                : Config.IsNewFormula() || IsFunctionInfo ? WidgetKind.Function
                : Config.IsNewTable() || IsNewTableInfo ? WidgetKind.Table : WidgetKind.TemplateTable);
            set => _kind = value;
        }

        // The fetch state of the last data request (FunctionFetchFailures records it) and a metric's error code.
        public bool HasFetchError { get; set; }
        public string FetchErrorReason { get; set; }
        public bool FetchErrorRetryable { get; set; }
        public bool LastFetchFailed { get; set; }
        public bool HasCurrencyMissingError { get; set; }
        public string MetricErrorCode { get; set; }
        /// <summary>A fetch for a caller that shows no error pane (a test call) adds and clears no cards.</summary>
        public bool LeavesPaneUntouched { get; set; }
        /// <summary>How many times a fetch waits for data still being prepared, when not the default.</summary>
        public int? ReadinessAttemptsOverride { get; set; }

        public WidgetConfig Config { get; set; }

        public WidgetSchema Schema { get; set; }

        /// <summary>
        /// Root value trees; CleanData sets them to empty nodes rather than null.
        /// </summary>
        public ValueNode Rows { get; set; }

        public ValueNode Cols { get; set; }

        public string ListName => ListNameFromKey(Key);

        /// <summary>
        /// Zero instead of calling Min or Max on an empty list, which would throw.
        /// </summary>
        public int MinFlatRowIndexOrZero => FlatRows.Count <= 0 ? 0 : FlatRows.Min(g => g.RowIndex);

        public int MinFlatColIndexOrZero => FlatCols.Count <= 0 ? 0 : FlatCols.Min(g => g.ColIndex);

        public int MaxFlatRowIndexOrZero => FlatRows.Count <= 0 ? 0 : FlatRows.Max(g => g.RowIndex);

        public int MaxFlatColIndexOrZero => FlatCols.Count <= 0 ? 0 : FlatCols.Max(g => g.ColIndex);

        /// <summary>
        /// Zero when no schema is loaded.
        /// </summary>
        public int TemplateIdOrZero => Schema == null ? 0 : Schema.TemplateId.ToIntOrZero();

        public bool HasLastError { get; set; }

        /// <summary>A function widget made by a formula in this session and not yet stored in the workbook.</summary>
        public bool OnlyInMemory { get; set; }

        /// <summary>A formula called the widget since the last save.</summary>
        public bool CalledByFormula { get; set; }

        /// <summary>The widget's data is being fetched.</summary>
        public bool IsRefreshing { get; set; }

        /// <summary>The server has a newer version of the widget than the one loaded.</summary>
        public bool IsNewVersion { get; set; }

        /// <summary>
        /// Without a schema this is a fresh empty case-insensitive set, so anything added to it is
        /// not kept.
        /// </summary>
        public HashSet<string> SchemaCalculatedValues => Schema == null ? new HashSet<string>(StringComparer.InvariantCultureIgnoreCase) : Schema.CalculatedValuesNames;
        
        /// <summary>
        /// A metric fills the control template with "metric_"+Key and the current Unix
        /// milliseconds, a new formula fills it with the bare Key, and any other widget gets the
        /// milliseconds as text. Each read gives a new value because the clock moves.
        /// </summary>
        public string WidgetControlTick => Kind == WidgetKind.Metric ? string.Format(NEW_CONTROL_NAMED_RANGE_TEMPLATE, "metric_" + Key, DateUtils.UnixTimestampMilliseconds(DateTime.UtcNow))
            : WidgetHelpers.IsNewFormula(Config) ? NewFormulaTick(Key) : DateUtils.UnixTimestampMilliseconds(DateTime.UtcNow).ToString();

        /// <summary>
        /// Fills the control template with the key and the current Unix time in milliseconds.
        /// </summary>
        public static string NewFormulaTick(string key) => string.Format(NEW_CONTROL_NAMED_RANGE_TEMPLATE, key, DateUtils.UnixTimestampMilliseconds(DateTime.UtcNow));

        /// <summary>
        /// Order matters: a new-table config wins over the new-formula and metric checks, which
        /// return the config's widget name; every other widget gets the name generated from schema
        /// id and index.
        /// </summary>
        public override string WidgetControlNamedRange
        {
            get
            {
                if (WidgetHelpers.IsNewTable(Config))
                {
                    return GenerateWidgetTableControlNameRange(SchemaId, Index);
                }

                // A metric's control name is the name its formulas call it by (its token).
                if (WidgetHelpers.IsNewFormula(Config) || WidgetHelpers.IsMetric(Config))
                {
                    return Config.WidgetName;
                }

                return GenerateWidgetControlNameRange(SchemaId, Index);
            }
        }

        public override string SchemaName => Schema.Name;

        /// <summary>
        /// Builds the older formula text: the key for index 0, its control range, and then each row
        /// name followed by each column name as a quoted "[Name]" literal joined by the multi-value
        /// separator. E.g. with row A, column B and a comma separator it gives =F("&lt;key&gt;",
        /// &lt;range&gt;, "[A]","[B]").
        /// </summary>
        public static string FormulaTemplate(WidgetSchema schema, string formulaName)
        {
            var key = BuildWidgetKey(schema.Id, 0);
            var ctrlNRange = GenerateWidgetControlNameRange(key);
            var values = schema.Rows.Select(a => "\"[" + a.Name + "]\"").ToList();
            values.AddRange(schema.Cols.Select(a => "\"[" + a.Name + "]\""));
            var rest = string.Join(DataProcessingExtensions.MultiValueSeparator, values);
            return "=" + formulaName + "(\"" + key + "\", " + ctrlNRange + ", " + rest + ")";
        }

        /// <summary>
        /// Emits =formulaName(widgetName) with the name inserted unquoted; FormulaTemplateEmpty
        /// below builds the same text.
        /// </summary>
        public string FormulaTemplateNew(string formulaName, string widgetName)
        {
            return "=" + formulaName + "(" + widgetName + ")";
        }

        public string FormulaTemplateEmpty(string formulaName, string widgetName)
        {
            return "=" + formulaName + "(" + widgetName + ")";
        }

        /// <summary>
        /// Appends the control named range, then each parameter's quoted name and value, each
        /// followed by sep. Text values go through EscapeDoubleQuote and AddQuotes, and other
        /// values use ToString. E.g. sep "," and one number parameter Qty=5 give =F(ctrl,"Qty",5).
        /// </summary>
        public string FormulaNew(string formulaName, DrillDownDimensions formulaParams, string sep)
        {
            var rez = new StringBuilder(50);
            rez.AppendThree("=", formulaName, "(");
            rez.AppendTwo(WidgetControlNamedRange, sep);
            foreach (var param in formulaParams)
            {
                if (param.Type == Types.TEXT_TYPE)
                {
                    rez.AppendTwo("\"" + param.Name + "\"" + sep, (param.Value.ToString().EscapeDoubleQuote().AddQuotes()));
                }
                else
                {
                    rez.AppendTwo("\"" + param.Name + "\"" + sep, param.Value.ToString());
                }

                rez.Append(sep);
            }

            // TrimEnd removes only trailing copies of the separator's first character; with no
            // parameters it removes the sep after the range, giving =F(ctrl).
            var text = rez.ToString().TrimEnd(sep[0]);
            text += ")";
            LogHelper.Info("BuildFormulaNew=" + text);
            return text;
        }

        /// <summary>
        /// Ignores the name manager and forwards to the two-argument overload.
        /// </summary>
        public void ForceFunctionRecals(IRunningAppContextArgs args, INameRangesManager nameRangesManager, bool retry = false) => ForceFunctionRecals(args, retry);

        /// <summary>
        /// Reads the tick once so the logged and the written values match; on retry the count
        /// argument passed is 5.
        /// </summary>
        public void ForceFunctionRecals(IRunningAppContextArgs args, bool retry)
        {
            var tick = WidgetControlTick;
            LogHelper.Info("Recalc " + WidgetControlNamedRange + " tick " + tick);
            if (retry)
            {
                (args.Document as Workbook).SetNamedValueWithRetry(WidgetControlNamedRange, tick, 5);
            }
            else
            {
                (args.Document as Workbook).SetNamedValue(WidgetControlNamedRange, tick);
            }
        }

        /// <summary>
        /// Swaps in both flat stores without touching rows, columns or table data, then refreshes
        /// ServerRecordCount.
        /// </summary>
        public void ReplaceFlatData(WidgetProcessedData data)
        {
            FlatData = data.FlatData;
            FlatDataNew = data.FlatDataNew;
            DumpFlatDataSize();
        }

        /// <summary>How many records the server's last data for the widget held; null until data is set.</summary>
        public int? ServerRecordCount { get; private set; }

        /// <summary>
        /// Counts the store that matches the config: table rows, new-formula client keys, or flat
        /// entries. A null store counts as zero, and a zero count is logged as an error.
        /// </summary>
        public void DumpFlatDataSize()
        {
            var cnt = WidgetHelpers.IsAnyTableVersion(Config) ? WidgetDataForTable.Data.Count : WidgetHelpers.IsNewFormula(Config) ? FlatDataNew?.Count : FlatData?.Count;
            if (cnt == null)
            {
                cnt = 0;
            }
            ServerRecordCount = cnt;
            if (cnt == 0)
            {
                LogHelper.Error("Widget " + Key + " record count is ZERO. Please check the filters or server cache.");
            }
            else
            {
                LogHelper.Info($"Widget {Key} data record count {cnt}");
            }
        }

        /// <summary>
        /// FlatData and FlatDataNew are emptied in place, while the other stores get new instances.
        /// Because BuildFlatData assigns data.FlatData by reference, clearing FlatData also empties
        /// that processed data's dictionary. Errors, filters, failures and ServerRecordCount are
        /// left as they are.
        /// </summary>
        public void CleanData()
        {
            FlatData.Clear();
            Cols = new ValueNode();
            Rows = new ValueNode();
            FlatCols.Clear();
            FlatRows.Clear();
            WidgetDataForTable = new WidgetDataForTable();
            IndexedRowsValues = new Dictionary<int, ValueNode>(128);
            IndexedColsValues = new Dictionary<int, ValueNode>(128);
            FlatDataNew.Clear();
        }

        /// <summary>A fetch's data joins what the widget holds: each fetch asks only for the values still missing.</summary>
        public bool BuildFlatData(ICallContext context, WidgetProcessedData data) => BuildFlatData(data, true);

        /// <summary>
        /// Always returns true. Rows, columns, flat lists, table data and server errors are all
        /// replaced from data; only FlatDataNew can be merged. With append, each incoming row key's
        /// values are merged over the held ones, so held {x:1,y:2} plus incoming {y:5} gives
        /// {x:1,y:5}, and held row keys absent from the answer stay. Without append the held map is
        /// replaced.
        /// </summary>
        public bool BuildFlatData(WidgetProcessedData data, bool append = false)
        {
            if (WidgetHelpers.IsAnyTableVersion(Config))
            {
                LogHelper.Info($"Setting table widget {Key} rows={data.WidgetDataForTable.Data.Count}");
            }
            else
            {
                LogHelper.Info($"Setting widget {Key} flat data={data.FlatData.Count}");
            }

            FlatData = data.FlatData;
            if (append)
            {
                foreach (var rowKey in data.FlatDataNew.Keys)
                {
                    // Seeds an empty map so a new row key still has a left side for the merge.
                    if (!FlatDataNew.ContainsKey(rowKey))
                    {
                        FlatDataNew[rowKey] = new FlatDataCaseSensitive();
                    }
                    FlatDataNew[rowKey] = FlatDataNew[rowKey].MergeLeft(data.FlatDataNew[rowKey]);
                }
            }
            else
            {
                FlatDataNew = data.FlatDataNew;
            }
            // Keeps this answer alone, whatever append did to FlatDataNew.
            RawServerFlatData = data.FlatDataNew;
            Cols = data.Cols;
            Rows = data.Rows;
            FlatCols = data.FlatCols;
            FlatRows = data.FlatRows;
            FlatData = data.FlatData;
            WidgetDataForTable = data.WidgetDataForTable;
            NewFunctionErrors = data.NewFunctionErrors;
            DumpFlatDataSize();
            // Only new-formula configs record the update time on their template.
            if (WidgetHelpers.IsNewFormula(Config))
            {
                Config.SetTemplateUpdatedNow();
            }
            LogHelper.Info("End setting widget " + Key);

            return true;
        }

        /// <summary>
        /// New-formula and new-table widgets map each argument by name to a schema field. Other
        /// widgets match arguments by position, rows first and then columns, through dbFill.
        /// </summary>
        public DrillDownDimensions BuildDrillDown(List<KeyValuePair<string, object>> args, string aggType, int drillId)
        {
            var paramIndex = 0;
            var dimensionList = new DrillDownDimensions();
            if (WidgetHelpers.IsNewFormula(Config) || WidgetHelpers.IsNewTable(Config))
            {
                foreach (var dd in args)
                {
                    // Every argument becomes a dimension carrying the widget, drill, template and
                    // aggregation ids, even when no field matches.
                    var newDimension = new DrillDownDimension { Name = dd.Key, Value = dd.Value, WidgetId = SchemaId, DrillId = drillId, TemplateId = TemplateIdOrZero, AggType = aggType };
                    // When no field matches, Type and Field keep their defaults and only a warning
                    // is logged.
                    if (Schema.Fields.ContainsKey(dd.Key))
                    {
                        var field = Schema.Fields[dd.Key];
                        newDimension.Type = field.Type;
                        newDimension.Field = field.Id;
                    }
                    else
                    {
                        LogHelper.Warn($"Field {dd.Key},{dd.Value} not found in schema for drilldown widget {SchemaId}");
                    }
                    dimensionList.Add(newDimension);
                    paramIndex++;
                }
            }
            else
            {
                // Passing paramIndex by ref lets the column pass resume after the last row
                // argument; e.g. 2 rows and 1 column read args[0], args[1] and then args[2].
                dbFill(Schema.Rows, ref paramIndex, dimensionList, this, aggType, drillId, in args);
                dbFill(Schema.Cols, ref paramIndex, dimensionList, this, aggType, drillId, in args);
            }
            return dimensionList;
        }

        /// <summary>
        /// Null clears the widget's filters; otherwise the given list replaces them and is not
        /// merged. Either way the schema's filters are then added or updated.
        /// </summary>
        public void MergeFilters(FilterValuesList otherFilters)
        {
            if (otherFilters == null)
            {
                CustomWidgetFilters.Clear();
            }
            else
            {
                CustomWidgetFilters = otherFilters;
            }
            SyncWithSchemaFilters();
        }
            
        /// <summary>
        /// Starts from an empty filter list and rebuilds it from storage.
        /// </summary>
        public void LoadFilterFromStorage(WidgetFiltersStorage storage)
        {
            LogHelper.Info("Load filters for widget " + Key);
            CustomWidgetFilters.Clear();
            // Without a schema or its filters the list stays empty and the schema sync is skipped.
            if (Schema?.Filters == null)
            {
                return;
            }
            if (storage?.FilterStorageValues != null)
            {
                // Stored entries with an id of 0 or below are ignored.
                foreach (var filterValue in storage.FilterStorageValues.Where(k => k.Id > 0))
                {
                    // Function filters need no schema filter: the field is rebuilt from the stored
                    // id, name, type and table.
                    if (filterValue.FunctionFilter)
                    {
                        LogHelper.Info($"Loading function filter for {filterValue.Id}, table {filterValue.TableId.ToIntOrZero()} for widget {Key}");
                        var nv = new FilterValues(this, new FunctionFilter(new TemplateField { Id = filterValue.Id, Name = filterValue.Name, Type = filterValue.Type, TableId = filterValue.TableId.ToIntOrZero() }, 
                            filterValue.DisplayName, Key, filterValue.ListOnly),
                            filterValue.Values, null, filterValue.AllValues, filterValue.ListOnly, filterValue.IncludeNullValues);
                        CustomWidgetFilters.UpdateFilterValue(nv);
                    }
                    else
                    {
                        // A plain filter is restored only if its id is still in the current
                        // schema; otherwise it is dropped with a warning.
                        var filter = Schema.GetFilterById(filterValue.Id);
                        if (filter != null)
                        {
                            var existingFilter = new FilterValues(this, filter,
                                filterValue.Values, null, filterValue.AllValues, filterValue.ListOnly, filterValue.IncludeNullValues);
                            CustomWidgetFilters.UpdateFilterValue(existingFilter);
                        }
                        else
                        {
                            LogHelper.Warn($"Filter {filterValue.Id} found in storage, but not in schema.");
                        }
                    }
                }
            }
            SyncWithSchemaFilters();
        }

        /// <summary>
        /// Builds a new function filter for the field and hands it to UpdateFilterValue; the
        /// publisher is optional.
        /// </summary>
        public FilterValues AddOrUpdateFilter(ICallContext context, TemplateField field, string displayName, bool list, IFilterEventsPublisher eventsPublisher)
        {
            var nv = new FilterValues(this, new FunctionFilter(field, displayName, Key, list));
            CustomWidgetFilters.UpdateFilterValue(nv);
            if (eventsPublisher != null)
            {
                eventsPublisher.RaiseFilterAdded(context, nv.Filter);
            }
            return nv;
        }

        public FilterValues AddOrUpdateFilter(ICallContext context, FunctionFilter functionFilter, IFilterEventsPublisher eventsPublisher)
        {
            var nv = new FilterValues(this, functionFilter);
            CustomWidgetFilters.UpdateFilterValue(nv);
            if (eventsPublisher != null)
            {
                eventsPublisher.RaiseFilterAdded(context, nv.Filter);
            }
            return nv;
        }

        /// <summary>
        /// An unknown id is logged and ignored. Here the publisher is called without a null check,
        /// unlike in AddOrUpdateFilter.
        /// </summary>
        public void RemoveFilter(ICallContext context, int id, IFilterEventsPublisher eventsPublisher, INameRangesManager nameRangesManager)
        {
            var filter = CustomWidgetFilters.FindById(id);
            if (filter == null)
            {
                LogHelper.Error($"RemoveFilter -> not found {id}");
                return;
            }
            // The event carries the filter found before it was removed.
            CustomWidgetFilters.RemoveFilter(context.RunningApp, id, true, nameRangesManager);
            eventsPublisher.RaiseFilterRemoved(context, filter.Filter);
        }

        /// <summary>
        /// Every schema filter ends up in the list: missing ones are added with empty values, and
        /// present ones get the schema's current definition. For all widgets except new formulas,
        /// entries whose id the schema no longer has are then dropped, so a new-formula widget
        /// keeps filters that are not in its schema.
        /// </summary>
        private void SyncWithSchemaFilters()
        {
            // LoadFilterFromStorage reaches this point only with schema filters present;
            // MergeFilters calls it without such a check.
            foreach (var filter in Schema.Filters)
            {
                var filterValue = CustomWidgetFilters.FindById(filter.Id);
                if (filterValue == null)
                {
                    LogHelper.Info($"Adding filter {filter.Id} that was not in the storage.");
                    CustomWidgetFilters.Add(new FilterValues(this, filter, new List<string>(), null, new List<string>(), false, false));
                }
                else
                {
                    filterValue.UpdateSchema(filter);
                }
            }
            if (!WidgetHelpers.IsNewFormula(Config))
            {
                LogHelper.Info($"Checking if some filters where removed. Before count {CustomWidgetFilters.Count}");
                CustomWidgetFilters.RemoveAll(v => Schema.GetFilterById(v.Filter.Id) == null);
                LogHelper.Info($"Checking if some filters where removed. After count {CustomWidgetFilters.Count}");
            }
        }

        /// <summary>
        /// Writes a fresh tick under the control name directly on the workbook.
        /// </summary>
        public void SetWidgetControl(IRunningAppContextArgs callContext)
        {
            var wb = callContext.Document.AsWorkbook();
            wb.AddOrUpdateNamedValue(WidgetControlNamedRange, WidgetControlTick);
        }

        /// <summary>The same control name, written through the name manager so its cache follows.</summary>
        public void SetWidgetControl(IRunningAppContextArgs callContext, INameRangesManager nameRangesManager)
        {
            nameRangesManager.AddOrUpdateNamedValue(callContext.Document.AsWorkbook(), WidgetControlNamedRange, WidgetControlTick);
        }

        /// <summary>
        /// Returns whatever SafeDeleteName reports.
        /// </summary>
        public bool RemoveWidgetControl(Workbook workbook, INameRangesManager nameRangesManager)
        {
            return nameRangesManager.SafeDeleteName(workbook, WidgetControlNamedRange);
        }

        /// <summary>The values the server sent for each client key, merged over the refresh (the new-formula flat data).</summary>
        public Dictionary<string, FlatDataCaseSensitive> AccumulatedServerFlatData => FlatDataNew;

        /// <summary>The last server answer's values alone, before they were merged into the accumulated data.</summary>
        public Dictionary<string, FlatDataCaseSensitive> RawServerFlatData { get; set; } = new Dictionary<string, FlatDataCaseSensitive>();

        /// <summary>Per client key, the value kept for each value key the server reported as missing.</summary>
        public Dictionary<string, Dictionary<string, object>> AccumulatedServerMissingData { get; } = new Dictionary<string, Dictionary<string, object>>();

        /// <summary>The query errors the server reported.</summary>
        public Dictionary<string, FunctionErrorDataList> NewFunctionServerErrors => NewFunctionErrors;

        /// <summary>The query errors the add-in found itself.</summary>
        public Dictionary<string, FunctionErrorDataList> NewFunctionClientErrors { get; } = new Dictionary<string, FunctionErrorDataList>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>Per client key, why its last fetch failed.</summary>
        public System.Collections.Concurrent.ConcurrentDictionary<string, QueryFetchFailure> FailedQueries { get; } = new System.Collections.Concurrent.ConcurrentDictionary<string, QueryFetchFailure>();

        /// <summary>Per client key, the error code the server gave each row (value key) it could not compute.</summary>
        public Dictionary<string, IReadOnlyDictionary<string, string>> MetricRowErrors { get; } = new Dictionary<string, IReadOnlyDictionary<string, string>>();

        /// <summary>The client keys whose failed fetch was answered later.</summary>
        public System.Collections.Concurrent.ConcurrentDictionary<string, bool> RecoveredQueries { get; } = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();

        /// <summary>Per client key, the global filters the server could not apply to this function.</summary>
        public Dictionary<string, List<string>> UnreachedGlobalFilters { get; } = new Dictionary<string, List<string>>();

        public object CalcValue(List<object> vals)
        {
            if (vals.IsNullOrEmpty())
            {
                // Null or empty input, like an unlisted aggregation, returns the int 0, while the
                // numeric branches return doubles.
                return 0;
            }
            switch (Schema.FunctionAggType)
            {
                case FunctionAggType.Sum:
                    return vals.Sum(v => v.ToDoubleOrZero());
                case FunctionAggType.Max:
                    return vals.Max(v => v.ToDoubleOrZero());
                case FunctionAggType.Min:
                    return vals.Min(v => v.ToDoubleOrZero());
                case FunctionAggType.Average:
                    return vals.Average(v => v.ToDoubleOrZero());
                case FunctionAggType.Count:
                case FunctionAggType.UniqueCount:
                    return vals.Sum(v => v.ToIntOrZero());
                case FunctionAggType.UniqueValues:
                    // Each non-null value is split on the multi-value separator, duplicates are
                    // merged, and the pieces are rejoined with the same separator.
                    return string.Join(DataProcessingExtensions.MultiValueSeparator, vals.Where(k => k != null).SplitAndMergeUnique(DataProcessingExtensions.MultiValueSeparator));
            }
            return 0;
        }
        
        /// <summary>
        /// Reads one argument per axis entry by position, advancing paramIndex even for skipped
        /// entries so that positions stay aligned. An entry with Id 0, or whose value
        /// IsDrTotalValue accepts, adds no dimension.
        /// </summary>
        private void dbFill<T>(List<T> listAxis, ref int paramIndex, DrillDownDimensions dimensionList, Widget wr, string aggType, int drillId, in List<KeyValuePair<string, object>> args) where T : Axis
        {
            if (listAxis == null)
            {
                return;
            }
            foreach (var ua in listAxis)
            {
                var ddItem = args[paramIndex];
                if (ua.Id != 0 && !ddItem.Value.ToString().IsDrTotalValue())
                {
                    dimensionList.Add(new DrillDownDimension { Field = ua.Id, Name = ua.Name, Type = ua.Type, Value = ddItem.Value, WidgetId = wr.SchemaId, AggType = aggType, DrillId = drillId, TemplateId = TemplateIdOrZero });
                }
                paramIndex++;
            }
        }
    }
}
