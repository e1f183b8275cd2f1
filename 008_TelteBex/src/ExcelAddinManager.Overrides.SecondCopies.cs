// Second copies from ExcelAddinManager.Overrides.cs, kept out of the build (Compile Remove in the project file): the first commit's
// forms of members that another form, or nothing, replaced. Each block says where the built form stands.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelteBex.CustomTaskPane;
using TelteBex.Properties;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Metrics;
using AddinInterfaces.Models.Performance;
using AddinInterfaces.Models.Refresh;
using AddinInterfaces.Models.Widgets;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using ExcelExtensions;
using Newtonsoft.Json;
using AddinMenu;
using Talvezo.DotNet.Infra;
using Talvezo.DotNet.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using AddinManagers;
using AddinManagers.Notifications;
using AddinManagers.Telemetry;
using Microsoft.Office.Interop.Excel;
using Path = System.IO.Path;
using DotNetUtils.Interfaces;
using AddinMenu.MenuHandlers;

namespace TelteBex
{
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {
        // another form of RefreshTablesAndFunctions; the one built is in ExcelAddinManager.TablesAndFunctions.cs
        public override async Task<bool> RefreshTablesAndFunctions(ICallContext context, AnalyticsData analytics = null)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Reports the start with the raw AppEventSource text, while RefreshSchemasAndData
                // maps it to a label.
                UiContext.PerformanceTrace.RefreshStarted(context.FilePath, context.RefreshId, context.AppEventSource.ToString());

                var loadData = await LoadFileDataFromServer(context, analytics);
                if (loadData.Succeeded)
                {
                    // On success the file is marked refreshed, and whether it should refresh again
                    // follows the call's Refresh parameter. On failure it is marked not applicable
                    // and further refresh is turned off.
                    context.FileContext.IsTablesAndFunctionsRefreshed = RefreshFilterCard.FilterStatus.Success;
                    context.FileContext.ShouldTablesAndFunctionsRefresh = context.CallParams.Refresh;
                }
                else
                {
                    context.FileContext.IsTablesAndFunctionsRefreshed = RefreshFilterCard.FilterStatus.NotApplicable;
                    context.FileContext.ShouldTablesAndFunctionsRefresh = false;
                }

                // Raised whether or not the load succeeded; only an exception skips it.
                RaiseRefreshEnded(context);
                return true;
            }
            catch (Exception)
            {
                // Marks the refresh failed, then rethrows so the caller still sees the exception.
                SetFailedIfStillRunning(context);
                throw;
            }
            finally
            {
                // The stopwatch is stopped here, but this method reports no elapsed time.
                stopwatch.Stop();
            }
        }
        // another form of RefreshSchemasAndData; the one built is in ExcelAddinManager.Polling.cs
        public override async Task<bool> RefreshSchemasAndData(ICallContext context, AnalyticsData analytics = null)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // AppEventSource is mapped to a trace label; any other source sends null.
                UiContext.PerformanceTrace.RefreshStarted(context.FilePath, context.RefreshId,
                    context.AppEventSource switch
                    {
                        ApplicationEvents.WorkbookOpened => "on_open",
                        ApplicationEvents.WorkbookRefreshCalled => "manual_refresh",
                        _ => null
                    });

                var loadData = await LoadFileDataFromServer(context, analytics);

                // Schemas are refreshed on success, while the message filter was running, or when
                // at least one template status came back. For example, a failed load that still
                // returned two template statuses runs the schema refresh.
                if (loadData.Succeeded || loadData.IsMessageFilterRunning ||
                    (loadData.TemplatesStatus is { Count: > 0 }))
                {
                    await SchemaRefreshHelper.RunAsync(context, this);
                }

                // RefreshTimestamp is read as UTC (zero offset) and sent as Unix milliseconds;
                // with no timestamp, null is sent.
                UiContext.PerformanceTrace.RefreshCompleted(context.FilePath, stopwatch.ElapsedMilliseconds, context.RefreshId,
                    loadData.RefreshTimestamp.HasValue
                        ? new DateTimeOffset(loadData.RefreshTimestamp.Value, TimeSpan.Zero).ToUnixTimeMilliseconds()
                        : null);
                RaiseRefreshEnded(context);
                return true;
            }
            catch (Exception e)
            {
                // The failure is traced with the exception message before the failed state is set
                // and the exception rethrown.
                UiContext.PerformanceTrace.RefreshFailed(context.FilePath, e.Message, context.RefreshId);
                SetFailedIfStillRunning(context);
                throw;
            }
            finally
            {
                stopwatch.Stop();
            }
        }
    }
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {
        private sealed partial class AddinNotificationSink : INotificationEventSink
        {
            // another form of RefetchMetricsAsync; the one built is in ExcelAddinManager.MetricRefetch.cs
            public async Task<MetricRefetchResult> RefetchMetricsAsync(MetricRefetchRequest request)
            {
                // A sign-out or user switch between the fetch and the apply discards it.
                if (!IsIdentity(request))
                    return MetricRefetchResult.Empty;
                var stagedDrs = request.StagedDrs;
                // Only files whose staged version differs are enqueued before the fetch.
                var targets = OpenFiles()
                    .Where(f =>
                        NotificationVersions.VersionsDiffer(stagedDrs.TryGetValue(f, out var ctx) ? ctx.File?.DocumentVersion : null,
                            _manager._managedFiles.TryGetValue(f, out var data) ? data.DocumentVersion : null) &&
                        _manager.MetricRefetchService.TryEnqueue(f))
                    .ToList();
                // Only files that passed the version check and then TryEnqueue are fetched.
                // Because TryEnqueue comes second in the &&, a file with equal versions is never
                // enqueued.
                var fetched = await _manager.MetricRefetchService.TryFetchAsync(targets);
                // Checked again because the fetch awaited; a change during it discards the whole
                // result.
                if (!IsIdentity(request))
                    return MetricRefetchResult.Empty;
                var applied = new List<string>();
                var persisted = new List<string>();
                foreach (var file in targets)
                {
                    // Per file, the result is also skipped when the file is no longer managed or
                    // its identity token differs from the request's.
                    if (!_manager._managedFiles.TryGetValue(file, out var state) ||
                        !Equals(state.IdentityToken, request.Identity))
                        continue;
                    var context = ContextFor(file);
                    // havingVa counts the widgets given view analysis; namesApplied records
                    // whether any metric names arrived for this file.
                    var havingVa = 0;
                    var namesApplied = false;
                    foreach (var widget in context.WidgetManager?.GetAllWidgetsFromFile(file) ?? Enumerable.Empty<KeyValuePair<string, ExcelWidget>>())
                    {
                        var cfg = widget.Value.Config;
                        // Widgets are matched to fetched entries by their config id as text; a
                        // widget without a schema is skipped.
                        if (!fetched.ByWidgetId.TryGetValue(cfg.Id.ToString(), out var entry) ||
                            cfg.Schema is not { } schema)
                            continue;
                        if (!string.IsNullOrEmpty(entry.ViewAnalysis))
                        {
                            havingVa++;
                            // Catalog facts go onto the schema before the view analysis is set and
                            // the download hook is invoked.
                            ApplyCatalogFacts(schema, entry);
                            cfg.SetViewAnalysis(entry.ViewAnalysis);
                            cfg.VaDownloadHook?.Invoke();
                        }
                        else
                            NotificationLog.Failure($"Metric {file}:{widget.Key}");
                        if (entry.MetricNames is { } names)
                        {
                            // Each axis is copied only when present, so a missing axis keeps the
                            // schema's current value.
                            if (names.TryGetValue(MetricAxis.Name, out var n))
                                schema.MetricName = n;
                            if (names.TryGetValue(MetricAxis.Refid, out var r))
                                schema.MetricRefId = r;
                            if (names.TryGetValue(MetricAxis.RefTitle, out var rt))
                                schema.MetricRefTitle = rt;
                            // Set whenever a names dictionary exists, even if it held none of the
                            // three axes.
                            namesApplied = true;
                        }
                    }
                    // A file where no widget got view analysis goes into neither list, even if
                    // names were applied to its schemas.
                    if (havingVa == 0)
                        continue;
                    // After it is listed, the file's version probe is moved to the staged document
                    // version through its listener.
                    applied.Add(file);
                    ((NotificationFileListener)_manager._notificationListeners[file])?.VersionProbe?.Update(stagedDrs[file].File?.DocumentVersion);
                    // A file counts as persisted only when it was applied and metric names arrived
                    // for it.
                    if (namesApplied)
                        persisted.Add(file);
                }
                // fetched.Succeeded describes the fetch as a whole, whatever number of files were
                // applied.
                return new MetricRefetchResult(applied, persisted, fetched.Succeeded);
            }
        }
    }
}
