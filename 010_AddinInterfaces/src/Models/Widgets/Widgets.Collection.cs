/*
 * Keeps the add-in's widgets in a thread-safe map keyed case-insensitively by widget key, and runs
 * queries, bulk updates and removals over them. Most queries filter Values by file path, schema or
 * config kind and return a new Widgets that carries this collection's Ctrl, so a caller can loop
 * over the result while removing from this one. RemoveWidget raises before-delete, drops the
 * entry, deletes the widget's named ranges, filters and table, then raises after-delete. Fetched
 * function data can be written to one JSON file per workbook, keyed by widget key and filter
 * state, and merged back into the widgets later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Performance;
using DotNetUtils;
using ExcelExtensions;
using AddinInterfaces.Interfaces;
using Talvezo.DotNet.WinUtils;

namespace AddinInterfaces.Models.Widgets
{
    /// <summary>
    ///     Represents a collection widgets
    /// </summary>
    public class Widgets : ConcurrentDictionary<string, Widget>
    {
        /// <summary>
        /// Every constructor uses an invariant-culture, case-insensitive comparer, so keys "Sales"
        /// and "SALES" share one entry and a later add replaces the earlier widget.
        /// </summary>
        public Widgets(Widget w) : base(StringComparer.InvariantCultureIgnoreCase)
        {
            // A null widget leaves the collection empty instead of failing on w.Key.
            if (w != null)
                this[w.Key] = w;
        }

        /// <summary>
        /// Null items in the sequence are skipped by AddRange; for duplicate keys the last widget
        /// wins.
        /// </summary>
        public Widgets(IEnumerable<Widget> widgets)
            : base(StringComparer.InvariantCultureIgnoreCase)
        {
            AddRange(widgets);
        }

        public Widgets() : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }

        /// <summary>
        /// Ctrl is set after the base constructor has added the widget, so adding never needs Ctrl.
        /// </summary>
        public Widgets(Widget w, ControlObjects ctrl) : this(w)
        {
            Ctrl = ctrl;
        }

        public Widgets(IEnumerable<Widget> widgets, ControlObjects ctrl) : this(widgets)
        {
            Ctrl = ctrl;
        }

        /// <summary>
        /// A refresh starts with one more try for every failed query that may pass on a retry.
        /// </summary>
        public void StartFetchRetryBudget()
        {
            // Run at the start of a refresh: a retryable failure gets one more ask this refresh,
            // and a non-retryable one is set to false, so an allowance left over from the previous
            // refresh never carries forward.
            foreach (var widget in Values)
            {
                foreach (var failure in widget.FailedQueries.Values)
                {
                    // Null entries in FailedQueries are skipped rather than dereferenced.
                    if (failure != null)
                        failure.AskAgainThisRefresh = failure.Retryable;
                }
            }
        }

        /// <summary>
        /// After a forced recalculation whose per-function timings were left open, they are closed
        /// for the functions of this collection: each total is summed from its request's and
        /// recalculations' times (a Stop would time it from a Start the recalculation's item never had).
        /// </summary>
        public void OnForceRecalcEnded(Performance.WidgetsPerformanceInfo performanceInfo)
        {
            // Only acts on a function-calculation info whose timings ForceRecalc left open
            // (StopPerformanceAfterForceFunctionCall false) and that has an Entities list; any
            // other info, or a closed one, returns at once.
            if (!(performanceInfo is Performance.FunctionPerformanceCalculateInfo info) || info.StopPerformanceAfterForceFunctionCall || info.Entities == null)
                return;
            foreach (var widget in Values)
            {
                // A widget whose schema id has no summary is passed over by the null-conditional
                // call.
                info.Entities.GetById(widget.SchemaId)?.SetTotal();
            }
        }

        /// <summary>
        /// Convenience overload for callers that need only the hash; the two counts are computed
        /// and dropped.
        /// </summary>
        public ulong MissingDataFingerprint()
        {
            ulong outstandingKeys = 0, erroredWidgets = 0;
            return MissingDataFingerprint(ref outstandingKeys, ref erroredWidgets);
        }

        /// <summary>
        /// A hash (FNV-1a) of the values still asked for (widget, client key, value key, in order),
        /// with their number and the number of widgets in error: two equal fingerprints in a row
        /// mean the data asked for did not change.
        /// </summary>
        public ulong MissingDataFingerprint(ref ulong outstandingKeys, ref ulong erroredWidgets)
        {
            // The standard 64-bit FNV-1a offset basis and prime.
            const ulong offset = 14695981039346656037UL, prime = 1099511628211UL;
            var hash = offset;
            // Both counters are reset here, so whatever the caller passed in is overwritten, never
            // added to.
            outstandingKeys = 0;
            erroredWidgets = 0;
            // Widgets, client keys and value keys are each sorted ordinally, so the hash does not
            // depend on the dictionary's enumeration order and the same missing data always gives
            // the same value.
            foreach (var widget in Values.OrderBy(w => w.Key, StringComparer.Ordinal))
            {
                // A widget in error is counted once, whether it has a fetch error, a last error or
                // both, and its missing keys are still hashed below.
                if (widget.HasFetchError || widget.HasLastError)
                    erroredWidgets++;
                foreach (var missing in widget.ClientKeyToMissingValues.OrderBy(m => m.Key, StringComparer.Ordinal))
                {
                    foreach (var valueKey in missing.Value.OrderBy(v => v, StringComparer.Ordinal))
                    {
                        outstandingKeys++;
                        foreach (var c in widget.Key + "\u0001" + missing.Key + "\u0001" + valueKey + "\u0002")
                        {
                            // Each UTF-16 char is widened to ulong, XORed in, then multiplied; in
                            // the default unchecked context the product wraps modulo 2^64 instead
                            // of throwing.
                            hash = (hash ^ c) * prime;
                        }
                    }
                }
            }
            // With nothing missing the loops never run and the offset basis itself comes back,
            // with both counts at zero.
            return hash;
        }

        // The widgets split by their error state, each in one group only: a missing currency first,
        // then a metric error, then a failed fetch; the rest have none.
        public Widgets CurrencyMissingWidgets => new Widgets(Values.Where(w => w.HasCurrencyMissingError), Ctrl);
        /// <summary>
        /// The !HasCurrencyMissingError test keeps the groups apart: a widget with both a missing
        /// currency and a metric error appears only in CurrencyMissingWidgets.
        /// </summary>
        public Widgets MetricErrorWidgets => new Widgets(Values.Where(w => !w.HasCurrencyMissingError && w.MetricErrorCode != null), Ctrl);
        /// <summary>
        /// A fetch error counts only when there is neither a missing currency nor a metric error
        /// code.
        /// </summary>
        public Widgets FetchErrorWidgets => new Widgets(Values.Where(w => !w.HasCurrencyMissingError && w.MetricErrorCode == null && w.HasFetchError), Ctrl);
        /// <summary>
        /// The complement of the three groups above, so every widget lands in exactly one of the
        /// four.
        /// </summary>
        public Widgets NoErrorWidgets => new Widgets(Values.Where(w => !w.HasCurrencyMissingError && w.MetricErrorCode == null && !w.HasFetchError), Ctrl);

        /// <summary>The file holding a workbook's accumulated function data, in the app storage folder.</summary>
        private static string AccumulatedDataFile(ControlObjects ctrl, string file) =>
            System.IO.Path.Combine(ctrl.AppContext.AppStoragePath, "AccumulatedData", string.Concat(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes((file ?? "").ToLowerInvariant())).Select(b => b.ToString("x2"))) + ".json");

        /// <summary>
        /// The filter state a widget's data is fetched under: the global and function filters a
        /// function-data request sends. The dumped data is kept per state, so a filter change
        /// reloads what was fetched under the new state, never the old state's values.
        /// </summary>
        private static string FilterState(ControlObjects ctrl, Widget widget) =>
            Newtonsoft.Json.JsonConvert.SerializeObject(new object[]
            {
                ctrl.WP?.GetMergedGlobalFilters(widget.FilePath, widget.TemplateIdOrZero).ToServerGlobalFilterObject(),
                widget.FunctionFiltersForRequest.ToServerFilterObject()
            });

        /// <summary>
        /// Writes the widgets' accumulated function data (by widget key and filter state), one JSON
        /// file per workbook, replacing what the file holds for them under the current filter state
        /// (an emptied widget empties its entry, for every state).
        /// </summary>
        public void DumpAccumulatedData(ControlObjects ctrl)
        {
            // Widgets are grouped by file path case-insensitively, matching the lower-casing in
            // AccumulatedDataFile, so each workbook file is read and written once.
            foreach (var byFile in Values.GroupBy(w => w.FilePath, StringComparer.InvariantCultureIgnoreCase))
            {
                var path = AccumulatedDataFile(ctrl, byFile.Key);
                // The existing file is read first so entries for widgets not in this collection,
                // and other filter states of these widgets, survive the rewrite.
                var stored = ReadAccumulatedData(path);
                foreach (var widget in byFile)
                {
                    // An empty or null FlatDataNew removes the widget's whole entry, every filter
                    // state included, not just the current one.
                    if (widget.FlatDataNew == null || widget.FlatDataNew.Count == 0)
                    {
                        stored.Remove(widget.Key);
                        continue;
                    }
                    // A widget with no entry, or a null entry from the JSON, gets a fresh map of
                    // filter states.
                    if (!stored.TryGetValue(widget.Key, out var byState) || byState == null)
                        stored[widget.Key] = byState = new Dictionary<string, Dictionary<string, FlatDataCaseSensitive>>();
                    // Replaces only the slot for the current filter state; data kept under other
                    // states stays for a later filter change back.
                    byState[FilterState(ctrl, widget)] = widget.FlatDataNew;
                }
                // The AccumulatedData folder may not exist yet; CreateDirectory does nothing if it
                // does.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(stored));
            }
        }

        /// <summary>Puts the data dumped under the current filter state back into the file's widgets (under what they hold now).</summary>
        public Task ReloadAccumulatedData(ControlObjects ctrl, ICallContext context)
        {
            // Reads only the file of the calling workbook; widgets of other files find no entry
            // under their keys and are skipped.
            var stored = ReadAccumulatedData(AccumulatedDataFile(ctrl, context.FilePath));
            foreach (var widget in Values)
            {
                // Skipped unless data was stored for this widget under exactly the filter state it
                // has now, so values fetched under different filters never come back.
                if (!stored.TryGetValue(widget.Key, out var byState) || byState == null
                    || !byState.TryGetValue(FilterState(ctrl, widget), out var data) || data == null) continue;
                foreach (var row in data)
                {
                    // A row the widget already holds is combined with the stored row by MergeLeft;
                    // a row it lacks is inserted from the file as is.
                    widget.FlatDataNew[row.Key] = widget.FlatDataNew.TryGetValue(row.Key, out var now) ? row.Value.MergeLeft(now) : row.Value;
                }
            }
            // All the work is synchronous; the Task is already complete when returned.
            return Task.CompletedTask;
        }

        /// <summary>Deletes the dumped data files of the widgets' workbooks.</summary>
        public void CleanFileSystemCache(ControlObjects ctrl)
        {
            // Distinct case-insensitively, so a workbook with many widgets has its file deleted
            // once.
            foreach (var file in Values.Select(w => w.FilePath).Distinct(StringComparer.InvariantCultureIgnoreCase))
            {
                Talvezo.DotNet.Utils.IO.FilesUtils.SafeDeleteFile(AccumulatedDataFile(ctrl, file));
            }
        }

        /// <summary>
        /// A missing file, or one whose JSON is null, yields an empty map so callers can add and
        /// look up without null checks. Invalid JSON throws from the deserializer.
        /// </summary>
        private static Dictionary<string, Dictionary<string, Dictionary<string, FlatDataCaseSensitive>>> ReadAccumulatedData(string path) =>
            (System.IO.File.Exists(path) ? Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Dictionary<string, FlatDataCaseSensitive>>>>(System.IO.File.ReadAllText(path)) : null)
            ?? new Dictionary<string, Dictionary<string, Dictionary<string, FlatDataCaseSensitive>>>();

        /// <summary>
        /// Copied into every filtered Widgets built below; AddOrReplaceWidget, RemoveWidget and the
        /// server updates use it without a null check.
        /// </summary>
        public ControlObjects Ctrl { get; set; }

        /// <summary>
        /// Clears each widget's own data first, then the missing-value and request bookkeeping of
        /// all widgets.
        /// </summary>
        public void CleanAllData()
        {
            foreach (var widget in Values)
                widget?.CleanData();

            CleanMissingData();
            CleanRequestData();
        }

        public void CleanRequestData()
        {
            foreach (var widget in Values)
            {
                // Only the pending query list and new function errors are cleared; fetched data
                // and missing keys are kept.
                widget?.RequestDataQueries.Clear();
                widget?.NewFunctionErrors.Clear();
            }
        }

        public void AddRange(IEnumerable<Widget> widgets)
        {
            foreach (var widget in widgets)
                if (widget != null)
                    this[widget.Key] = widget;
        }

        /// <summary>
        /// Takes key/value pairs so null widgets can be skipped; entries are stored under the
        /// source's keys.
        /// </summary>
        public void AddRange(Widgets widgets)
        {
            foreach (var widget in widgets)
                if (widget.Value != null)
                    this[widget.Key] = widget.Value;
        }

        public void AddOrReplaceWidget(ICallContext context, Widget widget)
        {
            // Presence is checked before the assignment so the event tells whether an existing
            // widget was edited or a new one added.
            var alreadyExists = ContainsKey(widget.Key);
            this[widget.Key] = widget;

            if (alreadyExists)
                Ctrl.WidgetEventsPublisher.RaiseWidgetEdited(context, widget);
            else
                Ctrl.WidgetEventsPublisher.RaiseWidgetAdded(context, widget);
        }

        public Widget FirstWidget()
        {
            // Null when empty; with several widgets the dictionary's enumeration order decides
            // which one comes back, so callers like UpdateTableFromServer first make sure there is
            // exactly one.
            return this.FirstOrDefault().Value;
        }

        public bool HasMissingDataAndNotError
        {
            get
            {
                if (Count == 0)
                    return false;
                // True only if some widget without a last error still has missing values; a
                // collection whose every missing widget is in error reports false.
                return this.Any(l => !l.Value.HasLastError && l.Value.ClientKeyToMissingValues.Any());
            }
        }

        public bool HasMissingData
        {
            get
            {
                if (Count == 0)
                    return false;
                // Same test as above but counts widgets in error too.
                return this.Any(l => l.Value.ClientKeyToMissingValues.Any());
            }
        }

        /// <summary>When the sheet these widgets are kept for was last activated (UTC).</summary>
        public System.DateTime? LastSheetActivation { get; private set; }

        /// <summary>
        /// Stored in UTC so it can be compared with other UTC times regardless of time zone.
        /// </summary>
        public void SheetActivated() => LastSheetActivation = System.DateTime.UtcNow;

        public void CleanMissingData()
        {
            foreach (var widget in Values)
            {
                // Clears both the missing values of the current pass and those accumulated across
                // passes, unlike CleanAccumulatedMissingData.
                widget.ClientKeyToMissingValues.Clear();
                widget.AccumulatedMissingKeys.Clear();
            }
        }

        public void SetNoErrors()
        {
            foreach (var widget in Values) widget.HasLastError = false;
        }

        /// <summary>
        /// One id per widget, duplicates included when several widgets share a schema.
        /// </summary>
        public List<int> AllWidgetIds => Values.Select(o => o.SchemaId).ToList();

        /// <summary>
        /// Widgets without a schema or template id are left out; the rest pass through
        /// NumberUtils.ToIntOrZero.
        /// </summary>
        public List<int> AllTemplateIds => Values.Where(f => f.Schema?.TemplateId != null)
            .Select(o => NumberUtils.ToIntOrZero(o.Schema.TemplateId)).ToList();

        /// <summary>
        /// Function widgets only, judged by IsNewFormula on their config.
        /// </summary>
        public List<int> AllFunctionWidgetIds => Values.Where(a => a.Config.IsNewFormula())
            .Select(o => o.SchemaId).ToList();

        public Widgets GetWidgetsForTemplateIds(string file, List<int> templateIds)
        {
            // Needs a matching file (by CmpNoCase), a schema and a template id in the list;
            // widgets without a schema are dropped before its template id is read.
            return new Widgets(
                Values.Where(b => b.FilePath.CmpNoCase(file) && b.Schema != null &&
                                (b.Schema.TemplateId != null && templateIds.Contains(b.Schema.TemplateId.Value)))
            ) { Ctrl = Ctrl };
        }

        public FilterValuesList GetWidgetGlobalFiltersV2(string file, int sourceTemplateId, List<int> includedFiltersIds)
        {
            // Narrows to widgets of the file built on the source template.
            var widgetsInFile = GetWidgetsForTemplateIds(file, new List<int> { sourceTemplateId });
            var list = new FilterValuesList();

            // Custom widget filters come first, leaving out list-only ones and any whose filter id
            // is not included.
            foreach (var widget in widgetsInFile)
                list.AddRange(widget.Value.CustomWidgetFilters.Where(a =>
                    !a.ListOnly && includedFiltersIds.Contains(a.Filter.Id)));

            // Axes are added only for ids the list does not hold yet, so a custom filter beats an
            // axis with the same id, and an axis shared by several widgets is added once, for the
            // first widget enumerated.
            foreach (var widget in widgetsInFile)
                if (widget.Value.Schema != null && !widget.Value.Schema.AllAxises.IsNullOrEmpty())
                    foreach (var axis in widget.Value.Schema.AllAxises.Where(a => includedFiltersIds.Contains(a.Id)))
                        if (list.FindById(axis.Id) == null)
                        {
                            LogHelper.Info($"{file}, adding widget axis for widget {widget.Key}");
                            // A Filter built from the axis is tagged with the widget key so the
                            // filter can be traced back to its widget.
                            var filter = new Filter(axis) { WidgetKey = widget.Key };
                            list.Add(new FilterValues(widget.Value, filter));
                        }

            return list;
        }

        public FilterValuesList GetWidgetGlobalFilters(string file, GlobalFieldList globalFilters)
        {
            // Widgets of the file whose template is among those of the global fields.
            var widgetsInFile = GetWidgetsForTemplateIds(file, globalFilters.AllTemplateIds);
            var list = new FilterValuesList();

            // Every widget is paired with every field id, so one field can yield an entry per
            // widget.
            foreach (var widget in widgetsInFile)
                foreach (var includedId in globalFilters.AllFieldIds)
                {
                    // A filter defined on the schema wins; the axis is only a fallback when no
                    // such filter exists.
                    var filter = widget.Value.Schema.GetFilterById(includedId);
                    if (filter != null)
                        list.Add(new FilterValues(widget.Value, filter, filter.ValuesAsString));
                    else if (!widget.Value.Schema.AllAxises.IsNullOrEmpty())
                    {
                        var axis = widget.Value.Schema.AllAxises.FirstOrDefault(a => a.Id == includedId);
                        if (axis != null)
                        {
                            var filter2 = new Filter(axis) { WidgetKey = widget.Key };
                            // The axis-built filter has no table of its own, so it takes the
                            // widget's template id (zero when there is none).
                            filter2.TableId = widget.Value.TemplateIdOrZero;
                            list.Add(new FilterValues(widget.Value, filter2));
                        }
                    }
                }

            return list;
        }

        /// <summary>
        /// With tables true it returns the file's widgets of any table version; with false, every
        /// other widget of the file.
        /// </summary>
        public Widgets GetObjectsByTableField(string file, bool tables)
        {
            return new Widgets(
                Values.Where(b =>
                    b.FilePath.CmpNoCase(file) && b.Config.IsAnyTableVersion() == tables)
            ) { Ctrl = Ctrl };
        }

        /// <summary>
        /// An exact template id match; a null template id never equals the int.
        /// </summary>
        public Widgets GetWidgetsForTemplateId(string file, int templateId)
        {
            return new Widgets(
                Values.Where(b => b.FilePath.CmpNoCase(file) && b.Schema != null &&
                                b.Schema.TemplateId == templateId)
            ) { Ctrl = Ctrl };
        }

        /// <summary>
        /// New-formula widgets of the file built on the schema; RemoveFunctionById enumerates this
        /// copy while removing from the collection.
        /// </summary>
        public Widgets GetFunctionsForSchemaId(string file, int schemaId)
        {
            return new Widgets(
                Values.Where(b =>
                    b.FilePath.CmpNoCase(file) && b.Schema != null && b.Schema.Id == schemaId &&
                    b.Config.IsNewFormula())
            ) { Ctrl = Ctrl };
        }

        /// <summary>
        /// The table counterpart, used by RemoveTableById and UpdateTableFromServer.
        /// </summary>
        public Widgets GetTablesForSchemaId(string file, int schemaId)
        {
            return new Widgets(
                Values.Where(b =>
                    b.FilePath.CmpNoCase(file) && b.Schema != null && b.Schema.Id == schemaId &&
                    b.Config.IsNewTable())
            ) { Ctrl = Ctrl };
        }

        public Widget GetTableForSchemaId(string file, int schemaId)
        {
            return Values.Where(b => b.FilePath.CmpNoCase(file) && b.Schema != null && b.Schema.Id == schemaId
            && b.Config.IsNewTable()).FirstOrDefault();

        }

        public Widget GetWidgetByKey(string key)
        {
            // Matched by IsSameWidget rather than a dictionary lookup, and the first match is
            // returned.
            return Values.Where(b => b.IsSameWidget(key)).FirstOrDefault();
        }

        public Widget GetWidgetByKey(string key, Talvezo.DotNet.ServerModels.WidgetKind kind)
        {
            // Lets a metric and another kind that match the same key be told apart.
            return Values.FirstOrDefault(b => b.IsSameWidget(key) && b.Kind == kind);
        }

        /// <summary>The function (new formula, not a metric) of the key.</summary>
        public Widget GetFunctionByKey(string key)
        {
            // Excludes metrics explicitly, since the new-formula test is not relied on to do so.
            return Values.FirstOrDefault(b => b.IsSameWidget(key) && b.Config.IsNewFormula() && b.Kind != Talvezo.DotNet.ServerModels.WidgetKind.Metric);
        }

        /// <summary>The loaded metric a metric's control name value points at, or null.</summary>
        public Widget GetMetricByNameRangeValue(string value)
        {
            // Parses the value into a key and kind; only a metric kind leads to a lookup, any
            // other value gives null.
            return WidgetBaseInfo.ParseNameRangeValue(value, out var key) == Talvezo.DotNet.ServerModels.WidgetKind.Metric
                ? GetWidgetByKey(key, Talvezo.DotNet.ServerModels.WidgetKind.Metric) : null;
        }

        /// <summary>
        /// Same parse as above without the lookup, for telling whether a name value refers to a
        /// metric at all.
        /// </summary>
        public static bool IsMetricNameValue(string value) => WidgetBaseInfo.ParseNameRangeValue(value, out _) == Talvezo.DotNet.ServerModels.WidgetKind.Metric;

        public Widget GetFunctionById(int id)
        {
            // SafeSchemaId is compared here, so widgets without a schema are tested without a null
            // check.
            return Values.Where(b => b.SafeSchemaId() == id && b.Config.IsNewFormula()).FirstOrDefault();
        }

        public Widget GetFunctionByName(string name)
        {
            // search widgets in a workbook for a schema name
            return Values.Where(b => b.Config.IsNewFormula() && b.SafeSchemaName().CmpNoCase(name)).FirstOrDefault();
        }

        /// <summary>
        /// Only new tables are matched, by list name via CmpNoCase.
        /// </summary>
        public Widget GetNewTableByName(string name)
        {
            return Values.Where(b => b.Config.IsNewTable() && b.ListName.CmpNoCase(name)).FirstOrDefault();
        }

        /// <summary>A table widget (old or new) by its list name.</summary>
        public Widget GetTableByName(string name)
        {
            // Unlike the new-only and old-only lookups beside it, this one guards against a null
            // Config first.
            return Values.Where(b => b.Config != null && (b.Config.IsOldTable() || b.Config.IsNewTable()) && b.ListName.CmpNoCase(name)).FirstOrDefault();
        }

        public Widget GetOldTableByName(string name)
        {
            return Values.Where(b => b.Config.IsOldTable() && b.ListName.CmpNoCase(name)).FirstOrDefault();
        }

        /// <summary>
        /// Crosses all files: widgets of every workbook with the schema id are returned.
        /// </summary>
        public Widgets GetWidgetsBySchemaId(int schemaId)
        {
            return new Widgets(
                Values.Where(b => b.SafeSchemaId() == schemaId)
            ) { Ctrl = Ctrl };
        }


        /// <summary>
        /// Report widgets of the file: anything that is neither a new formula nor a new table.
        /// </summary>
        public Widgets GetWidgetsReportsByFileName(string file)
        {
            return new Widgets(
                Values.Where(b => b.FilePath.CmpNoCase(file) && !b.Config.IsNewFormula() && !b.Config.IsNewTable())
            ) { Ctrl = Ctrl };
        }

        public Widgets GetWidgetsByFileName(string file)
        {
            return new Widgets(
                Values.Where(b => b.FilePath.CmpNoCase(file))
            ) { Ctrl = Ctrl };
        }

        /// <summary>
        /// Everything of the file except old tables, and widgets with a null Config are left out.
        /// </summary>
        public Widgets GetReportOnlyWidgetsByFileName(string file)
        {
            return new Widgets(
                Values.Where(b => b.FilePath.CmpNoCase(file) && b.Config != null &&
                                !b.Config.IsOldTable())
            ) { Ctrl = Ctrl };
        }

        /// <summary>
        /// The complement of the method above, for the same file.
        /// </summary>
        public Widgets GetOldTablesOnlyWidgetsByFileName(string file)
        {
            return new Widgets(
                Values.Where(b => b.FilePath.CmpNoCase(file) && b.Config != null &&
                                b.Config.IsOldTable())
            ) { Ctrl = Ctrl };
        }

        public Widgets GetFunctionWidgetsByFileName(string file)
        {
            return new Widgets(
                Values.Where(b => b.FilePath.CmpNoCase(file) && b.Config.IsNewFormula())
            ) { Ctrl = Ctrl };
        }

        /// <summary>
        /// Metric widgets of the file only.
        /// </summary>
        public Widgets GetMetricWidgetsByFileName(string file)
        {
            return new Widgets(Values.Where(b => b.FilePath.CmpNoCase(file) && b.Config.IsMetric())) { Ctrl = Ctrl };
        }

        /// <summary>The file's functions, with its metrics too when asked.</summary>
        public Widgets GetFunctionWidgetsByFileName(string file, bool includeMetrics)
        {
            // A metric is kept only when includeMetrics is true; any other widget is kept when it
            // is a new formula. With the flag false this matches the one-argument overload unless
            // a metric also counts as a new formula.
            return new Widgets(
                Values.Where(b => b.FilePath.CmpNoCase(file) && (b.Config.IsMetric() ? includeMetrics : b.Config.IsNewFormula()))
            ) { Ctrl = Ctrl };
        }

        /// <summary>The schema ids of the functions held here (the ones the workbook has added).</summary>
        public List<int> AddedFunctionWidgetIds => Values.Select(w => w.SafeSchemaId()).Distinct().ToList();

        public Widgets GetNewTableWidgetsByFileName(string file)
        {
            return new Widgets(
                Values.Where(b => b.FilePath.CmpNoCase(file) && b.Config.IsNewTable())
            ) { Ctrl = Ctrl };
        }

        /// <summary>
        /// Collects the schemas of the file's new-formula widgets; a widget without a schema
        /// contributes null.
        /// </summary>
        public WidgetSchemas GetFunctionWidgetsSchemasByFileName(string file)
        {
            return new WidgetSchemas(
                Values.Where(b => b.FilePath.CmpNoCase(file) && b.Config.IsNewFormula()).Select(a => a.Schema)
            );
        }

        /// <summary>
        /// Drops the file's entries only: no delete events are raised and no named ranges or tables
        /// are removed, unlike RemoveWidget.
        /// </summary>
        public void ClearForFile(ICallContext context)
        {
            LogHelper.Info($"ClearForFile -> file={context.FilePath}");
            // The lookup returns a separate collection, so removing from this one while looping is
            // sound.
            foreach (var widget in GetWidgetsByFileName(context.FilePath))
                TryRemove(widget.Key, out _);
        }

        public void RemoveWidget(ICallContext context, string key)
        {
            // A key matching no widget is a no-op, so removing twice is harmless.
            var widget = GetWidgetByKey(key);
            if (widget == null)
                return;

            LogHelper.Info($"RemoveWidgets {key}");
            // Raised while the widget is still in the collection, so handlers can still find it.
            Ctrl.WidgetEventsPublisher?.RaiseWidgetBeforeDelete(context, widget);

            TryRemove(key, out _);

            // Workbook cleanup runs after the entry is gone and before the after-delete event.
            CleanNamedRanges(context, widget);

            Ctrl.WidgetEventsPublisher?.RaiseWidgetAfterDelete(context, widget);

            // A new table's stored config is deleted last, under the document and widget key.
            if (widget.Config.IsNewTable())
                Ctrl.DataStorage.DeleteTableConfigStorage(context.RunningApp.Document, widget.Key);
        }

        /// <summary>
        /// Each cleanup step has its own try, so a failure in one (a missing range, or a null
        /// schema) is logged and the later steps still run.
        /// </summary>
        private void CleanNamedRanges(ICallContext context, Widget w)
        {
            LogHelper.Info($"CleanNamedRanges {w.Key}");
            var app = context.RunningApp.App.AsExcelApp();

            // remove named range for widget
            try
            {
                // The control range and the start and end markers of the widget.
                app.SafeDeleteNamedRange(w.WidgetControlNamedRange);
                app.SafeDeleteNamedRange(w.StartWidgetNamedRange);
                app.SafeDeleteNamedRange(w.EndWidgetNamedRange);
            }
            catch (Exception e)
            {
                e.LogExceptionError("CleanNamedRanges");
            }

            try
            {
                // remove axis named ranges
                if (!w.Schema.Cols.IsNullOrEmpty())
                    foreach (var col in w.Schema.Cols)
                        app.SafeDeleteNamedRange(col.NamedRange(w));

                if (!w.Schema.Rows.IsNullOrEmpty())
                    foreach (var row in w.Schema.Rows)
                        app.SafeDeleteNamedRange(row.NamedRange(w));
            }
            catch (Exception e)
            {
                e.LogExceptionError("CleanNamedRanges->Remove widget filters");
            }


            // remove widget filters
            try
            {
                // A filter's name and value ranges are both removed; entries without a Filter are
                // skipped.
                foreach (var customWidgetFilter in w.CustomWidgetFilters)
                    if (customWidgetFilter.Filter != null)
                    {
                        app.SafeDeleteNamedRange(customWidgetFilter.Filter.NameNamedRange);
                        app.SafeDeleteNamedRange(customWidgetFilter.Filter.ValueNamedRange);
                    }
            }
            catch (Exception e)
            {
                e.LogExceptionError("Remove widget filters");
            }


            // remove stored ribbon filters for widget
            try
            {
                // Ribbon filters go from the document's stored copy and from the server data kept
                // for the widget's file.
                Ctrl.DataStorage.LoadRibbonFilters(context.RunningApp.Document)?.DeleteByWidgetKey(w.Key);
                Ctrl.WP.GetOrCreateServerData(w.FilePath).RemoveRibbonFilters(context, w.Key);
            }
            catch (Exception e)
            {
                e.LogExceptionError("RemoveRibbonFilters");
            }

            try
            {
                // Only new tables own an Excel table to delete, found by the widget's list name.
                if (w.Config.IsNewTable())
                {
                    LogHelper.Info($"Try to delete table by name widget={w.Key}, table={w.ListName}");
                    context.RunningApp.Document.AsWorkbook().TryDeleteTableByName(w.ListName);
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError("Remove table");
            }
        }

        /// <summary>
        ///     Sets ForceRecalc for all widgets in file
        /// </summary>
        /// <param name="callContext"></param>
        /// <param name="retry"></param>
        public void ForceRecalc(ICallContext callContext, bool retry, bool pivots,
            FunctionPerformanceCalculateInfo functionPerformanceInfo = null)
        {
            // Functions are recalculated first, so the pivots refreshed next read the new values.
            ForceRecalc(callContext, retry, functionPerformanceInfo);
            // Pivot tables over DR data keep their cached values until refreshed.
            if (pivots && callContext?.RunningApp?.Document is Microsoft.Office.Interop.Excel.Workbook workbook)
            {
                foreach (Microsoft.Office.Interop.Excel._Worksheet sheet in workbook.Worksheets)
                {
                    sheet.TryRefreshPivots();
                }
            }
        }

        public void ForceRecalc(ICallContext callContext, bool retry,
            FunctionPerformanceCalculateInfo functionPerformanceInfo = null)
        {
            // Every widget is recalculated, each timed in its own summary when performance info is
            // given.
            foreach (var widget in Values)
            {
                FunctionPerformanceSummary functionInfo = null;
                if (functionPerformanceInfo != null)
                {
                    // A summary is looked up by schema id; when missing one is created, added to
                    // the entities and its recalc timer started.
                    functionInfo = functionPerformanceInfo.Entities?.GetById(widget.SchemaId);
                    if (functionInfo == null)
                    {
                        functionInfo = new FunctionPerformanceSummary
                        {
                            Id = widget.SchemaId,
                            Name = widget.SchemaName
                        };
                        functionPerformanceInfo.Entities?.AddOrUpdate(functionInfo);
                        functionInfo.StartRecalculatePerformance(functionPerformanceInfo.IsPriorApi);
                    }
                }

                functionInfo?.StartRecalculatePerformance(functionPerformanceInfo.IsPriorApi);
                // Times only the forced recalc; the summary stays open unless the info asks to
                // stop it right after the call.
                widget.ForceFunctionRecals(callContext.RunningApp, retry);
                functionInfo?.StopRecalculatePerformance(functionPerformanceInfo.IsPriorApi);
                // When timings stay open here, OnForceRecalcEnded later closes them with SetTotal
                // instead of Stop.
                if (functionPerformanceInfo?.StopPerformanceAfterForceFunctionCall == true)
                    functionInfo?.Stop();
            }
        }

        public void RemoveWidgets(ICallContext context, List<string> keys)
        {
            var count = keys.Count;

            LogHelper.Info($"RemoveWidgets -> count={count}");
            // Each key is removed separately, with its own events and named range cleanup; unknown
            // keys are skipped by RemoveWidget.
            foreach (var key in keys)
                RemoveWidget(context, key);
        }

        public void RemoveFunctionById(ICallContext context, int id)
        {
            LogHelper.Info($"RemoveFunctionById -> id={id}");
            // Only new-formula widgets of the caller's file with that schema id are removed.
            foreach (var widget in GetFunctionsForSchemaId(context.FilePath, id))
                RemoveWidget(context, widget.Key);
        }

        public void RemoveTableById(ICallContext context, int id)
        {
            LogHelper.Info($"RemoveTableById -> id={id}");
            // Only new-table widgets of the caller's file with that schema id are removed.
            foreach (var widget in GetTablesForSchemaId(context.FilePath, id))
                RemoveWidget(context, widget.Key);
        }

        public Filter GetFilterById(int filterId)
        {
            // search all widgets for filter id
            foreach (var widget in Values.Where(a => a.Schema != null))
            {
                var filter = widget.Schema.GetFilterById(filterId);
                if (filter != null)
                    return filter;
            }

            return null;
        }

        /// <summary>
        /// Every widget's config, including those made only in memory and any null configs.
        /// </summary>
        public WidgetConfigs AllConfigs => new WidgetConfigs(this.Select(a => a.Value.Config));

        /// <summary>The in-memory widgets a formula called: the ones a save stores.</summary>
        /// <summary>The configs the workbook stores: widgets made only in memory are left out.</summary>
        public WidgetConfigs RegistryConfigs => new WidgetConfigs(Values.Where(w => w != null && !w.OnlyInMemory && w.Config != null).Select(w => w.Config));

        /// <summary>
        /// Widgets that live only in memory yet were called by a formula.
        /// </summary>
        public Widgets CalledOnlyInMemory => new Widgets(Values.Where(w => w != null && w.OnlyInMemory && w.CalledByFormula)) { Ctrl = Ctrl };

        /// <summary>
        /// Sets the same flag on every widget, used to mark a refresh in progress.
        /// </summary>
        public void SetIsRefreshing(bool isRefreshing)
        {
            foreach (var widget in Values)
                widget.IsRefreshing = isRefreshing;
        }

        public void SetIsNewVersion(bool isNewVersion)
        {
            foreach (var widget in Values)
                widget.IsNewVersion = isNewVersion;
        }

        public async Task<bool> UpdateTableFromServer(ICallContext context, int id)
        {
            try
            {
                LogHelper.Info($"UpdateTableFromServer {context.FilePath}, id={id}");

                // get the widget that needs to be updated
                var widget = Ctrl.WP.Widgets.For(context).GetTablesForSchemaId(context.FilePath, id);
                if (widget.Count != 1)
                {
                    LogHelper.Error($"Error getting table for {id}. Got {widget.Count} results.");
                    return false;
                }
                // get the schema for this widget
                widget.FirstWidget().Schema = await Ctrl.WP.TryReloadSchema(context, widget.FirstWidget(),
                    widget.FirstWidget().Kind);
                widget.FirstWidget().Config.WidgetName = widget.FirstWidget().SchemaName;

                // get all the widgets that could be effected by this change
                widget = GetWidgetsByFileName(context.FilePath);
                // save the config with the changes
                Ctrl.DataStorage.SaveWidgetConfigs(context.RunningApp.Document, widget.AllConfigs, true);

                return true;
            }
            catch (Exception e)
            {
                // Any failure, including in reload or save, is logged and reported as false
                // instead of thrown.
                e.LogExceptionError("UpdateTableFromServer");
            }

            return false;
        }

        public async Task<bool> UpdateFunctionFromServer(ICallContext context, int id)
        {
            try
            {
                LogHelper.Info($"UpdateFunctionFromServer {context.FilePath}, id={id}");

                // get the widget that needs to be updated
                var widget = Ctrl.WP.Widgets.For(context).GetFunctionById(id);

                // save name so we can rename old name
                var oldName = widget.SchemaName;
                // get the schema for this widget
                widget.Schema = await Ctrl.WP
                    .TryReloadSchema(context, widget, widget.Kind);

                widget.Config.WidgetName = widget.SchemaName;

                // back on UI thread to do renames/writeback
                await Ctrl.WP.UiContext.SynchronizationContext;

                // rename the named range for this to the new name
                LogHelper.Info($"Renaming the named range. {context.FilePath}, id={id}");
                // The named range is renamed from the old schema name to the new one.
                context.RunningApp.App.AsExcelApp()
                    .SafeRenameNamedRange(oldName, widget.SchemaName);

                var widgets = GetWidgetsByFileName(context.FilePath);
                // Saves the configs of every widget in the file, as the table update does.
                Ctrl.DataStorage.SaveWidgetConfigs(context.RunningApp.Document, widgets.AllConfigs, true);

                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionError("UpdateFunctionFromServer");
            }

            return false;
        }

        public void CleanAccumulatedMissingData()
        {
            LogHelper.Info("CleanAccumulatedMissingData");
            // Only the accumulated missing keys are cleared; the current pass's missing values
            // stay.
            foreach (var widget in Values)
                this[widget.Key].AccumulatedMissingKeys.Clear();
        }

        /// <summary>
        /// Drops the values fetched so far, so the next refresh asks the server for all of them again.
        /// </summary>
        public void InvalidateAccumulatedServerData()
        {
            // Both data maps and the accumulated missing keys are cleared, so nothing marks a
            // value as fetched or pending and the next refresh asks for all of them.
            foreach (var widget in Values)
            {
                widget.FlatData.Clear();
                widget.FlatDataNew.Clear();
                widget.AccumulatedMissingKeys.Clear();
            }
        }
    }
}
