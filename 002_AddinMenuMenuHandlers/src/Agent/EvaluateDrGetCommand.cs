// =============================================================================
// Purpose:     agent.evaluate_drget — test a formula/cell for a loaded DR.GET function.
//
// Mode A — formula-tester (FunctionName + FieldName + RowMember + optional dim):
// synthesizes the DR.GET formula, resolves the named function's widget, and reads
// the widget's FlatData cache for that (FieldName,RowMember,dim) line — fetching
// from the server (via the widget's own RequestDataQueries) only on a cache miss.
// Without a widget provider, the formula is evaluated by Excel instead.
//
// Mode B — live metric cell (CellAddress, no FunctionName): evaluates the current
// cell's value through MetricCellEvaluation, taking the metric widget's recorded
// failures and the cell's recorded data error into account.
// =============================================================================

using AddinInterfaces;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using AddinAPI;
using AddinAPI.CommonTasks;
using AddinManagers;
using Talvezo.DotNet.Models;
using Talvezo.DotNet.Utils.IO;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RangeExtensions = ExcelExtensions.RangeExtensions;

namespace AddinMenu.MenuHandlers.Agent
{
    [MenuHandler(Names = new[] { "agent.evaluate_drget" })]
    public class EvaluateDrGetCommand : MenuHandlerBase
    {
        public override System.Drawing.Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return "agent.evaluate_drget";
        }

        public override Task Do(ICallContext context)
        {

            // Mode B: a cell address, no synthesized function → the LIVE
            // metric cell's value.
            if (string.IsNullOrWhiteSpace(AgentParams.Optional(context, "functionName", null))
                && !string.IsNullOrWhiteSpace(AgentParams.Optional(context, "cellAddress", null)))
            {
                return DoMetricCellAsync(context);
            }

            // Mode A: the formula API.
            string functionName = AgentParams.Required(context, "functionName");
            string fieldName = AgentParams.Required(context, "fieldName");
            string rowMember = AgentParams.Required(context, "rowMember");
            string dimField = AgentParams.Optional(context, "dimField", null);
            string dimValue = AgentParams.Optional(context, "dimValue", null);

            string formula = BuildFormula(functionName, fieldName, rowMember, dimField, dimValue);

            // Without WP there is no widget cache to read, so Excel evaluates the synthesized
            // formula. That result never sets dataNotLoaded to true.
            if (Ctrl?.WP == null)
            {
                DoFallback(context, formula, functionName, fieldName, rowMember, dimField, dimValue);
                return Task.CompletedTask;
            }

            return DoAsync(context, formula, functionName, fieldName, rowMember, dimField, dimValue);
        }

        // ── Mode B: one LIVE metric cell's normalized value + error ──────────

        private async Task DoMetricCellAsync(ICallContext context)
        {
            object rawCell = context.RunningApp?.Cell;
            Range cell = rawCell as Range;
            string formula = cell?.TryGetFormula();
            object rowValue = null;
            // Reading Value2 can throw a COMException. The value is then left null and Evaluate
            // still runs.
            try { rowValue = cell?.Value2; }
            catch (System.Runtime.InteropServices.COMException ex) { LogHelper.Warn($"[evaluate_drget] reading the cell failed: {ex.GetType().Name}"); }

            string upstreamCode = null;
            string cellErrorCode = null;
            string typedError = null;
            // The metric cell's own query + its row-member queries, taken from the
            // metric widget that hosts this cell.
            if (cell != null && Ctrl?.AddinTasks != null && MetricFunctions.CallsMetric(formula))
            {
                var metricWidgets = Ctrl.AddinTasks.GetCurrentWidgets(context.FilePath, cell, 10, true)?.WidgetsWrap;
                var metric = metricWidgets?.FirstOrDefault(w => w.Widget?.Config != null && WidgetHelpers.IsMetric(w.Widget.Config))?.Widget;
                IReadOnlyCollection<string> keys = metric == null
                    ? Array.Empty<string>()
                    : await CaptureClientKeysAsync(context, metric, cell);

                var failures = metric == null
                    ? new List<FetchFailure>()
                    : MetricCellEvaluation.FailuresOf(metric.FailedQueries, keys);
                // Widget-wide metric failure first, then the failures of the
                // cell's own queries.
                upstreamCode = metric?.MetricErrorCode ?? MetricCellEvaluation.FailedQueryErrorCode(failures);
                typedError = MetricCellEvaluation.FailedQueryRejection(failures);

                // The cell's own recorded data error, matched by its location.
                string currentLocation = "[" + FilesUtils.GetFileNameOnly(context.FilePath) + "]" + cell.TryGetParentSheetName() + "!" + cell.TryGetAddress();
                string recoveredCode = MetricCellEvaluation.CellErrorCode(Ctrl.DataErrorsAPI?.Get(context.FilePath)?.Values, currentLocation);
                cellErrorCode = MetricCellEvaluation.LiveCellErrorCode(recoveredCode, metric, keys);
            }

            var outcome = MetricCellEvaluation.Evaluate(formula, rowValue, upstreamCode, cellErrorCode, typedError);

            context.Agent.Result = new
            {
                cell = "cell",
                worksheet = cell?.Worksheet?.Name,
                cell_address = cell?.TryGetAddress(),
                formula = formula,
                value = outcome.Value,
                error = outcome.Error,
                error_code = outcome.ErrorCode,
                dataNotLoaded = false
            };
        }

