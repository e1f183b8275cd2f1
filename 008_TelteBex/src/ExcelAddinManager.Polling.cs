/*
 * Runs a timer-driven poll of the server and applies what it returns to the add-in's state, and
 * sequences the refreshes done when a workbook loads. Each tick disables the timer, marks a poll
 * as in flight and refreshes notification events. It skips the server call when the user is logged
 * out or a file is loading. Otherwise it merges tracked versions, changed templates, the latest
 * release and table-scan statuses, invalidates the ribbon once if any of them changed, and re-arms
 * the timer in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;
using AddinInterfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using AddinAPI;
using AddinErrorsManager;
using AddinManagers;
using AddinManagers.Notifications;
using Talvezo.DotNet.Infra;
using Talvezo.DotNet.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using WELRAREX;
using ExcelDna.Integration.CustomUI;
using ExcelExtensions;
using ExcelExtensions.FeatureFlags;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SyncInterfaces;
using AddinMenu;
using System.Runtime.InteropServices.ComTypes;
using log4net;
using EXCEL = Microsoft.Office.Interop.Excel;
using RestSharp;
using AddinInterfaces.Models;
using DotNetUtils.Interfaces;
using AddinInterfaces.Interfaces;

namespace TelteBex
{
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {
        /// <summary>
        /// Exceptions are caught inside, so none escape this async void handler; the finally block
        /// re-arms the timer on every exit path, including the early returns.
        /// </summary>
        private async void OnTimedEventPolling(object source, EventArgs e)
        {
            try
            {
                // The timer is turned off first so that no second tick starts while this one is
                // awaiting the server call.
                if (_pollingTimer != null)
                {
                    _pollingTimer.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, "OnTimedEventPolling->enable false");
            }

            // The in-flight flag and start timestamp are written under _pollScheduleGate, the same
            // lock that guards _pollNowRequested below.
            lock (_pollScheduleGate)
            {
                _pollInFlight = true;
                _lastPollStartedAt = Stopwatch.GetTimestamp();
            }

            try
            {
                // Notification events are refreshed on every tick, even when the server poll is
                // skipped; a failure is logged and does not stop the poll.
                _notificationEvents?.Refresh();
            }
            catch (Exception ex)
            {
                NotificationLog.Failure("OnTimedEventPolling->notification events", ex);
            }

            try
            {
                try
                {
                    // Any token source left from an earlier tick is cancelled and disposed before
                    // a new one may be created.
                    CtsHelpers.SafeCancelAndDispose(_pollingCts);

                    // When logged out, a pending poll-now request is dropped so it is not carried
                    // into a later session.
                    if (!IsLoggedIn())
                    {
                        lock (_pollScheduleGate)
                        {
                            _pollNowRequested = false;
                        }
                        return;
                    }

                    // While a file is loading, the tick returns without clearing
                    // _pollNowRequested, so a requested immediate poll stays pending for the next
                    // tick.
                    if (IsAnyFileLoading())
                    {
                        return;
                    }

                    // The using block disposes this source when the poll ends, and the field is
                    // cleared after the block.
                    _pollingCts = new CancellationTokenSource();
                    using (_pollingCts)
                    {
                        try
                        {
                            List<int> allOpenedFilesVersionIds = _managedFiles.GetAllOpenedFilesVersionIds();

                            bool invalidateRibbon = false;
                            // The identity is captured before the await so that scan data from a
                            // poll started under another identity can be discarded afterwards.
                            var identityAtPollStart = CurrentIdentityToken();

                            lock (_pollScheduleGate)
                            {
                                // The request flag is cleared just before the call, so a request
                                // that arrives during the await stays set for the next cycle.
                                _pollNowRequested = false;
                            }

                            // Only Item1 of the result is read; a null Item1 is treated as a bad
                            // response further down.
                            var result = await API.AddinPolling(
                                Widgets.AllNonFunctionWidgetIds.ToList(),
                                Widgets.AllFunctionWidgetIds.ToList(),
                                allOpenedFilesVersionIds, _pollingCts.Token);

                            // LoadFromOpenFilesReports returning true is taken as a change that
                            // needs the ribbon redrawn.
                            if (result.Item1?.TrackedVersions != null &&
                                _managedFiles.LoadFromOpenFilesReports(result.Item1.TrackedVersions))
                            {
                                invalidateRibbon = true;
                            }

                            if (result.Item1 != null && !CollectionUtils.IsNullOrEmpty(result.Item1.AllReportsAndFunctions))
                            {
                                // The callback posts RaiseFileShouldRefreshChanged to
                                // SynchronizationContext, so handlers run on that context
                                // asynchronously rather than on the polling thread; a failing Post
                                // is logged.
                                Action<ManagedFileServerData, AddinInterfaces.Models.Refresh.ShouldRefreshChangedEventArgs>
                                    onRefreshChangedAction = (serverData, refreshEventArgs) =>
                                    {
                                        try
                                        {
                                            SynchronizationContext.Post((o) => { RaiseFileShouldRefreshChanged(serverData, refreshEventArgs); }, null);
                                        }
                                        catch (Exception ex)
                                        {
                                            ExceptionUtils.LogExceptionError(ex, "SynchronizationContext.Post(onRefreshChangedAction)");
                                        }
                                    };
                                if (_managedFiles.LoadChangedTemplates(result.Item1.AllReportsAndFunctions, onRefreshChangedAction))
                                {
                                    invalidateRibbon = true;
                                }
                            }

                            if (result.Item1?.LatestRelease != null)
                            {
                                if (LatestRelease == null)
                                {
                                    LatestRelease = result.Item1.LatestRelease;
                                    invalidateRibbon = true;
                                }
                                else
                                {
                                    // The null test is repeated inside the lock, and the release
                                    // is replaced only when its Version differs from the one
                                    // stored.
                                    lock (LatestRelease)
                                    {
                                        if (LatestRelease == null ||
                                            (result.Item1.LatestRelease.Version != LatestRelease.Version))
                                        {
                                            LatestRelease = result.Item1.LatestRelease;
                                            invalidateRibbon = true;
                                        }
                                    }
                                }
                            }

                            // The refreshed flag decides whether scan statuses are stored at all
                            // or cleared.
                            var scanIndicationFlagOn = RefreshScanFlags(ScanIndicationFeatureFlags.Refresh);
                            var badResponse = result.Item1 == null;

                            lock (_scanStateGate)
                            {
                                // When the identity changed during the await, newScanStatus is
                                // forced to null, so the stored statuses are cleared instead of
                                // showing another identity's data.
                                var identityChanged = CurrentIdentityToken() != identityAtPollStart;
                                var newScanStatus = identityChanged ? null : result.Item1?.TableTemplatesStatuses;
                                string scanAction;
                                bool keepPrevious;

                                // Observability: how often does the server send data the client has to discard?
                                if (!badResponse && !identityChanged)
                                {
                                    var malformedNow = newScanStatus?.MalformedCount ?? 0;
                                    // The warning depends on the previous malformed count; that
                                    // count is updated only for good responses under an unchanged
                                    // identity.
                                    if (TableTemplatesStatuses.ShouldWarnMalformed(scanIndicationFlagOn, malformedNow, _scanMalformedCount))
                                    {
                                        LogHelper.Warn($"Scan status: {malformedNow} of {newScanStatus.Count} entries malformed and ignored (scan_progress absent, negative or above 100)");
                                    }
                                    _scanMalformedCount = malformedNow;
                                }

                                // When keepPrevious is true and the flag is on,
                                // TableTemplatesStatuses is replaced by newScanStatus; when it is
                                // false, the stored value is left untouched.
                                keepPrevious = true;

                                if (identityChanged)
                                {
                                    _scanPollFailures = 0;
                                    scanAction = "identity changed while the poll was in flight";
                                }
                                else if (badResponse)
                                {
                                    _scanPollFailures++;
                                    // Example: stored statuses exist and the poll fails, so
                                    // _scanPollFailures becomes 1 and keepPrevious is false,
                                    // leaving the old statuses for one cycle. On a second failure
                                    // in a row the count is 2, and the null newScanStatus clears
                                    // them. With nothing stored, even the first failure applies
                                    // null.
                                    keepPrevious = _scanPollFailures != 1 || TableTemplatesStatuses == null;
                                    scanAction = keepPrevious
                                        ? $"poll failed {_scanPollFailures} times in a row"
                                        : "poll failed once, holding last state for one cycle";
                                    if (!keepPrevious)
                                    {
                                        LogHelper.Info($"Scan status retained. reason={scanAction}");
                                    }
                                }
                                else
                                {
                                    _scanPollFailures = 0;
                                    scanAction = newScanStatus == null
                                        ? "server sent no table_templates_statuses"
                                        : $"server reported {newScanStatus.Scanning.Count()} scanning of {newScanStatus.Count}";
                                }

                                if (scanIndicationFlagOn && keepPrevious)
                                {
                                    // A null status is compared as an empty signature, so the
                                    // ribbon is invalidated only when the displayed signature
                                    // actually changes.
                                    var signatureBefore = TableTemplatesStatuses?.DisplaySignature ?? "";
                                    TableTemplatesStatuses = newScanStatus;
                                    var signatureAfter = TableTemplatesStatuses?.DisplaySignature ?? "";

                                    if (signatureAfter != signatureBefore)
                                    {
                                        LogHelper.Info($"Scan status changed. invalidate. signature='{TableTemplatesStatuses?.DisplaySignature}', was='{signatureBefore}', reason={scanAction}");
                                        invalidateRibbon = true;
                                    }
                                }
                                else if (!scanIndicationFlagOn && TableTemplatesStatuses != null)
                                {
                                    LogHelper.Info($"Scan status changed. invalidate. signature='', reason=feature flag off");
                                    TableTemplatesStatuses = null;
                                    _scanPollFailures = 0;
                                    invalidateRibbon = true;
                                }
                            }

                            // Every source of change shares one flag, so a single invalidation
                            // covers the whole tick.
                            if (invalidateRibbon)
                            {
                                LogHelper.Debug("Open status changed. invalidate.");
                                UiContext.InvalidateRibbon();
                            }

                            identityAtPollStart = null;
                        }
                        catch (Exception exception)
                        {
                            ExceptionUtils.LogExceptionError(exception, "OnTimedEventPolling->Inner");
                        }
                    }

                    _pollingCts = null;
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "OnTimedEventPolling");
                }
            }
            finally
            {
                // Re-arming here covers the logged-out and file-loading returns as well as
                // failures.
                RestartPollingTimer();
            }
        }
        
        /// <summary>
        /// Returns false when ShouldEnd reports true at either check or when an exception is
        /// caught. Otherwise it returns the result of RefreshTablesAndFunctions, which runs after
        /// the schema refresh.
        /// </summary>
        public override async Task<bool> RefreshSchemasAndData(ICallContext context, AnalyticsData analytics = null)
        {
            try
            {
                if (ShouldEnd(context))
                    return false;

                // For an async file load, the loading indicator is set on the UI context, and the
                // finally block clears it on every exit path.
                if (context.AppEventSource == ApplicationEvents.FileLoadAsync) //Show loading on new file
                {
                    await ControlObjects.UI.SynchronizationContext;
                    ControlObjects.WP.SetFileLoading(context, true);
                    ControlObjects.UI.InvalidateRibbon();
                }

                var fullRefresh = await RefreshSchemas(context, analytics).ConfigureAwait(false);

                // After the schema refresh continues off-context, this await returns to the UI
                // context before the second ShouldEnd check and the table refresh.
                await ControlObjects.UI.SynchronizationContext;
                if (ShouldEnd(context))
                    return false;

                return await RefreshTablesAndFunctions(context, analytics).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "RefreshSchemasAndData");
            }
            finally
            {
                if (context.AppEventSource == ApplicationEvents.FileLoadAsync)
                {
                    await ControlObjects.UI.SynchronizationContext;
                    ControlObjects.WP.SetFileLoading(context, false);
                    ControlObjects.UI.InvalidateRibbon();
                }
            }

            return false;
        }
        
        /// <summary>
        /// Logs the start and end of a full refresh, with exceptions passed on to the caller.
        /// </summary>
        private async Task<bool> HandleWorkbookLoadAsync(ICallContext context, AnalyticsData analytics)
        {
            LogHelper.Info($"START Refresh full for {context.FilePath}");
            try
            {
                // The API cache is deleted before the document-open handling, so that handling
                // starts without cached API data.
                DeleteAllAPICache(context);
                bool refreshed = await HandleDocumentOpen(context, analytics);
                // Resumes on the call context's UI synchronization context before returning.
                await context.UI.SynchronizationContext;

                return refreshed;
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                LogHelper.Info($"END Refresh full for {context.FilePath}");
            }
        }
    }
}
