/*
 * Supplies the Excel-specific half of the add-in manager: telemetry startup and shutdown, the
 * refresh lifecycle hooks, calculation-mode checks, polling control, a notification sink that
 * answers the notification layer from manager state, insertion of missing widgets, and task pane
 * calls that go straight to CTPManager. InitTelemetry stores a control loop, its flag and a log
 * appender in fields. ReportRefreshTelemetry reads those fields, and OnClose disposes the appender
 * and then the loop. BeginRefresh sets the file's loading flag and FinalizeRefresh clears it.
 * Template scan statuses are read and replaced only under `_scanStateGate`, which the notification
 * listener also receives.
 */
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
        /// <summary>
        /// Keys compare case-insensitively, so two paths that differ only in letter case share one
        /// entry in the open-replay map.
        /// </summary>
        static ExcelAddinManager()
        {
            _openReplayedByPath = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        }

        // Starts the OpenTelemetry telemetry control loop. Best-effort: every failure is logged and
        // swallowed (never thrown).
        public void InitTelemetry(Func<bool> flagPredicate)
        {
            try
            {
                var appContext = AppContext;
                // Built once from the app context and handed to the control loop, which uses it
                // whenever it fetches telemetry settings.
                var credentialsClient = new TelemetryCredentialsClient(appContext);

                // Hold the loop in a local so the switch delegate can call back into it once that assignment lands.
                TelemetryControlLoop loop = null;
                // The loop calls this factory each time it builds or rebuilds a service. Identity
                // is read from the config at that moment, so a later sign-in is picked up on the
                // next rebuild. A missing config gives "0" for the ids and "" for the names.
                Func<TelemetrySettings, ITelemetryService> switchService = settings =>
                {
                    // Identity from parsed config at service (re)construction.
                    var cfg = appContext.ConfigSettings;
                    // The last argument reports an unauthorized response back to the loop. The
                    // lambda captures the variable `loop` rather than its value at creation, so it
                    // sees the instance assigned below.
                    return new OtelTelemetryService(settings,
                        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "",
                        Environment.MachineName,
                        (cfg?.UserId ?? 0).ToString(),
                        cfg?.UserName ?? "",
                        (cfg?.OrganizationId ?? 0).ToString(),
                        cfg?.OrganizationName ?? "",
                        EmailDomain(cfg?.UserName),
                        () => { _ = loop.HandleGroundcoverUnauthorizedAsync(CancellationToken.None); });
                };
                // The flag predicate, the credentials client and the factory together drive which
                // service is active.
                loop = new TelemetryControlLoop(flagPredicate, credentialsClient, switchService);

                // Export this process's logs to OTel. The appender gates on the flag
                // and drains only while an active service exists.
                var logAppender = new OtlpLogAppender(batch =>
                {
                    // With the flag off the batch is reported as not sent, the same result as the
                    // cold-transport case below.
                    if (!flagPredicate())
                        return false;

                    // Only an OtelTelemetryService can send log batches. A no-op or any other
                    // active service counts as no transport.
                    var service = loop.ActiveService as OtelTelemetryService;
                    if (service == null)
                    {
                        // No transport yet. Kick one initialize request.
                        loop.EnsureInitializeStarted(CancellationToken.None);
                        return false; // keep buffered; never drop on a cold/unavailable transport
                    }
                    return service.SendLogBatch(batch);
                });
                // The appender is attached under this process's log file name, so it receives the
                // lines written there.
                LogHelper.AddAppender(appContext.LogFileName, logAppender);

                // The returned task is not awaited, so the fields below are set while
                // initialization may still be running.
                loop.InitializeAsync(CancellationToken.None);
                // These fields are set only if every step above succeeded. After a failure they
                // stay null, ReportRefreshTelemetry returns early, and OnClose's null-conditional
                // disposal does nothing.
                _telemetryLoop = loop;
                _telemetryFlag = flagPredicate;
                _telemetryAppender = logAppender;
            }
            catch (Exception e)
            {
                // Only the exception type name is logged, not its message.
                LogHelper.Warn($"InitTelemetry failed: {e.GetType().Name}");
            }
        }

        /// <summary>
        /// Takes the text after the first '@'. For example "x@y" gives "y", "x@" gives "" because
        /// '@' is the last character, "x" gives "", and "a@b@c" gives "b@c".
        /// </summary>
        private static string EmailDomain(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return "";
            int i = email.IndexOf('@');
            return (i < 0 || i >= email.Length - 1) ? "" : email.Substring(i + 1);
        }

        // Forwards a summary to the active telemetry service. Fire-and-forget and swallow-
        // everything: a failed/absent export must never affect the refresh.
        private void ReportRefreshTelemetry(
            RefreshPerformanceSummary summary, bool succeeded, Exception error, ICallContext context)
        {
            try
            {
                // Each field is read once into a local so the checks and the background task below
                // use the same instances.
                var loop = _telemetryLoop;
                var flag = _telemetryFlag;
                // All three must exist and the flag must currently be true, otherwise nothing is
                // sent.
                if (summary == null || loop == null || flag == null || !flag())
                    return;

                var svc = loop.ActiveService;
                // A no-op service would accept the calls but export nothing, so it is skipped here
                // before any per-file lookups.
                if (svc == null || svc is NoOpTelemetryService)
                    return;

                string fileBoxName = "";
                try
                {
                    // Any null along this chain, or a thrown lookup, leaves the name as "".
                    fileBoxName = ControlObjects?.WP?.GetOrCreateServerData(context?.FilePath)?.FileBoxName ?? "";
                }
                catch { /* per-file lookup failure must not gate the summary */ }

                // Empty when the context, file or document version is missing.
                string documentVersionId = context?.File?.DocumentVersion?.id.ToString() ?? "";

                // The caller does not wait: the summary, outcome, error and both strings are
                // captured and sent on a pool thread.
                Task.Run(() =>
                {
                    try
                    {
                        svc.TrackRefreshSummary(summary, succeeded, fileBoxName, documentVersionId);
                        // An exception record is added only when the refresh passed one in, in
                        // addition to the summary.
                        if (error != null)
                            svc.TrackRefreshException(error, fileBoxName);
                    }
                    catch { /* swallow: never affects the refresh */ }
                });
            }
            catch { /* swallow: never affects the refresh */ }
        }

        /// <summary>
        /// Shutdown order: notification events and dispatcher, polling timer, app events, polling
        /// cancellation, telemetry, the base close, and finally release of the Excel COM object.
        /// Each early step has its own catch, so one failing step does not skip the rest.
        /// </summary>
        public override void OnClose()
        {
            try
            {
                LogHelper.Info("ExcelAddinManager -> OnClose");
                LogHelper.Info("ExcelAddinManager -> Ending polling timer");

                try
                {
                    _notificationEvents?.Dispose();
                    _notificationDispatcher?.Dispose();
                }
                catch (Exception e)
                {
                    NotificationLog.Failure("Notification events teardown", e);
                }

                // Closing the timer here stops further poll ticks before the polling token is
                // cancelled below.
                SystemTimer.SafeClose(_pollingTimer);
                LogHelper.Info("ExcelAddinManager -> Ended polling timer");

                try
                {
                    _events.End();
                }
                catch { }

                try
                {
                    _pollingCts.SafeCancelAndDispose();
                }
                catch { }

                // Dispose the appender so its worker stops, then the loop.
                try
                {
                    // The appender is disposed first, because its delivery callback reads
                    // `loop.ActiveService`.
                    _telemetryAppender?.Dispose();
                    _telemetryLoop?.Dispose();
                }
                catch (Exception e)
                {
                    LogHelper.Warn($"Telemetry teardown failed: {e.GetType().Name}");
                }

                // A throw here or in the COM release falls to the outer catch, which swallows it
                // and only clears `_pollingTimer`.
                base.OnClose();
                Talvezo.DotNet.WinUtils.MarshalHelpers.ReleaseComObject(_app);
            }
            catch
            {
                _pollingTimer = null;
            }
        }

        /// <summary>
        /// Window titles the base class uses for the runtime and edit windows.
        /// </summary>
        public override string ElectronRuntimeWindowText => "Graphical Analysis | Talvezo";

        public override string ElectronEditWindowText => "Graphical Analysis Edit | Talvezo";

        // Returns whether the host is in automatic calculation mode.
        // Failures fall back to true.
        public override bool IsAutoCalculateMode(ICallContext context)
        {
            try
            {
                // With no open workbooks this returns false, which the caller treats as manual
                // mode. This is different from the true fallback used on exceptions.
                if (!HasCalculationProperty(context.RunningApp.App.AsExcelApp()))
                    return false;
                var appContext = context.RunningApp.App.AsExcelApp();
                // Only xlCalculationAutomatic counts. Manual and semi-automatic both give false.
                return appContext.Calculation == XlCalculation.xlCalculationAutomatic;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionWarn(e, nameof(IsAutoCalculateMode), null);
            }
            // Reached only after an exception, including non-COM exceptions from
            // HasCalculationProperty.
            return true;
        }

        /// <summary>
        /// True when at least one workbook is open. A COMException from reading Workbooks gives
        /// false. Other exceptions pass up to IsAutoCalculateMode, which then returns true.
        /// </summary>
        private bool HasCalculationProperty(Microsoft.Office.Interop.Excel.Application app)
        {
            try
            {
                var count = app.Workbooks.Count;
                if (count == 0)
                    return false;
                return true;
            }
            catch (COMException) { return false; }
        }

        public override void EnableHostAppEvents(ICallContext c)
        {
            // Turns Excel events back on for the running app in the context, with the argument
            // true.
            c.RunningApp.App.AsExcelApp().SafeEnableEventsAndParamsAsync(true);
        }

        public override void AddLastRefreshNow(ICallContext c)
        {
            // Without a running app there is no document to stamp, so nothing is recorded and no
            // widgets change.
            if (c.RunningApp == null)
                return;

            long now = DateUtils.UnixTimestampLong(DateTime.UtcNow);

            // Writes the timestamp, then reads back the stored value, which the named range below
            // receives as a UTC DateTime.
            DataStorage.AddLastRefresh(c.RunningApp.Document, now);
            var time = ControlObjects.DataStorage.GetLastRefresh(c.RunningApp.Document);

            ControlObjects.NameRangesManager.TrySetValue(
                c,
                "DR_LAST_REFRESH_ALL",
                DateUtils.UnixTimestampToUtcDateTime(time));

            // Every widget in this file is marked as updated at the same `now`, both as
            // template-updated and as server-update time.
            foreach (var w in Widgets.For(c).GetWidgetsByFileName(c.File.FilePath))
            {
                w.Value.Config.SetTemplateUpdated(now);
                w.Value.Config.ServerUpdateTime = now;
            }

            // The pending flag is read before it is reset, so the event below fires only when a
            // template refresh was actually pending.
            var shouldRefresh = c.File.ShouldRefreshTemplate;

            c.File.ShouldRefreshTemplate = false;
            c.File.RefreshReason = null;

            if (shouldRefresh)
            {
                // The args carry the already-reset values (false and null), telling listeners the
                // pending refresh has been cleared.
                var refreshEventArgs = new ShouldRefreshChangedEventArgs()
                {
                    ShouldRefresh = c.File.ShouldRefreshTemplate,
                    RefreshReason = c.File.RefreshReason,
                };
                GlobalEventsPublisher.RaiseFileShouldRefreshChanged(c, refreshEventArgs);
            }
        }

        public override void BeginRefresh(ICallContext context)
        {
            // The file's data errors are cleared only when the call asks for data errors to be
            // managed.
            if (context.CallParams.ManageDataErrors)
                DataErrorsAPI.ClearAll(context.FilePath);

            UnreachedFilterCards.Reset(ControlObjects, context.FilePath);

            // The conflict error is added again on every refresh, after the clear above, so it
            // stays visible for as long as the flag is set.
            if (_hasTalvezoOfficeJs)
            {
                var conflictResolver = _dataErrorsTester?.GetByName("ConflictingAddins");
                DataErrorsAPI.Add(new DataError(DataErrorType.NamespaceConflict, context.FilePath)
                {
                    Resolver = conflictResolver,
                });
            }

            // Paired with SetFileLoading(context, false) in FinalizeRefresh. IsRefreshRunning in
            // the sink reads this state.
            SetFileLoading(context, true);
        }

        public override void FinalizeRefresh(ICallContext context)
        {
            LogHelper.Info($"FinalizeRefresh finally.");
            if (context.Cts.IsCancellationRequested)
                LogHelper.Info($"Operation was cancelled.");

            // The message filter is stopped only for refreshes started by opening a workbook or by
            // startup of a managed file.
            if (context.AppEventSource == ApplicationEvents.WorkbookOpened ||
                context.AppEventSource == ApplicationEvents.ManagedFileStartupRefresh)
            {
                DotNetUtils.LogHelper.Info($"FinalizeRefresh -> StopMessageFilter {context.FilePath}");
                UiContext.StopMessageFilter();
            }

            // The loading flag is cleared before the ribbon is invalidated and the GC cleanup
            // runs.
            SetFileLoading(context, false);
            UiContext.InvalidateRibbon();
            GCHelper.CleanUp();
        }


        protected void DeleteAllAPICache(ICallContext context)
        {
            // With no context, data errors for every file are cleared. With a context, only that
            // file's errors are cleared. The API caches are cleared fully in both branches.
            if (context == null)
            {
                DataErrorsAPI.ClearAll();
                API?.DeleteAllCache();
                FunctionsAPI?.DeleteAllCache();
                TablesAPI?.DeleteAllCache();
                TemplatesAPI?.DeleteCache();
                GlobalFiltersAPI?.DeleteAllCache();
            }
            else
            {
                DataErrorsAPI.ClearAll(context.FilePath);
                API?.DeleteAllCache();
                FunctionsAPI?.DeleteAllCache();
                TablesAPI?.DeleteAllCache();
                TemplatesAPI?.DeleteCache();
                GlobalFiltersAPI?.DeleteAllCache();
            }
        }

        public override void StartPolling()
        {
            try
            {
                // Errors in starting or stopping the timer are logged, never thrown to the caller.
                SystemTimer.SafeRestart(_pollingTimer);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"{nameof(StartPolling)}", null);
            }

        }

        public override void StopPolling()
        {
            try
            {
                SystemTimer.SafeClose(_pollingTimer);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"{nameof(StopPolling)}", null);
            }
        }

        private void RaiseRefreshEnded(ICallContext context)
        {
            try
            {
                // Returns without raising the event when ShouldEnd(context) is true.
                if (ShouldEnd(context))
                    return;

                // Passes on whether the refresh was started from the UI.
                GlobalEventsPublisher.RaiseRefreshEnded(context, uiTriggered: context.UITriggered);
            }
            catch (Exception ex)
            {
                // Failures are logged with type and stack trace only and never reach the refresh
                // caller.
                DotNetUtils.LogHelper.Warn(
                    $"RaiseRefreshEnded failed: {ex.GetType().Name} StackTrace={ex.StackTrace}");
            }
        }

        protected override string FilterAnalyticName => AnalyticsConstants.REPORT_FILTER;
        protected override string ListAnalyticName => AnalyticsConstants.REPORT_FILTER_LIST_ONLY;

        /// <summary>
        /// Schemas-only refresh path; does not load file data from the server.
        /// </summary>
        public override async Task<bool> RefreshSchemas(ICallContext context, AnalyticsData analytics = null)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // The start, completion and failure traces are all keyed by RefreshId, so they
                // pair up for one refresh.
                UiContext.PerformanceTrace.RefreshStarted(context.FilePath, context.RefreshId,
                    context.AppEventSource.ToString());

                await SchemaRefreshHelper.RunAsync(context, this);

                // Elapsed time is recorded before RaiseRefreshEnded, so event handlers are not
                // counted in it.
                UiContext.PerformanceTrace.RefreshCompleted(context.FilePath, stopwatch.ElapsedMilliseconds,
                    context.RefreshId);
                // RefreshEnded is raised only on success. The failure path marks the refresh
                // failed and rethrows instead.
                RaiseRefreshEnded(context);
                return true;
            }
            catch (Exception e)
            {
                UiContext.PerformanceTrace.RefreshFailed(context.FilePath, e.Message, context.RefreshId);
                // Marks the refresh failed only if it is still running, then rethrows to the
                // caller.
                SetFailedIfStillRunning(context);
                throw;
            }
            finally
            {
                stopwatch.Stop();
            }
        }

        protected override void InitInterfaces()
        {
            // The base runs first, and the cleaner then receives ControlObjects as it stands after
            // base initialization.
            base.InitInterfaces();
            FileCleaner = new ExcelFileCleaner() { ControlObjects = ControlObjects };
        }


        #region excel application events

        private sealed partial class AddinNotificationSink : INotificationEventSink
        {
            /// <summary>
            /// The sink answers the notification layer's queries and applies its updates through
            /// the owning manager.
            /// </summary>
            private readonly ExcelAddinManager _manager;

            public AddinNotificationSink(ExcelAddinManager manager)
            {
                _manager = manager;
            }

            public object CurrentIdentity() => _manager.CurrentIdentityToken();

            /// <summary>
            /// Any running UI operation or any file still loading counts as a refresh in progress.
            /// </summary>
            public bool IsRefreshRunning() =>
                _manager.UiContext?.IsRunningOperation == true || _manager.IsAnyFileLoading();

            /// <summary>
            /// Checks the widgets of every open file, of every type ("All"), for a schema with this
            /// template id.
            /// </summary>
            public bool IsTemplateInUse(int templateId) =>
                OpenFiles().Any(file =>
                {
                    // A new CallContext is built for each file, from its managed-file entry and
                    // the running app for that file.
                    var ctx = ContextFor(file);
                    return _manager.WidgetManager_GetWidgetsByFilenameAndType(ctx, file, "All").Any(w =>
                            w.Value.Schema?.TemplateId == templateId);
                });

            public bool IsTemplateScanning(int templateId)
            {
                // Takes the same gate as MarkTemplateScanFinished and the notification listener,
                // so it never reads a half-applied swap.
                lock (_manager._scanStateGate)
                {
                    var statuses = _manager.TableTemplatesStatuses;
                    // A null snapshot or null scanning set gives false.
                    return statuses?.Scanning?.Any(s => s.Key == Key(templateId)) == true;
                }
            }

            // Identity-gated against sign-out; the ribbon is invalidated only when
            // the displayed signature changes.
            public void MarkTemplateScanFinished(int templateId, object identity)
            {
                lock (_manager._scanStateGate)
                {
                    // An event from a previous identity, for example one from before a sign-out,
                    // is dropped.
                    if (!Equals(identity, _manager.CurrentIdentityToken()))
                        return;
                    var snapshot = _manager.TableTemplatesStatuses;
                    // Unknown templates, or ones with a null status, are left alone and the ribbon
                    // is not touched.
                    if (snapshot == null ||
                        !snapshot.TryGetValue(Key(templateId), out var current) ||
                        current == null)
                        return;
                    // A new collection replaces the old one instead of changing it in place, so
                    // anyone holding the old snapshot keeps a consistent view. For example, {A:
                    // 40, B: 70} becomes {A: 40, B: 100} when B finishes, and B keeps its name.
                    var next = new TableTemplatesStatuses();
                    foreach (var kv in snapshot)
                    {
                        next[kv.Key] = kv.Key == Key(templateId)
                            ? new TableTemplateStatus { Name = current.Name, ScanProgress = 100 }
                            : kv.Value;
                    }
                    var wasSigned = snapshot.DisplaySignature ?? "";
                    _manager.TableTemplatesStatuses = next;
                    const string invalidationReason = "template_updated_status event";
                    var nowSigned = next.DisplaySignature ?? "";
                    // An unchanged display signature means the ribbon would look the same, so it
                    // is not invalidated.
                    if (nowSigned == wasSigned)
                        return;
                    LogHelper.Info($"Scan status changed. invalidate. signature='{nowSigned}', was='{wasSigned}', reason={invalidationReason}");
                }
                // Reached only when the signature changed, and called after the lock is released.
                _manager.UiContext?.InvalidateRibbon();
            }

            public string LatestReleaseVersion() => _manager.LatestRelease?.Version;

            public void RequestPoll() => _manager.RequestImmediatePoll();

            /// <summary>
            /// True when the request was made under the identity that is current now.
            /// </summary>
            private bool IsIdentity(MetricRefetchRequest request) =>
                Equals(request.Identity, _manager.CurrentIdentityToken());

            /// <summary>
            /// Copies the catalog's metric fields onto the schema. MetricUpdatedAt keeps the
            /// schema's own value when the catalog entry has none.
            /// </summary>
            private static void ApplyCatalogFacts(WidgetSchema schema, WidgetSchema entry)
            {
                schema.MetricKind = entry.MetricKind;
                schema.MetricSourceTemplateId = entry.MetricSourceTemplateId;
                schema.MetricOperandIds = entry.MetricOperandIds;
                schema.MetricFormula = entry.MetricFormula;
                schema.MetricDimensions = entry.MetricDimensions;
                schema.MetricUpdatedAt = entry.MetricUpdatedAt ?? schema.MetricUpdatedAt;
            }

            /// <summary>
            /// Looks the file up in `_managedFiles` by path and attaches the running app for that
            /// file.
            /// </summary>
            private CallContext ContextFor(string file) => new CallContext(_manager._managedFiles[file], _manager.UiContext)
            {
                RunningApp = _manager.CurrentContextFromFile(file),
            };

            // Snapshot the open files rather than enumerating the live collection.
            private IEnumerable<string> OpenFiles() =>
                _manager._managedFiles.Values.Where(f => f.IsOpened).Select(f => f.FilePath).ToList();
        }

        private IReadOnlyList<int> FetchOpenFileVersions() =>
            _managedFiles.GetAllOpenedFilesVersionIds();

        private bool ApplyFetchedOpenedBy(IReadOnlyDictionary<int, OpenedUsers> openedBy) =>
            _managedFiles.ApplyOpenedBy(openedBy);

        private void InvalidateRibbon()
        {
            UiContext?.InvalidateRibbon();
        }

        /// <summary>
        /// Watches the "notifications" folder under the app storage path, checks events against the
        /// current identity, and shares `_scanStateGate` with the sink.
        /// </summary>
        private NotificationFileListener CreateNotificationListener(Action<NotificationEvent> onEvent) =>
            new NotificationFileListener(
                Path.Combine(AppContext.AppStoragePath, "notifications"),
                CurrentNotificationIdentity,
                _scanStateGate,
                onEvent,
                true,
                250);

        /// <summary>
        /// Pumps the UI message queue between per-file fetches. Any exception is swallowed.
        /// </summary>
        private void UiPollPausePoint(string file, int attempt)
        {
            try
            {
                // Lets the addin's UI queue drain between per-file fetches.
                UiContext.DoEvents();
            }
            catch
            {
                // Best-effort; never fatal.
            }
        }

        private void RaiseFileShouldRefreshChanged(ManagedFileServerData serverData, ShouldRefreshChangedEventArgs refreshEventArgs)
        {
            try
            {
                // The event is raised through the manager's synchronization context, and the
                // CallContext is built only when the posted callback runs.
                SynchronizationContext.Post(
                    _ => GlobalEventsPublisher.RaiseFileShouldRefreshChanged(
                        new CallContext(serverData, UiContext) { RunningApp = CurrentContextFromFile(serverData.FilePath) },
                        refreshEventArgs),
                    null);
            }
            catch (Exception ex)
            {
                // Only a failure to post is logged here. Exceptions from handlers run later on the
                // posted callback.
                ExceptionUtils.LogExceptionError(ex, "SynchronizationContext.Post(onRefreshChangedAction)", null);
            }
        }


        #endregion


        /// <summary>
        /// Always true, so IsNewFunctionsMode defaults to true and the permission check in
        /// TryAddMissingObject does not skip.
        /// </summary>
        protected bool HasAddinFunctionPermission()
        {
            return true;
        }
        public override bool IsNewFunctionsMode(ICallContext context)
        {
            try
            {
                var isNewFunctionMode = DataStorage.IsNewFunctionsMode(context.RunningApp.Document);
                // A stored document value wins. When none is stored it falls back to the
                // permission, which is true.
                return isNewFunctionMode ?? HasAddinFunctionPermission();
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"{nameof(MenuHandlerBase)}->{nameof(IsNewFunctionsMode)}", null);
            }

            // Reached only after an exception, which gives false.
            return false;
        }

        // Excel hang-code notification -> matching data error.
        public void Notify(Exception e)
        {
            // Only HRESULTs listed in ExcelHangCode become a data error. Every other exception is
            // ignored.
            if (!ExcelHangCode.Contains(e.HResult))
                return;

            var context = CurrentContext();
            // With no current context there is no file to attach the error to, so nothing is
            // added.
            if (context == null)
                return;

            var resolver = ControlObjects.DataErrorsTester.GetByName("ExcelGeneralError");
            // The HRESULT is stored as decimal text on an error attached to the current file.
            var error = new DataError(DataErrorType.ExcelFailedToCompleteTask, context.File, $"{e.HResult}", "")
            {
                Resolver = resolver
            };
            DataErrorsAPI.Add(error);
        }

        public override async Task<Widget> TryAddMissingObject(ICallContext context, WidgetMissingItem item)
        {
            if (!HasAddinFunctionPermission())
            {
                DotNetUtils.LogHelper.Info(
                    $"TryAddMissingObject skipped - function-insert permission not granted. file={context.FilePath} key={item.Key} table={item.Table} schemaId={item.SchemaId}");
                return null;
            }


            // The widget's schema id is preferred. The item's own SchemaId is used when there is
            // no widget. An id of zero or less adds nothing.
            var id = item.Widget?.SchemaId ?? item.SchemaId;
            if (id > 0)
            {
                // Metric widgets go through the metric catalog. All other widgets are added as a
                // function or a table.
                if (item.Widget?.Config?.IsMetric() == true)
                    return await AddMetric(context, item, id);
                return await AddFunction(context, id, item.Table);
            }
            return null;

        }

        private async Task<Widget> AddFunction(ICallContext context, int id, bool table)
        {
            try
            {
                // `table` picks TablesData or FunctionsData. Any failure is logged and gives null.
                return await (table ? ControlObjects.TablesData : ControlObjects.FunctionsData).AddOrUpdate(context, id, true);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                ExceptionUtils.LogExceptionError(e, nameof(AddFunction), null);
                return null;
            }

            return null;
        }

        // A missing metric is inserted as the metric catalog has it; a refused insert adds nothing.
        private async Task<Widget> AddMetric(ICallContext context, WidgetMissingItem item, int id)
        {
            // This call is not wrapped in a try, so exceptions pass up to TryAddMissingObject's
            // caller.
            var result = await ControlObjects.FunctionsData.AddOrUpdateMetric(context, id);
            if (!result.Success)
                DotNetUtils.LogHelper.Info($"TryAddMissingObject - metric {item.Key} not added: {result.Message}");
            return result.Success ? result.Widget : null;
        }

        /// <summary>
        /// Prefix for the resource names that the base class resolves against ExecutingAssembly.
        /// </summary>
        protected override string ResourceBaseName => "TelteBex.Properties.Resources-";

        protected override Assembly ExecutingAssembly => Assembly.GetExecutingAssembly();
        
                #region Task pane functions

        public override object ToggleShowHide(ICallContext context, string name)
        {
            return CTPManager.ToggleShowHideCTP(context, name);
        }
        public override object GetOrCreateTaskPane(ICallContext context, string name, string title, object control)
        {
            return CTPManager.GetOrCreateCTP(context, name, title, control);
        }
        public override object GetTaskPane(ICallContext context, string name)
        {
            return CTPManager.GetCTP(context, name);
        }

        public override object GetTaskPaneUserControl(ICallContext context, string name)
        {
            // Null when there is no pane with this name or the pane does not implement
            // ICustomTaskPane.
            var ctp = CTPManager.GetCTP(context, name) as ExcelDna.Integration.CustomUI.CustomTaskPane;
            return (ctp as ICustomTaskPane)?.ContentControl;
        }

        public override object ShowHideIfExist(ICallContext context, string name, bool show)
        {
            return CTPManager.ShowHideIfExist(context, name, show);
        }

        public override object ShowHideIfExist(string fileName, string name, bool show)
        {
            return CTPManager.ShowHideIfExist(fileName, name, show);
        }

        /// <summary>
        /// Marks the file's functions as using cached values, closes its panes and drops its sheet
        /// entry, in that order. A failure skips the remaining steps and is logged.
        /// </summary>
        public override void CloseForFile(string fileName)
        {
            LogHelper.Info($"Closing pane for file={fileName}");
            try
            {
                ControlObjects.CachedSettingsManager.SetIsUsingCachedValuesForDrFunctions(fileName, true);
                CTPManager.CloseForFile(fileName);
                _sheets.Remove(fileName);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"Closing pane for file={fileName}", null);
            }
        }

        public override void ChangeKeysForFile(string oldFileName, string newFileName)
        {
            LogHelper.Info($"Changing pane keys for file={oldFileName} to file={newFileName}");
            try
            {
                // Moves the pane entries from the old file name to the new one. Errors are logged
                // and not rethrown.
                CTPManager.ChangeKeysForFile(oldFileName, newFileName);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"Changing pane keys for file={oldFileName} to file={newFileName}", null);
            }
        }

        #endregion

    }
}