        // Client keys of the cell's metric queries, captured through the
        // drill-down parameter builder.
        private async Task<IReadOnlyCollection<string>> CaptureClientKeysAsync(ICallContext context, Widget metric, Range cell)
        {
            // With no failed queries and no row errors there is nothing to match, so the
            // drill-down capture and its COM work are skipped.
            if (metric.FailedQueries.IsEmpty && metric.MetricRowErrors.Count == 0)
                return Array.Empty<string>();
            if (Ctrl?.Functions == null) return Array.Empty<string>();
            try
            {
                var capture = new BuildDrillDownParams(metric, Ctrl.Functions)
                {
                    Cells = new List<Range> { cell }
                };
                // A false result from Run yields no keys, so no query failures are attributed to
                // the cell.
                if (!await capture.Run(context)) return Array.Empty<string>();
                return capture.TestQueries.Keys.ToList();
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                LogHelper.Warn($"[evaluate_drget] capturing the cell's metric query failed: {ex.GetType().Name}");
                return Array.Empty<string>();
            }
        }

        // ── Mode A: DEBUG a synthesized DR.GET value (no reference cell logic) ─

        private async Task DoAsync(
            ICallContext context,
            string formula,
            string functionName, string fieldName, string rowMember, string dimField, string dimValue)
        {
            LogHelper.Info($"[evaluate_drget] START functionName={functionName} fieldName={fieldName} rowMember={rowMember} dimField={dimField} dimValue={dimValue}");
            // The document is cast to Workbook with no check, so a non-workbook document throws
            // here.
            var wb = (Workbook)context.RunningApp.Document;
            Widget widget = ResolveWidget(wb, context, functionName);

            if (widget == null)
            {
                LogHelper.Info($"[evaluate_drget] Widget '{functionName}' not resolved — returning error");
                context.Agent.Result = new
                {
                    function_name = functionName,
                    field_name = fieldName,
                    row_member = rowMember,
                    dim_field = dimField,
                    dim_value = dimValue,
                    formula = formula,
                    value = (object)null,
                    error = $"Widget not found: '{functionName}'",
                    dataNotLoaded = false
                };
                return;
            }

            // Read the line from this widget's accumulated server flat data.
            object value = ReadFromFlatData(widget.AccumulatedServerFlatData, fieldName, rowMember, dimField, dimValue);
            LogHelper.Info($"[evaluate_drget] Cache lookup: raw={value?.GetType().Name}:{value}");

            // Only null means a miss. A cached "Missing" string or an int error code counts as a
            // hit, so it is interpreted as it stands and never refetched.
            if (value == null)
            {
                // Cache miss → fetch THIS function's data via the widget's own query path.
                LogHelper.Info($"[evaluate_drget] Cache miss — fetching widget key={widget.Key}");

                // Temporarily set RequestDataQueries to just this line, restoring after.
                var savedQueries = new FunctionDataQueries(widget.RequestDataQueries);
                string clientKey = BuildClientKey(fieldName, dimField);
                // RequestDataQueries is narrowed to this one line so the fetch asks only for it;
                // the copy taken above is put back in the finally block, so the widget's own
                // queries survive a throw or an early return.
                widget.RequestDataQueries.Clear();
                widget.RequestDataQueries.AddFromParams(clientKey, BuildQueryParams(fieldName, rowMember, dimField, dimValue), string.Empty, DataProcessingExtensions.DefaultAgg);

                WidgetProcessedData result;
                try
                {
                    // Direct per-widget fetch.
                    result = await Ctrl.WP.GetWidgetData(context, widget, FunctionFetchScope.Test);
                    if (result != null)
                        widget.BuildFlatData(context, result, false);
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"[evaluate_drget] GetWidgetData threw: {ex.Message}");
                    context.Agent.Result = new
                    {
                        function_name = functionName,
                        field_name = fieldName,
                        row_member = rowMember,
                        dim_field = dimField,
                        dim_value = dimValue,
                        formula = formula,
                        value = (object)null,
                        error = $"Data fetch failed: {ex.Message}",
                        dataNotLoaded = true
                    };
                    return;
                }
                finally
                {
                    // The restore runs even when the fetch threw and the catch has already set the
                    // result, so the widget never keeps the one-line query set.
                    widget.RequestDataQueries.Clear();
                    foreach (var kvp in savedQueries)
                        widget.RequestDataQueries[kvp.Key] = kvp.Value;
                }

                // Re-read from the fetched accumulated server flat data.
                value = ReadFromFlatData(result?.AccumulatedServerFlatData, fieldName, rowMember, dimField, dimValue);
                LogHelper.Info($"[evaluate_drget] FlatData result after fetch: raw={value?.GetType().Name}:{value}");
            }

