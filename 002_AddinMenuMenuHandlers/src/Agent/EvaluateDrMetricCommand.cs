using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.AgentChannels.Models;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using Talvezo.DotNet.ServerModels;
using DotNetUtils;
using ExcelExtensions.FeatureFlags;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Evaluates one metric, by id or by its formula name, for explicit dimension and time coordinates.
    /// </summary>
    [MenuHandler(Names = new[] { CommandName })]
    public class EvaluateDrMetricCommand : MenuHandlerBase
    {
        /// <summary>The agent command name.</summary>
        public const string CommandName = "agent.evaluate_drmetric";

        /// <summary>The query key the metric is fetched under.</summary>
        internal const string ClientKey = "agent_evaluate_drmetric";

        /// <summary>The most conditions a metric call accepts.</summary>
        internal const int MaxConditions = 29;

        /// <summary>The error answered when the command runs with the metrics flag off.</summary>
        internal const string MetricsDisabledError = "metrics in Excel are not enabled for this account";

        /// <summary>
        /// The error answered when the catalog is unreadable.  An unavailable catalog is not a missing metric.
        /// </summary>
        internal const string CatalogUnavailableError = "could not fetch the metric catalog; retry, this does not mean the metric does not exist";

        /// <summary>The value answered when the metric has no value for the call.</summary>
        private const double DrFunctionsZero = 0D;

        /// <summary>The error code of a metric that could not be found.</summary>
        internal const string MetricNotFoundCode = "METRIC_NOT_FOUND";

        /// <summary>The Excel #N/A error value the metric cell is evaluated with on failure.</summary>
        private const int ExcelErrorNa = -2146826246;

        #region Menu registration

        /// <summary>
        /// There is no bitmap; the command is not rendered in a command bar.
        /// </summary>
        public override Bitmap GetBitmap(ICallContext context) => null;

        /// <summary>The same command name used at registration.</summary>
        public override string GetLabel(ICallContext context) => CommandName;

        #endregion

        #region Execute

        /// <summary>
        /// Validates the arguments, resolves the metric, fetches it through a throwaway metric widget and
        /// evaluates the response through <see cref="MetricCellEvaluation"/>.
        /// </summary>
        public override async Task Do(ICallContext context)
        {
            // Validate everything up to the flag check: a malformed call answers its error even when the
            // switch is off.
            int? metricId = OptionalMetricId(context);
            string metricName = AgentParams.Optional(context, "metricName")?.Trim();
            if (metricId == null && string.IsNullOrEmpty(metricName))
            {
                throw new AgentRequiredParamException("metricId", "pass metricId (from agent.list_metrics) or metricName (its tokenName)");
            }

            string timeFrameName = null;
            string timeFrame = AgentParams.Optional(context, "timeFrame");
            if (!MetricCallRequest.TryParseTimeFrame(timeFrame, ref timeFrameName))
            {
                throw new AgentRequiredParamException("timeFrame", "expected one of " + string.Join(", ", MetricCallRequest.TimeFrameNames) + ", got '" + timeFrame + "'");
            }

            string date = AgentParams.Optional(context, "date");
            string dateFrom = AgentParams.Optional(context, "dateFrom");
            string dateTo = AgentParams.Optional(context, "dateTo");
            // Both range ends must be given, or neither. Exactly one is refused, and the message
            // names the missing end.
            if (string.IsNullOrWhiteSpace(dateFrom) != string.IsNullOrWhiteSpace(dateTo))
            {
                throw new AgentRequiredParamException(string.IsNullOrWhiteSpace(dateFrom) ? "dateFrom" : "dateTo", "a date range needs both dateFrom and dateTo");
            }

            string scenario = AgentParams.Optional(context, "scenario");
            string conditionsRaw = AgentParams.Optional(context, "conditions");
            List<KeyValuePair<string, string>> conditions = ParseConditions(conditionsRaw);
            // More conditions than MaxConditions are refused before any fetch. For example, 30
            // pairs fail here.
            if (conditions.Count > MaxConditions)
            {
                throw new AgentRequiredParamException("conditions", "a metric call takes at most " + MaxConditions + " conditions");
            }

            // The flag is read here, per call.
            if (!MetricFeatureFlags.IsExcelFunctionsEnabled)
            {
                context.Agent.Result = Answer(metricId, metricName, null, timeFrameName, null, null, MetricsDisabledError, null);
                return;
            }

            // ConfigureAwait(true) returns to the captured context after the await. The later
            // widget and context work is done on the same thread the call started on.
            ResolvedMetric resolved = await ResolveAsync(context, metricId, metricName).ConfigureAwait(true);
            if (resolved.Error != null)
            {
                context.Agent.Result = Answer(metricId, metricName, null, timeFrameName, null, null, resolved.Error, resolved.ErrorCode);
                return;
            }

            // Without a token, the request is built from a "metric_" + id reference. Line 139 then
            // answers with a null formula, since that reference is not a name a formula uses.
            MetricCallRequest request = MetricCallRequest.Build(resolved.Token ?? ("metric_" + resolved.Id), timeFrame, date, dateFrom, dateTo, scenario, conditions);
            Widget metric = ThrowawayMetric(context.FilePath, resolved);

            // The same parameter pairs the Excel function passes, so the query an agent call produces is
            // the query the function produces.
            FunctionCallParams call = new FunctionCallParams();
            call.InitDetached(request.AggType, metric, request.Pairs);

            Evaluation evaluation = await EvaluateAsync(context, metric, call, request.Formula).ConfigureAwait(true);
            LogHelper.Info($"[evaluate_drmetric] metric id={resolved.Id} timeFrame={request.TimeFrameName} errorCode={evaluation.ErrorCode ?? "none"}");
            // The source reference is attached only when there is no error and there is a metric
            // id; Answer applies that rule.
            context.Agent.Result = Answer(resolved.Id, resolved.Name, resolved.Token, request.TimeFrameName, resolved.Token == null ? null : request.Formula, evaluation.Value, evaluation.Error, evaluation.ErrorCode, evaluation.NoData);
        }

        /// <summary>
        /// Runs the metric through the host's own fetch: the command's query under <see cref="ClientKey"/>,
        /// the shared <c>GetWidgetData</c>, and the widget response read through
        /// <see cref="MetricCellEvaluation"/>.
        /// </summary>
        private async Task<Evaluation> EvaluateAsync(ICallContext context, Widget metric, FunctionCallParams call, string formula)
        {
            // A call-parameter error ends the evaluation before any query is added or fetched.
            string callError = FunctionParamRules.MetricErrorCode(call.CallError);
            if (callError != null)
            {
                return Failed(formula, metricCode: null, callCode: callError, rejection: null);
            }

            // The query is registered under ClientKey. FailuresOf, ReadRowErrorCode and ReadValue
            // all look the results up by that same key.
            metric.RequestDataQueries.AddFromParams(ClientKey, call.StructuresQueryParams, null, call.AggType);

            WidgetProcessedData processed;
            try
            {
                processed = await Ctrl.WP.GetWidgetData(context, metric).ConfigureAwait(true);
                if (processed != null)
                {
                    // Flat data is built only for a non-null response. A null response becomes
                    // INTERNAL_ERROR below.
                    metric.BuildFlatData(context, processed, withRefresh: false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than turned into an error answer.
                throw;
            }
            catch (Exception ex)
            {
                // Only the exception type and stack trace are logged.
                LogHelper.Warn($"[evaluate_drmetric] fetch failed: {ex.GetType().Name} StackTrace={ex.StackTrace}");
                // The generic internal error: a transport exception's detail must not reach a caller.
                return Failed(formula, "INTERNAL_ERROR", null, null);
            }

            // Any failed block under the client key fails the call.
            List<FetchFailure> failures = MetricCellEvaluation.FailuresOf(metric.FailedQueries, new[] { ClientKey });
            // Which failure code wins: the widget's own metric error code, then a failed query's
            // code, then INTERNAL_ERROR when the fetch returned nothing. A rejection is read only
            // when no code was found.
            string metricCode = metric.MetricErrorCode ?? MetricCellEvaluation.FailedQueryErrorCode(failures) ?? (processed == null ? "INTERNAL_ERROR" : null);
            string rejection = metricCode == null ? MetricCellEvaluation.FailedQueryRejection(failures) : null;
            if (metricCode != null || rejection != null || failures.Count > 0)
            {
                // A failure with neither a code nor a rejection falls back to INTERNAL_ERROR, so
                // the failed evaluation always carries something to report.
                return Failed(formula, metricCode ?? (rejection == null ? "INTERNAL_ERROR" : null), null, rejection);
            }

            // A per-row failure names the coordinate it refers to, so it is looked up under the exact
            // coordinate the call queried.
            string rowErrorCode = ReadRowErrorCode(metric, valueKey: ValueKey(call));
            if (rowErrorCode != null)
            {
                return Failed(formula, MetricErrorCatalog.RowEntryCode(rowErrorCode), null, null);
            }

            (object value, bool noData) = ReadValue(metric.AccumulatedServerFlatData, ValueKey(call), exactKeyOnly: metric.MetricRowErrors.ContainsKey(ClientKey));
            return new Evaluation { Value = value, NoData = noData };
        }

        /// <summary>
        /// The per-row failure a metric response carries for the call's coordinate, or null when the block
        /// did not name one.  The expected coordinate's entry always wins; otherwise a lone entry is taken
        /// only when the block carried no data.
        /// </summary>
        internal static string ReadRowErrorCode(Widget metric, string valueKey)
        {
            if (metric == null || !metric.MetricRowErrors.TryGetValue(ClientKey, out IReadOnlyDictionary<string, string> rowErrors) || rowErrors == null || rowErrors.Count == 0)
            {
                return null;
            }

            // A null key is looked up as the empty string so TryGetValue does not throw.
            if (rowErrors.TryGetValue(valueKey ?? string.Empty, out string code))
            {
                return code;
            }

            bool withData = metric.AccumulatedServerFlatData != null
                && metric.AccumulatedServerFlatData.TryGetValue(ClientKey, out FlatDataCaseSensitive flat)
                && flat != null
                && flat.Count > 0;
            // A lone row error is credited to this call only when the block returned no data. If
            // any values came back, the error belongs to some other coordinate.
            return !withData && rowErrors.Count == 1 ? rowErrors.Values.First() : null;
        }

        /// <summary>The unsuccessful evaluation of a metric call, with the Excel #N/A sentence.</summary>
        private static Evaluation Failed(string formula, string metricCode, string callCode, string rejection)
        {
            MetricCellEvaluation cell = MetricCellEvaluation.Evaluate(formula, ExcelErrorNa, metricCode, callCode, rejection);
            return new Evaluation { Error = cell.Error, ErrorCode = cell.ErrorCode };
        }

        /// <summary>
        /// Reads the metric's value for one call: a single value under the client key is used regardless
        /// of its key, otherwise the value under the call's key.  A missing key or an absent block answers
        /// zero with no data; a null value answers zero.
        /// </summary>
        /// <param name="exactKeyOnly">
        /// When set, the single-value shortcut is not taken and only the call's own key is read.
        /// </param>
        internal static (object Value, bool NoData) ReadValue(NewFunctionData flatData, string valueKey, bool exactKeyOnly = false)
        {
            if (flatData == null || !flatData.TryGetValue(ClientKey, out FlatDataCaseSensitive results) || results == null || results.Count == 0)
            {
                return (DrFunctionsZero, true);
            }

            object raw;
            // The lone value is used whatever its key, because a single-result block can key its
            // value differently from the key built here. For example, a key with a cleared
            // coordinate may come back as a key with a null coordinate.
            if (results.Count == 1 && !exactKeyOnly)
            {
                raw = results.Values.First();
            }
            else if (!results.TryGetValue(valueKey ?? string.Empty, out raw))
            {
                return (DrFunctionsZero, true);
            }

            // DBNull and null both answer zero but still count as data, so NoData stays false.
            // Only a missing block or key sets it.
            return (raw is DBNull || raw == null ? DrFunctionsZero : raw, false);
        }

        /// <summary>
        /// The lookup key of one call: its values in parameter order, joined with the union's separator,
        /// aggregation-only dimensions omitted.
        /// </summary>
        internal static string ValueKey(FunctionCallParams call)
        {
            List<string> parts = new List<string>();
            for (int i = 0; i < call.ParamNames.Length; i++)
            {
                string name = call.ParamNames[i];
                if (string.IsNullOrWhiteSpace(name) || NewFunctionHelpers.IsAggregationParam(name))
                {
                    continue;
                }

                // Non-string values go through ToString. A null value ends up as the Null marker
                // on the next line.
                string value = call.ParamValues[i] as string;
                if (value == null)
                {
                    value = call.ParamValues[i]?.ToString();
                }

                // A blank value is keyed as the Null marker so it matches how empty coordinates
                // are stored in the flat data.
                parts.Add(string.IsNullOrWhiteSpace(value) ? DataProcessingExtensions.Null : value);
            }

            // When every parameter is aggregation-only or has no name, the key is the all-values
            // key, not an empty string.
            return parts.Count == 0 ? NewFunctionHelpers.AllValues : string.Join(NewFunctionHelpers.Sep, parts);
        }
        #endregion

        #region Metric resolution

        /// <summary>The metric resolved for a call, with why it could not be resolved when it could not.</summary>
        internal sealed class ResolvedMetric
        {
            /// <summary>The metric's schema id.</summary>
            public int Id { get; set; }

            /// <summary>The metric's name from the catalog.</summary>
            public string Name { get; set; }

            /// <summary>The name a formula references the metric by.</summary>
            public string Token { get; set; }

            /// <summary>The catalog entry, carried on the throwaway widget the call fetches through.</summary>
            public WidgetSchema Schema { get; set; }

            /// <summary>The error a call answers when the metric could not be resolved; null when resolved.</summary>
            public string Error { get; set; }

            /// <summary>The catalog error code behind <see cref="Error"/>, when there is one.</summary>
            public string ErrorCode { get; set; }
        }

        /// <summary>The evaluation of one metric call for one set of coordinates.</summary>
        internal sealed class Evaluation
        {
            /// <summary>The answered value, or null when the call had no evaluation at all.</summary>
            public object Value { get; set; }

            /// <summary>The error the call answered with; null when evaluation produced <see cref="Value"/>.</summary>
            public string Error { get; set; }

            /// <summary>The catalog code behind <see cref="Error"/>, when there is one.</summary>
            public string ErrorCode { get; set; }

            /// <summary>True when the metric's evaluation found no data for the coordinates; <see cref="Value"/> is then 0.</summary>
            public bool NoData { get; set; }
        }

        /// <summary>
        /// Resolves the metric: the loaded widget carrying a configured name, else the metric catalog
        /// fetched by id, or in full when the metric is named.  By name, catalog names and their display
        /// forms are matched, and a name matching several metrics is refused rather than guessed.
        /// </summary>
        private async Task<ResolvedMetric> ResolveAsync(ICallContext context, int? metricId, string metricName)
        {
            Widgets loaded = Ctrl.WP?.Widgets?.For(context);
            Widget widget = metricId != null
                ? loaded?.GetWidgetByKey(WidgetBaseInfo.BuildWidgetKey(metricId.Value, 0), WidgetKind.Metric)
                : LoadedByName(loaded?.GetMetricWidgetsByFileName(context.FilePath)?.Values, metricName);
            // A loaded widget is used only when it carries a configured name. Without one,
            // resolution goes on to the catalog.
            if (widget != null && !string.IsNullOrWhiteSpace(widget.Config?.WidgetName))
            {
                return new ResolvedMetric { Id = widget.SchemaId, Name = widget.SchemaName, Token = widget.Config.WidgetName, Schema = widget.Schema };
            }

            bool catalogFailed;
            IEnumerable<WidgetSchema> metrics;
            {
                (WidgetSchemas schemas, MultiParamResultHttp outcome) = await Ctrl.FunctionsAPI.GetMetricsQuietly(context, metricId == null ? null : new List<int> { metricId.Value }).ConfigureAwait(true);
                catalogFailed = schemas == null || outcome == null || !outcome.Success;
                metrics = catalogFailed ? null : schemas;
            }
            // This only matches by id. With a name alone, schema stays null here and is chosen by
            // name further down.
            WidgetSchema schema = catalogFailed ? null : metrics?.FirstOrDefault(s => s != null && metricId != null && s.Id == metricId.Value);
            // When the catalog has no entry for the id, or could not be read, the metric is still
            // evaluated by id, with no name, token or schema.
            if (metricId != null && schema == null)
            {
                // The metric is evaluated by its id alone.
                return new ResolvedMetric { Id = metricId.Value };
            }

            if (metricId == null)
            {
                if (catalogFailed)
                {
                    // The metric may well exist; only the catalog read failed.
                    return new ResolvedMetric { Error = CatalogUnavailableError };
                }

                List<WidgetSchema> matching = (metrics ?? Enumerable.Empty<WidgetSchema>())
                    .Where(m => m != null && (MetricNameToken.SameName(MetricNameToken.FromDisplayName(m.Name), metricName) || MetricNameToken.SameName(m.Name, metricName)))
                    .ToList();
                // Several matches are refused and the ids are listed, so the caller can retry with
                // metricId.
                if (matching.Count > 1)
                {
                    throw new AgentRequiredParamException("metricName", "'" + metricName + "' matches several metrics (ids " + string.Join(", ", matching.Select(m => m.Id)) + "); pass metricId");
                }

                schema = matching.FirstOrDefault();
            }

            if (schema == null)
            {
                MetricErrorInfo notMetric = MetricErrorCatalog.Get("NOT_A_METRIC");
                return new ResolvedMetric { Error = "#N/A: " + notMetric.Header + " - " + notMetric.Description, ErrorCode = notMetric.Code };
            }

            // The name a formula references the metric by: its configured widget name when loaded, else the
            // catalog name converted through MetricNameToken.
            string configured = loaded?.GetWidgetByKey(WidgetBaseInfo.BuildWidgetKey(schema.Id, 0), WidgetKind.Metric)?.Config?.WidgetName;
            // When no loaded widget has a configured name, the token is derived from the catalog
            // name. A null result means the metric cannot be referenced from a formula.
            string token = !string.IsNullOrWhiteSpace(configured) ? configured : MetricNameToken.FromDisplayName(schema.Name);
            if (token == null)
            {
                return new ResolvedMetric { Error = "the metric '" + schema.Name + "' has no name a formula can use", Id = schema.Id };
            }

            return new ResolvedMetric { Id = schema.Id, Name = schema.Name, Token = token, Schema = schema };
        }

        /// <summary>
        /// The loaded metric widget a name refers to: first by its configured name, else by its schema's
        /// name or display name, keeping one widget per <see cref="WidgetBaseInfo.KeyAndType"/>.
        /// </summary>
        /// <returns>
        /// The widget, or null when none matches; several matches are refused.
        /// </returns>
        private static Widget LoadedByName(IEnumerable<Widget> metrics, string metricName)
        {
            var widgets = (metrics ?? Enumerable.Empty<Widget>()).Where(w => w != null).ToList();
            // A configured widget name wins outright, before any schema-name matching.
            Widget exact = widgets.FirstOrDefault(w => MetricNameToken.SameName(w.Config?.WidgetName, metricName));
            if (exact != null)
            {
                return exact;
            }

            List<Widget> matching = widgets
                .Where(w => w.Schema?.Name != null
                    && (MetricNameToken.SameName(w.Schema.Name, metricName) || MetricNameToken.SameName(MetricNameToken.FromDisplayName(w.Schema.Name), metricName)))
                .GroupBy(w => w.KeyAndType)
                .Select(g => g.First())
                .ToList();
            if (matching.Count > 1)
            {
                throw new AgentRequiredParamException("metricName", "'" + metricName + "' matches several metrics in this workbook (" + string.Join(", ", matching.Select(w => w.Config?.WidgetName ?? w.Key)) + "); pass metricId or the formula name");
            }

            return matching.FirstOrDefault();
        }

        /// <summary>
        /// Builds the request context for the fetch: a throwaway metric <see cref="Widget"/> carrying the
        /// resolved schema, in Metric mode with the token as its configured name and
        /// <see cref="WidgetConfig.NewFormula"/> false, keyed by the widget's own key.
        /// </summary>
        internal static Widget ThrowawayMetric(string filePath, ResolvedMetric resolved)
        {
            Widget widget = new Widget(filePath, resolved.Id, 0, WidgetKind.Metric)
            {
                Schema = resolved.Schema,
                Config = new WidgetConfig
                {
                    Metric = true,
                    NewFormula = false,
                    TableMode = false,
                    WidgetName = resolved.Token
                },
                LeavesPaneUntouched = true
            };
            // The config key must equal the widget's own key. It is set after construction because
            // the key only exists once the widget does.
            widget.Config.Key = widget.Key;
            return widget;
        }
        #endregion

        #region Parameters

        /// <summary>
        /// The concrete metric id in the input, or null when the caller named the metric by formula name.
        /// Identifiers are positive decimal integers; anything else is refused.
        /// </summary>
        private static int? OptionalMetricId(ICallContext context)
        {
            string raw = AgentParams.Optional(context, "metricId");
            // Only an absent argument means no id. An empty or blank string is parsed and refused.
            if (raw == null)
            {
                return null;
            }

            // Surrounding whitespace is allowed. Zero, negatives, decimals and overflow beyond int
            // are refused, for example "0", "-3" and "1.5".
            if (!int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) || id <= 0)
            {
                throw new AgentRequiredParamException("metricId", "expected a positive integer, got '" + raw + "'");
            }

            return id;
        }

        /// <summary>
        /// Parses the conditions argument: a flat JSON object of dimension name to value, whose values may
        /// be JSON strings, numbers, booleans or null, in input order.  Other values are refused, and so
        /// are date and scenario names, which have their own arguments.
        /// </summary>
        internal static List<KeyValuePair<string, string>> ParseConditions(string raw)
        {
            var result = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return result;
            }

            JObject conditions;
            try
            {
                // A valid JSON value that is not an object also throws JsonReaderException on
                // parsing, so it gets the same message.
                conditions = JObject.Parse(raw);
            }
            catch (JsonReaderException)
            {
                throw new AgentRequiredParamException("conditions", "expected a JSON object of dimension name to value, e.g. {\"Department\":\"Sales\"}");
            }

            foreach (JProperty property in conditions.Properties())
            {
                // Date and scenario names are refused because they travel as their own request
                // arguments.
                if (FunctionParamRules.IsScenarioParam(property.Name) || FunctionParamRules.IsDateParam(property.Name))
                {
                    throw new AgentRequiredParamException("conditions", "'" + property.Name + "' is not a dimension; pass it as date/dateFrom/dateTo or scenario");
                }

                string value;
                switch (property.Value.Type)
                {
                    case JTokenType.String:
                        value = (string)property.Value;
                        break;
                    case JTokenType.Integer:
                    case JTokenType.Float:
                        // Numbers are formatted with the invariant culture, so 1.5 stays "1.5"
                        // whatever the user's locale.
                        value = Convert.ToString(((JValue)property.Value).Value, CultureInfo.InvariantCulture);
                        break;
                    case JTokenType.Boolean:
                        // Booleans are sent as the uppercase text TRUE or FALSE.
                        value = (bool)property.Value ? "TRUE" : "FALSE";
                        break;
                    case JTokenType.Null:
                        // A dimension sent without a value names the empty entry.
                        value = string.Empty;
                        break;
                    default:
                        // Arrays, objects and other token types are refused; each dimension takes
                        // one scalar value.
                        throw new AgentRequiredParamException("conditions", "the value of '" + property.Name + "' must be one text or number");
                }

                result.Add(new KeyValuePair<string, string>(property.Name, value));
            }

            return result;
        }
        #endregion

        #region Answer

        /// <summary>
        /// The command's result: the resolved metric, the time frame the call queried, its formula, and
        /// either the value or the error.  A no-data evaluation is flagged beside the error; a successful
        /// answer with a metric id carries the metric as its source.
        /// </summary>
        private static object Answer(int? metricId, string metricName, string tokenName, string timeFrame, string formula, object value, string error, string errorCode, bool noData = false)
        {
            return new
            {
                kind = "metric",
                metricId = metricId,
                metricName = metricName,
                tokenName = tokenName,
                timeFrame = timeFrame,
                formula = formula,
                value = error == null ? value : null,
                error = error,
                errorCode = errorCode,
                noData = error == null && noData,
                sources = error == null && metricId != null
                    ? new[] { new AgentCommandSource { Type = "dr_metric_ref", MetricId = metricId, Label = tokenName } }
                    : new AgentCommandSource[0]
            };
        }
        #endregion
    }
}
