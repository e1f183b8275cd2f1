/*
 * Sends add-in telemetry over three channels: spans from an ActivitySource and metrics from a
 * Meter, both exported by OpenTelemetry SDK providers as OTLP protobuf, and log records written by
 * hand as OTLP/JSON and POSTed with one shared HttpClient. The constructor builds the identity
 * attribute list once, and that list becomes both the SDK resource and the resource block of every
 * JSON log payload. TrackRefreshSummary, TrackRefreshException and TrackTrace send their logs
 * through SendOtlpLog, while the log appender sends its batches through SendLogBatch; both build
 * their body with BuildLogsPayload. A 401 from the logs endpoint runs the unauthorized callback at
 * most once per instance. The tracking methods, SendLogBatch and Dispose catch exceptions and
 * write a TelemetryDiag warning instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Net;
using System.Net.Http;
using System.Text;
using AddinInterfaces;
using AddinInterfaces.Models.Performance;
using DotNetUtils;
using Talvezo.DotNet.Utils;
using Newtonsoft.Json;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace AddinManagers.Telemetry
{
    /// <summary>
    /// Production ITelemetryService — OpenTelemetry SDK + HTTP-protobuf OTLP exporters
    /// pointed at the credentials-supplied Groundcover endpoint.
    ///
    /// SendOtlpLog uses raw OTLP/JSON over HTTP/1.1 (instead of the OTel .NET SDK's exporter),
    /// so behavior is deterministic regardless of SDK semantics.
    /// </summary>
    // CA1031: Telemetry is best-effort — every method catches Exception and writes a TelemetryDiag breadcrumb.
    // Rethrowing would defeat the no-crash-of-VSTO-add-in invariant the design insists on.
    #pragma warning disable CA1031
    public sealed class OtelTelemetryService : ITelemetryService, IDisposable
    {
        private readonly ActivitySource _activitySource;
        private readonly Meter _meter;
        private readonly TracerProvider _tracerProvider;
        private readonly MeterProvider _meterProvider;
        private readonly Counter<long> _refreshCount;
        private readonly Histogram<double> _refreshDuration;
        private readonly HttpClient _httpClient;
        private readonly TelemetrySettings _settings;
        /// <summary>
        /// Run by RaiseUnauthorizedOnce the first time the logs endpoint answers 401; may be null.
        /// </summary>
        private readonly Action _onUnauthorized;
        /// <summary>
        /// Built once in the constructor and shared, so the SDK exporters and the JSON log payloads
        /// carry the same identity attributes.
        /// </summary>
        private readonly IReadOnlyList<KeyValuePair<string, object>> _identity;
        /// <summary>
        /// Is an int rather than a bool so that Interlocked.CompareExchange can flip it from 0 to
        /// 1; it is never reset.
        /// </summary>
        private int _unauthorizedRaised;
        private bool _disposed;

        /// <summary>
        /// Has no try/catch, so a settings.Endpoint that does not form an absolute URI once a
        /// signal path is appended makes new Uri throw out of the constructor.
        /// </summary>
        public OtelTelemetryService(
            TelemetrySettings settings,
            string serviceVersion,
            string machineId,
            string userId,
            string userEmail,
            string orgId,
            string orgName,
            string orgDomain,
            Action onUnauthorized)
        {
            _settings = settings;
            _onUnauthorized = onUnauthorized;

            _identity = TelemetryAttributes.Build(
                settings.ServiceName, serviceVersion, machineId,
                userId, userEmail,
                orgId, orgName, orgDomain,
                settings.EnvName);

            var resourceBuilder = ResourceBuilder.CreateDefault()
                .AddAttributes(_identity);

            // Comma-separated key=value form that the OTLP exporter's Headers option takes; the
            // HttpClient below sends the same three headers on log POSTs.
            var headers = $"apikey={settings.ApiKey},x-groundcover-service-name={settings.ServiceName},x-groundcover-env-name={settings.EnvName}";

            // These names must match AddSource and AddMeter below, because the providers only
            // collect spans and instruments whose source name they registered.
            _activitySource = new ActivitySource(settings.ServiceName);
            _meter = new Meter(settings.ServiceName);

            _tracerProvider = Sdk.CreateTracerProviderBuilder()
                .SetResourceBuilder(resourceBuilder)
                .AddSource(settings.ServiceName)
                .AddOtlpExporter(o =>
                {
                    // Each exporter appends its OTLP signal path to the same base Endpoint, as the
                    // log methods do with /v1/logs.
                    o.Endpoint = new Uri(settings.Endpoint + "/v1/traces");
                    o.Protocol = OtlpExportProtocol.HttpProtobuf;
                    o.Headers = headers;
                })
                .Build();

            _meterProvider = Sdk.CreateMeterProviderBuilder()
                .SetResourceBuilder(resourceBuilder)
                .AddMeter(settings.ServiceName)
                .AddOtlpExporter(o =>
                {
                    o.Endpoint = new Uri(settings.Endpoint + "/v1/metrics");
                    o.Protocol = OtlpExportProtocol.HttpProtobuf;
                    o.Headers = headers;
                })
                .Build();

            // Both instruments are only recorded in TrackRefreshSummary, with the same two tags,
            // so every count has a matching duration sample.
            _refreshCount = _meter.CreateCounter<long>("dr.refresh.count");
            _refreshDuration = _meter.CreateHistogram<double>("dr.refresh.duration_sec");

            // Single shared HttpClient for the log-channel POSTs. Headers set once; per-request
            // we only set Content. Timeout caps any single shipping attempt.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // Default headers go out on every POST from this client, so the log methods only have
            // to set the content.
            _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("apikey", settings.ApiKey);
            _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("x-groundcover-service-name", settings.ServiceName);
            _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("x-groundcover-env-name", settings.EnvName);
        }

        /// <summary>
        /// Reports one refresh three ways with the same values: a counter increment and duration
        /// sample, a span tagged with the per-area timings, and a log record. A null summary or
        /// null sub-summary records 0 for those timings. For succeeded true the log is "Refresh
        /// completed" at INFO 9; for false it is "Refresh FAILED" at WARN 13, the same pairs
        /// ToOtlpSeverity gives.
        /// </summary>
        public void TrackRefreshSummary(RefreshPerformanceSummary summary, bool succeeded, string fileBoxName, string documentVersionId)
        {
            try
            {
                var tags = new TagList
                {
                    { "refresh_succeeded", succeeded },
                    { "filebox_name", fileBoxName ?? "" }
                };
                _refreshCount.Add(1, tags);
                _refreshDuration.Record(summary?.TotalTime ?? 0, tags);

                // StartActivity returns null when nothing is listening to or sampling this source,
                // so every tag call below uses ?.
                using (var activity = _activitySource.StartActivity("RefreshPerformanceSummary", ActivityKind.Internal))
                {
                    activity?.SetTag("refresh_succeeded", succeeded);
                    activity?.SetTag("filebox_name", fileBoxName ?? "");
                    activity?.SetTag("document_version_id", documentVersionId ?? "");
                    activity?.SetTag("refresh_total_sec", summary?.TotalTime ?? 0);
                    activity?.SetTag("refresh_reports_sec", summary?.ReportsRefreshSummary?.TotalTime ?? 0);
                    activity?.SetTag("refresh_budgets_sec", summary?.BudgetsRefreshSummary?.TotalTime ?? 0);
                    activity?.SetTag("refresh_dynamic_ranges_sec", summary?.DynamicRangesRefreshSummary?.TotalTime ?? 0);
                    activity?.SetTag("refresh_tables_sec", summary?.ExTablesRefreshSummary?.TotalTime ?? 0);
                    activity?.SetTag("refresh_functions_sec", summary?.FunctionRefreshSummary?.TotalTime ?? 0);

                    double total = summary?.TotalTime ?? 0;
                    string msg = succeeded ? "Refresh completed" : "Refresh FAILED";
                    string sev = succeeded ? "INFO" : "WARN";
                    int num = succeeded ? 9 : 13;
                    var attrs = new Dictionary<string, object>
                    {
                        ["filebox_name"] = fileBoxName ?? "",
                        ["document_version_id"] = documentVersionId ?? "",
                        ["refresh_succeeded"] = succeeded,
                        ["refresh_total_sec"] = total,
                        ["refresh_reports_sec"] = summary?.ReportsRefreshSummary?.TotalTime ?? 0,
                        ["refresh_budgets_sec"] = summary?.BudgetsRefreshSummary?.TotalTime ?? 0,
                        ["refresh_dynamic_ranges_sec"] = summary?.DynamicRangesRefreshSummary?.TotalTime ?? 0,
                        ["refresh_tables_sec"] = summary?.ExTablesRefreshSummary?.TotalTime ?? 0,
                        ["refresh_functions_sec"] = summary?.FunctionRefreshSummary?.TotalTime ?? 0,
                    };
                    // Runs inside the using block, so the span stays open during the blocking log
                    // POST and its duration includes that send.
                    SendOtlpLog(msg, sev, num, attrs);
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is written, never its message.
                TelemetryDiag.Warn("Telemetry TrackRefreshSummary failed: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Marks a span as Error and sends an ERROR 17 log that carries only the exception type
        /// name, not its message or stack. For file "Q1" and an InvalidOperationException the log
        /// body is "Refresh EXCEPTION | file=Q1 type=InvalidOperationException"; a null file or
        /// exception leaves that part empty.
        /// </summary>
        public void TrackRefreshException(Exception exception, string fileBoxName)
        {
            try
            {
                using (var activity = _activitySource.StartActivity("RefreshException", ActivityKind.Internal))
                {
                    // The span tags are set only when a span exists, but the log below is sent
                    // either way.
                    if (activity != null)
                    {
                        activity.SetTag("filebox_name", fileBoxName ?? "");
                        activity.SetStatus(ActivityStatusCode.Error);
                        activity.SetTag("exception.type", exception?.GetType().Name ?? "");
                    }
                    SendOtlpLog(
                        "Refresh EXCEPTION | file=" + fileBoxName + " type=" + exception?.GetType().Name,
                        severityText: "ERROR",
                        severityNumber: 17,
                        attrs: new Dictionary<string, object>
                        {
                            ["filebox_name"] = fileBoxName ?? "",
                            ["exception.type"] = exception?.GetType().Name ?? "",
                        });
                }
            }
            catch (Exception ex)
            {
                TelemetryDiag.Warn("Telemetry TrackRefreshException failed: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Only creates a span, named and tagged with eventName; no metric or log record is
        /// produced.
        /// </summary>
        public void TrackEvent(string eventName)
        {
            try
            {
                using (var activity = _activitySource.StartActivity(eventName, ActivityKind.Internal))
                {
                    activity?.SetTag("event_name", eventName);
                }
            }
            catch (Exception ex)
            {
                TelemetryDiag.Warn("Telemetry TrackEvent failed: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Severity values that ToOtlpSeverity does not list are sent as INFO 9.
        /// </summary>
        public void TrackTrace(string message, TelemetrySeverity severity = TelemetrySeverity.Information)
        {
            // Logs channel — ships a single OTLP log record.
            try
            {
                var (sevText, sevNum) = ToOtlpSeverity(severity);
                SendOtlpLog(message, sevText, sevNum);
            }
            catch (Exception ex)
            {
                TelemetryDiag.Warn("Telemetry TrackTrace failed: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Sends a batch of pre-built log records in a single OTLP/JSON POST.
        /// Called from the appender's drain thread.
        ///
        /// Returns true on 2xx, false on HTTP/network failure. 401 fires RaiseUnauthorizedOnce.
        /// </summary>
        public bool SendLogBatch(IReadOnlyList<LogRecord> batch)
        {
            // An empty or null batch counts as delivered without any POST, so the appender does
            // not count it as dropped.
            if (batch == null || batch.Count == 0) return true;

            try
            {
                // No extra attributes are passed, so batch records carry at most a trace_id
                // attribute.
                var payload = BuildLogsPayload(batch);
                using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
                using (var resp = _httpClient.PostAsync(_settings.Endpoint + "/v1/logs", content).GetAwaiter().GetResult())
                {
                    // Any 2xx status counts as delivered.
                    if (resp.IsSuccessStatusCode) return true;
                    // Only 401 runs the callback; every other failing status, 403 included, only
                    // logs and returns false, and the appender then counts the batch records as
                    // dropped.
                    if (resp.StatusCode == HttpStatusCode.Unauthorized) RaiseUnauthorizedOnce();
                    TelemetryDiag.Warn($"[Telemetry] log send failed: HTTP {(int)resp.StatusCode}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Transport errors and the client's 5 second timeout land here; GetResult rethrows
                // the original exception, not an AggregateException.
                TelemetryDiag.Warn("[Telemetry] log send error: " + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Sends one record and blocks the caller until the response arrives or the 5 second client
        /// timeout ends. Failures are only written to TelemetryDiag and nothing is returned, so
        /// callers cannot tell whether the log arrived.
        /// </summary>
        private void SendOtlpLog(
            string message,
            string severityText = "INFO",
            int severityNumber = 9,
            Dictionary<string, object> attrs = null)
        {
            // For tiny fire-and-forget calls (TrackTrace, TrackRefreshException, TrackRefreshSummary),
            // we build a single LogRecord here and reuse the same payload shape.
            try
            {
                // The timestamp is the send time, and the trace id is whatever
                // TraceContext.Current holds on the calling thread.
                var record = new LogRecord
                {
                    Body = message,
                    SeverityText = severityText,
                    SeverityNumber = severityNumber,
                    TimestampUtc = DateTime.UtcNow,
                    TraceId = TraceContext.Current,
                };

                var payload = BuildLogsPayload(new[] { record }, attrs);
                using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
                using (var resp = _httpClient.PostAsync(_settings.Endpoint + "/v1/logs", content).GetAwaiter().GetResult())
                {
                    // Same failure handling as SendLogBatch: a 401 runs the callback once, and
                    // every failing status is logged.
                    if (!resp.IsSuccessStatusCode)
                    {
                        if (resp.StatusCode == HttpStatusCode.Unauthorized) RaiseUnauthorizedOnce();
                        TelemetryDiag.Warn($"[Telemetry] log send failed: HTTP {(int)resp.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                TelemetryDiag.Warn("[Telemetry] log send error: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Builds the OTLP/JSON envelope (LogsData) for one or more log records sharing the same
        /// Resource attributes; the scope name is the configured service name. Extra attributes,
        /// when given, are attached to every record as typed OTLP values.
        /// </summary>
        private string BuildLogsPayload(IReadOnlyList<LogRecord> batch, Dictionary<string, object> extraAttrs = null)
        {
            // Resource-level attributes (service identity).
            var resourceAttrs = new List<object>();
            // Resource attributes are always sent as stringValue; a null value becomes an empty
            // string.
            foreach (var kvp in _identity)
            {
                resourceAttrs.Add(new
                {
                    key = kvp.Key,
                    value = new { stringValue = kvp.Value?.ToString() ?? "" }
                });
            }

            // Per-record log entries.
            var records = new List<object>(batch.Count);
            foreach (var r in batch)
            {
                // Precision is cut to milliseconds and then scaled, e.g. 1,700,000,000,123 ms
                // becomes 1,700,000,000,123,000,000 ns. A TimestampUtc of kind Local makes this
                // constructor throw unless the machine offset is zero, and that throw fails the
                // whole send.
                var unixNano = new DateTimeOffset(r.TimestampUtc, TimeSpan.Zero).ToUnixTimeMilliseconds() * 1_000_000L;
                var attrs = new List<object>();
                // The trace_id attribute is left out when there is no trace id, rather than sent
                // empty.
                if (!string.IsNullOrEmpty(r.TraceId))
                    attrs.Add(new { key = "trace_id", value = new { stringValue = r.TraceId } });
                // The same extra attributes are copied onto every record in the batch.
                if (extraAttrs != null)
                {
                    // OTLP/JSON writes 64-bit integers as decimal strings, so an int 42 becomes
                    // intValue "42", while doubles stay JSON numbers, e.g. 3.5 becomes doubleValue
                    // 3.5.
                    foreach (var kvp in extraAttrs)
                    {
                        // OTLP/JSON requires exactly one typed value per attribute (stringValue, intValue,
                        // doubleValue, or boolValue). Emit the typed wrapper that matches the runtime value.
                        // Non-primitive values fall back to stringValue via ToString().
                        object typedValue = kvp.Value switch
                        {
                            bool b      => new { boolValue = b },
                            int i       => (object)new { intValue = i.ToString() },
                            long l      => (object)new { intValue = l.ToString() },
                            double d    => (object)new { doubleValue = d },
                            float f     => (object)new { doubleValue = (double)f },
                            _           => new { stringValue = kvp.Value?.ToString() ?? "" },
                        };
                        attrs.Add(new { key = kvp.Key, value = typedValue });
                    }
                }

                // Observed time is set to the event time, and both are sent as strings for the
                // same 64-bit reason as intValue.
                records.Add(new
                {
                    timeUnixNano = unixNano.ToString(),
                    observedTimeUnixNano = unixNano.ToString(),
                    severityNumber = r.SeverityNumber,
                    severityText = r.SeverityText,
                    body = new { stringValue = r.Body ?? "" },
                    attributes = attrs,
                });
            }

            // Outer envelope.
            var envelope = new
            {
                resourceLogs = new[]
                {
                    new
                    {
                        // There is one resource and one scope per payload, so every record in a
                        // batch shares the identity attributes.
                        resource = new { attributes = resourceAttrs },
                        scopeLogs = new[]
                        {
                            new
                            {
                                // Uses settings.ServiceName as given, while the service.name
                                // resource attribute falls back to "com-addin" when that name is
                                // blank.
                                scope = new { name = _settings.ServiceName },
                                logRecords = records,
                            }
                        }
                    }
                }
            };

            // Newtonsoft writes anonymous-type property names exactly as written, which gives the
            // camelCase field names OTLP/JSON uses.
            return Newtonsoft.Json.JsonConvert.SerializeObject(envelope);
        }

        /// <summary>
        /// CompareExchange sets the flag from 0 to 1 atomically, so only the first caller, whether
        /// the drain thread or a tracking call, runs the callback; later 401s only log. An
        /// exception from the callback is caught and logged.
        /// </summary>
        private void RaiseUnauthorizedOnce()
        {
            if (System.Threading.Interlocked.CompareExchange(ref _unauthorizedRaised, 1, 0) != 0) return;
            try
            {
                _onUnauthorized?.Invoke();
            }
            catch (Exception ex)
            {
                TelemetryDiag.Warn("[Telemetry] onUnauthorized callback threw: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// The numbers are the lowest OTLP severity number of each range (DEBUG 5, INFO 9, WARN 13,
        /// ERROR 17), the same pairs the appender's MapSeverity and TrackRefreshSummary use.
        /// </summary>
        private static (string severityText, int severityNumber) ToOtlpSeverity(TelemetrySeverity severity)
        {
            switch (severity)
            {
                case TelemetrySeverity.Verbose:      return ("DEBUG", 5);
                case TelemetrySeverity.Information:  return ("INFO", 9);
                case TelemetrySeverity.Warning:      return ("WARN", 13);
                case TelemetrySeverity.Error:        return ("ERROR", 17);
                default:                              return ("INFO", 9);
            }
        }

        /// <summary>
        /// A second call returns at once. Other methods do not check _disposed, so a call made
        /// after Dispose fails on the disposed HttpClient inside its own try block and only logs.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                // Each provider gets up to 5000 ms to export pending spans and metrics before it
                // is disposed; a throw at any step skips the disposals after it.
                _tracerProvider?.ForceFlush(5000);
                _meterProvider?.ForceFlush(5000);
                _tracerProvider?.Dispose();
                _meterProvider?.Dispose();
                _activitySource?.Dispose();
                _meter?.Dispose();
                _httpClient?.Dispose();
            }
            catch (Exception ex)
            {
                TelemetryDiag.Warn("Telemetry Dispose failed: " + ex.GetType().Name);
            }
        }
    }
    #pragma warning restore CA1031
}