            (object value, string error, bool dnl) interpreted = InterpretRaw(value);
            object resultValue = interpreted.value;
            string error = interpreted.error;
            bool dataNotLoaded = interpreted.dnl;

            LogHelper.Info($"[evaluate_drget] Result: value={resultValue} error={error} dataNotLoaded={dataNotLoaded}");

            context.Agent.Result = new
            {
                function_name = functionName,
                field_name = fieldName,
                row_member = rowMember,
                dim_field = dimField,
                dim_value = dimValue,
                formula = formula,
                value = resultValue,
                error = error,
                dataNotLoaded = dataNotLoaded
            };
        }

        // Excel fallback when no widget provider is available (no WP).
        private static void DoFallback(
            ICallContext context,
            string formula,
            string functionName, string fieldName, string rowMember, string dimField, string dimValue)
        {
            var wb = (Workbook)context.RunningApp.Document;
            object value;
            string error;
            try
            {
                value = wb.Application.Evaluate(formula);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                context.Agent.Result = new
                {
                    function_name = functionName,
                    field_name = fieldName,
                    row_member = rowMember,
                    dim_field = dimField,
                    dim_value = dimValue,
                    formula = formula,
                    value = (object)null,
                    error = $"Excel evaluation failed: {ex.Message}",
                    error_code = ex.ErrorCode
                };
                return;
            }
            (object value, string error) formatted = FormatResult(value);
            value = formatted.value;
            error = formatted.error;

            context.Agent.Result = new
            {
                function_name = functionName,
                field_name = fieldName,
                row_member = rowMember,
                dim_field = dimField,
                dim_value = dimValue,
                formula = formula,
                value = value,
                error = error,
                dataNotLoaded = false
            };
        }

        // ── Widget resolution ────────────────────────────────

        private Widget ResolveWidget(Workbook wb, ICallContext context, string functionName)
        {
            LogHelper.Info($"[evaluate_drget] ResolveWidget: functionName={functionName} context.FilePath={context.FilePath} wb.FullName={wb.FullName}");

            // Approach 1: resolve via the workbook's named range → widget key.
            Name nameObj = wb.TryGetNamedValue(functionName);
            LogHelper.Info($"[evaluate_drget] ResolveWidget: nameObj={(nameObj == null ? "null" : nameObj.Value)}");
            if (nameObj != null)
            {
                try
                {
                    // Any exception while decoding the name or looking up by key is only logged,
                    // and resolution falls back to a lookup by function name.
                    string widgetKey = WidgetBaseInfo.GetWidgetKeyFromNameRangeFunctionValue(nameObj.Value);
                    LogHelper.Info($"[evaluate_drget] ResolveWidget: widgetKey='{widgetKey}'");
                    if (!string.IsNullOrWhiteSpace(widgetKey))
                    {
                        // Widgets are looked up by the call context first, then by the workbook's
                        // full name.
                        var w = Ctrl.WP.Widgets.For(context).GetFunctionByKey(widgetKey)
                             ?? Ctrl.WP.Widgets.For(wb.FullName).GetFunctionByKey(widgetKey);
                        if (w != null)
                        {
                            LogHelper.Info("[evaluate_drget] ResolveWidget: found by key");
                            return w;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"[evaluate_drget] ResolveWidget: named-range lookup threw: {ex.Message}");
                }
            }

            // Approach 2: by function name.
            var byName = Ctrl.WP.Widgets.For(context).GetFunctionByName(functionName)
                      ?? Ctrl.WP.Widgets.For(wb.FullName).GetFunctionByName(functionName);
            LogHelper.Info($"[evaluate_drget] ResolveWidget: byName={(byName == null ? "null" : byName.Key)}");
            return byName;
        }

        // ── DR.GET formula synthesis ─────────────────────────

        private static string BuildFormula(string functionName, string fieldName, string rowMember, string dimField, string dimValue)
        {
            // functionName bare (no quotes): the formula references the loaded
            // function BY NAME.
            var parts = new System.Text.StringBuilder("=DR.GET(");
            // The function name is appended as it stands, without quoting or escaping. A name with
            // commas or quotes will change the formula's argument list.
            parts.Append(functionName);
            parts.Append(',').Append(Quote(fieldName));
            parts.Append(',').Append(Quote(rowMember));
            // The dim pair is added only with a non-blank dimField. A null dimValue then becomes
            // an empty quoted argument, for example =DR.GET(F,"Sales","2024","Region","").
            if (!string.IsNullOrWhiteSpace(dimField))
            {
                parts.Append(',').Append(Quote(dimField));
                parts.Append(',').Append(Quote(dimValue ?? string.Empty));
            }
            parts.Append(')');
            return parts.ToString();
        }

        private static string Quote(string s)
        {
            // Embedded quotes are doubled as Excel string syntax requires, so a"b becomes "a""b".
            return "\"" + (s ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        // ── Classification helpers ───────────────────────────

        // Interpret a raw cached value. "Missing" means the data isn't loaded yet;
        // an int is an Excel error code for the queried line; otherwise it's a value.
        private static (object value, string error, bool dataNotLoaded) InterpretRaw(object raw)
        {
            if (raw == null)
                return (null, null, false);

            // "Missing" is compared ordinally, so any other casing passes through as an ordinary
            // string value.
            if (raw is string s && string.Equals(s, "Missing", StringComparison.Ordinal))
                return (null, null, true);

            // Only a boxed int counts as an error code. A double with the same number is returned
            // as a value.
            if (raw is int code)
                return (null, ExcelErrorName(code), false);

            return (raw, null, false);
        }

        // An int from Excel evaluation is an error code; otherwise it's a value.
        private static (object value, string error) FormatResult(object raw)
        {
            if (raw == null)
                return (null, null);

            if (raw is int code)
                return (null, ExcelErrorName(code));

            return (raw, null);
        }

        // ── FlatData cache read ─────

        // clientKey = sorted field names + default agg
        private static string BuildClientKey(string fieldName, string dimField)
        {
            string[] parts = !string.IsNullOrWhiteSpace(dimField)
                ? new[] { StripBrackets(fieldName), StripBrackets(dimField) }
                : new[] { StripBrackets(fieldName) };
            // This sort has no rule for empty names, unlike the one in ReadFromFlatData. The two
            // keys agree only when both names are non-empty; if they differ, the fetched line may
            // sit under a key the re-read does not look up.
            Array.Sort(parts, StringComparer.InvariantCultureIgnoreCase);
            return string.Join(NewFunctionHelpers.Sep, parts) + NewFunctionHelpers.Sep + DataProcessingExtensions.DefaultAgg;
        }

        // Query parameters: field name → row member, plus the optional dim pair.
        private static List<KeyValuePair<string, object>> BuildQueryParams(string fieldName, string rowMember, string dimField, string dimValue)
        {
            var pairs = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>(StripBrackets(fieldName), rowMember ?? string.Empty) };
            if (!string.IsNullOrWhiteSpace(dimField))
                pairs.Add(new KeyValuePair<string, object>(StripBrackets(dimField), dimValue ?? string.Empty));
            return pairs;
        }

        // Read the value for a (fieldName, rowMember, dimField=dimValue) line from a
        // widget's flat data cache: clientKey selects the entry, valKey the row.
        private static object ReadFromFlatData(NewFunctionData flatData, string fieldName, string rowMember, string dimField, string dimValue)
        {
            if (flatData == null)
                return null;

            bool hasDim = !string.IsNullOrWhiteSpace(dimField);
            string[] pairs = hasDim
                ? new[] { StripBrackets(fieldName), StripBrackets(dimField) }
                : new[] { StripBrackets(fieldName) };
            object[] vals = hasDim
                ? new object[] { rowMember ?? string.Empty, dimValue ?? string.Empty }
                : new object[] { rowMember ?? string.Empty };

            // Sort pairs and move values along, empty names to the end.
            Array.Sort(pairs, vals, Comparer<string>.Create((x, y) =>
            {
                bool xEmpty = string.IsNullOrWhiteSpace(x);
                bool yEmpty = string.IsNullOrWhiteSpace(y);
                if (xEmpty)
                    return yEmpty ? 0 : 1;
                if (yEmpty)
                    return -1;
                return string.Compare(x, y, StringComparison.InvariantCultureIgnoreCase);
            }));
            // The client key joins the sorted names and the default aggregation with Sep, for
            // example "Region" Sep "Year" Sep DefaultAgg. The value key joins the values in that
            // same order, without the aggregation.
            string cacheClientKey = string.Join(NewFunctionHelpers.Sep, pairs) + NewFunctionHelpers.Sep + DataProcessingExtensions.DefaultAgg;
            string cacheValKey = string.Join(NewFunctionHelpers.Sep, vals.Select(v => v?.ToString() ?? string.Empty));

            LogHelper.Info($"[evaluate_drget] FlatData lookup: clientKey='{cacheClientKey}' valKey='{cacheValKey}' entries={flatData.Count}");

            if (!flatData.TryGetValue(cacheClientKey, out FlatDataCaseSensitive records))
                return null;
            if (!records.TryGetValue(cacheValKey, out object value))
                return null;

            // DBNull reads as 0.
            return value is DBNull ? (object)0d : value;
        }

        // Strip surrounding brackets from a field name.
        private static string StripBrackets(string s)
        {
            // A null input returns an empty string. A one-character input is returned unchanged,
            // so "[" stays "[".
            if (s == null || s.Length < 2)
                return s ?? string.Empty;
            if (s[0] == '[' && s[s.Length - 1] == ']')
                return s.Substring(1, s.Length - 2);
            return s;
        }

        // Excel error codes on a queried line.
        private static string ExcelErrorName(int code)
        {
            // Any code not listed still gives a name that starts with '#', carrying the number,
            // for example 2040 gives "#ERROR(2040)".
            switch (code)
            {
                case 2000: return "#NULL!";
                case 2007: return "#DIV/0!";
                case 2015: return "#VALUE!";
                case 2023: return "#REF!";
                case 2029: return "#NAME?";
                case 2036: return "#NUM!";
                case 2042: return "#N/A";
                default:   return $"#ERROR({code})";
            }
        }
    }
}
