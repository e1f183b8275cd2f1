/*
 * Runs the Excel side of the add-in. Init builds the storage, managers, data managers and the
 * report and budget pipeline in dependency order, and publishes each one on the shared
 * ControlObjects. When CreatePollingTimer is set, it also builds a one-shot polling timer, a
 * notification dispatcher, a presence heartbeat and a notification-events controller. Their
 * schedule state (_pollNowRequested, _pollInFlight, _pollInterval and the timer) is read and
 * written only under _pollScheduleGate. Notifications can shorten or replace the next wait through
 * RequestImmediatePoll and ApplyPollInterval, and RestartPollingTimer re-arms the timer after a
 * cycle. Login changes reset scan state under _scanStateGate and clear caches on sign-out; the
 * other handlers refresh pivots and connections, track template scans during loads, and switch or
 * replay workbooks that are not compatible with Windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinAPI.API;
using AddinAPI.Filters;
using TelteBex.AI;
using TelteBex.Budgets;
using TelteBex.DatePicker;
using TelteBex.DynamicTables;
using TelteBex.Functions;
using TelteBex.Highlight;
using TelteBex.InteropWrappers;
using TelteBex.NameRanges.NameRangeCache;
using TelteBex.PublishObjects;
using TelteBex.Repair;
using TelteBex.Reports;
using TelteBex.Table;
using AddinErrorsManager;
using AddinExcelMenu.MenuHandlers;
using AddinInterfaces;
using AddinInterfaces.Draw;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Data;
using AddinInterfaces.Interfaces.Highlight;
using AddinInterfaces.Interfaces.Repair;
using AddinInterfaces.Interfaces.Reports;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using AddinManagers;
using AddinManagers.Managers;
using AddinManagers.Notifications;
using TalveZo.DotNet.Infra.Abstracts;
using TalveZo.DotNet.Infra.Services;
using WELRAREX.FeatureFlags;
using Talvezo.DotNet.Infra.Constants;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelDna.Integration;
using ExcelExtensions;
using ExcelExtensions.FeatureFlags;
using Microsoft.Office.Interop.Excel;
using SyncInterfaces.Models;
using DotNetUtils.Interfaces;

namespace TelteBex
{
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {

        public override object Application
        {
            get { return _app; }
        }

        protected override bool ShowsAgentAnnouncement => true;

        protected override string AnalyticsSource => AnalyticsConstants.EXCEL_SOURCE;
  

        /// <summary>
        /// The synchronization context for performing UI operations outside of the main thread
        /// </summary>
        public virtual SynchronizationContext SynchronizationContext => ValsaNix.WinFormsSyncContext;

        /// <summary>
        /// The first three services are assigned before base.Init. Everything after base.Init is
        /// wired through ControlObjects, so the order of assignments decides which collaborators
        /// already exist when each later constructor or Init call runs.
        /// </summary>
        public override void Init()
        {
            DataStorage = new DataStorageExcel();
            CachedSettingsManager = new ExcelCachedSettingsManager();
            CustomFunctionsInterface = new CustomFunctionsImpl();
            base.Init();

            CustomFunctions.WidgetProvider = this;
            CustomFunctions.GraphicHighlight = GraphicHighlight;

            NewCustomFunctions.ControlObjects = ControlObjects;
            // The name-ranges manager must exist first because the worksheet manager takes it in
            // its constructor.
            ControlObjects.NameRangesManager = new NameRangesManager();

            ControlObjects.WorksheetManager = new WorksheetManager(ControlObjects.NameRangesManager);
            InitExcelEvents();
            LogHelper.Info($"Windows scaling is screen{SystemUtils.GetWindowsScaling()}");

            Widgets.Ctrl = ControlObjects;
            ControlObjects.DetachedObjectsManager = new DetachedObjectsManager()
            {
                ControlObjects = ControlObjects
            };

            ControlObjects.HighlightObjectsManager = new HighlightObjectsManager(ControlObjects);
            ControlObjects.DatePickerManager = new DatePickerManager(ControlObjects);
            ControlObjects.ProcessManager = new ProcessManager();

            // Both filter storages are initialised before they are published, so ControlObjects
            // never exposes an uninitialised storage.
            var globalFilters = new GlobalFilterStorage { ControlObjects = ControlObjects };
            globalFilters.Init();

            ControlObjects.GlobalFilters = GlobalFilterStorage = globalFilters;

            var tableFilters = new TableFilterStorage { ControlObjects = ControlObjects };
            tableFilters.Init();

            ControlObjects.TableFilters = TableFilterStorage = tableFilters;

            // Initialize TagsManager
            _tagsManager = new TagsManager { ControlObjects = ControlObjects };
            _tagsManager.Init();

            // Initialize AI Query Processor
            try
            {
                // If this constructor throws, neither _aiQueryProcessor nor
                // ControlObjects.AIQueryProcessor is assigned here, so any consumer must cope with
                // the processor being absent.
                _aiQueryProcessor = new AIQueryProcessor(ControlObjects);
                ControlObjects.AIQueryProcessor = _aiQueryProcessor;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(AIQueryProcessor), true);
                // Continue without AI Query Processor - not critical for core functionality
            }

            // These two instances are shared: the same service and design handler go into
            // DynamicRangeDraw and into DynamicRangesDataManager further down.
            var rangeNameRangesService = new DynamicRangeNameRangesService(ControlObjects.NameRangesManager);
            var forecastModuleDesignHandler = new ForecastModuleDesignHandler(new ForecastModuleFunctionParser(), ControlObjects);
            ControlObjects.Draw = DrawManager = new DrawManager(new DynamicRangeDraw(rangeNameRangesService, forecastModuleDesignHandler, ControlObjects))
            {
                ControlObjects = ControlObjects
            };

            ControlObjects.PerformanceManager = new PerformanceSummaryManager();

            // DrawManager.Init runs only after the performance manager is set on ControlObjects.
            DrawManager.Init();

            var functionsDataManager = new FunctionDataManager(ControlObjects);
            functionsDataManager.Init();
            ControlObjects.FunctionsData = functionsDataManager;

            var tableDataManager = new TableDataManager(ControlObjects);
            tableDataManager.Init();
            ControlObjects.TablesData = tableDataManager;

            var dynamicRangesDataManager = new DynamicRangesDataManager(ControlObjects, rangeNameRangesService, forecastModuleDesignHandler);
            dynamicRangesDataManager.Init();
             ControlObjects.DynamicRangesData = dynamicRangesDataManager;        
            // One DrawingUtils instance is shared by the cell wrapper, the style wrapper and the
            // publish-object data manager.
            var drawingUtils = new DrawingUtils();
            var reportNameRangesServices = new ReportNameRangesProvider();

            var budgetNameRangesServices = new BudgetNameRangesProvider();

            var worksheetWrapper = new InteropWorksheetWrapper();

            var cellWrapper = new InteropCellWrapper(drawingUtils);

            var rangeWrapper = new InteropRangeWrapper();
            var styleWrapper = new InteropStyleWrapper(drawingUtils);
            // The formula builder combines the report and budget name-range providers, so one
            // updater serves both reports and budgets.
            var reportDataUpdater = new InteropReportDataUpdater(
                new ReportFormulaBuilder<Worksheet>(reportNameRangesServices, budgetNameRangesServices, new InteropOffsetAddressProvider()),
                worksheetWrapper,
                rangeWrapper,
                cellWrapper,
                styleWrapper
            );

            var reportMetadataHandler = new ReportMetadataHandler(DataStorage, ControlObjects.NameRangesManager);
            var budgetsMetadataHandler = new BudgetsMetadataHandler(DataStorage, ControlObjects.NameRangesManager);
            var reportCellOffsetHandler = new ReportCellOffsetHandler();
            var budgetIdsMigrator = new BudgetIdsMigrator(reportNameRangesServices, budgetNameRangesServices, ControlObjects.NameRangesManager);
            var reportFunctionsHandler = new ReportFunctionsHandler(ControlObjects);
            var reportFiltersHandler = new ReportFiltersHandler(ControlObjects);
            var reportStylesHandler = new ReportStylesHandler(styleWrapper);
            // The commands activator and the function, filter and style handlers are built once
            // and passed to both ReportsManager and BudgetsManager. Reports and budgets therefore
            // share their state and the style wrapper used by the data updater.
            var reportCommandsActivator = new ReportCommandsActivator(ControlObjects, reportDataUpdater, reportMetadataHandler, budgetsMetadataHandler, reportNameRangesServices, budgetNameRangesServices, reportCellOffsetHandler, budgetIdsMigrator, reportStylesHandler);
            var reportsManager = new ReportsManager(ControlObjects, reportNameRangesServices, reportMetadataHandler, reportCommandsActivator, reportFunctionsHandler, reportFiltersHandler, reportStylesHandler);
            reportsManager.Init();

            ControlObjects.ReportsManager = reportsManager;

            var budgetsManager = new BudgetsManager(ControlObjects, budgetNameRangesServices, budgetsMetadataHandler, reportCommandsActivator, reportFunctionsHandler, reportFiltersHandler, reportStylesHandler);
            budgetsManager.Init();
            ControlObjects.BudgetsManager = budgetsManager;

            DateService dateUtils = new DateService();
            var publishObjectDataManager = new PublishObjectDataManager(ControlObjects, dateUtils, drawingUtils);
            publishObjectDataManager.Init();
            ControlObjects.PublishObjectData = publishObjectDataManager;

            _systemEventsHandler = new SystemEventsHandler(ControlObjects);
            _systemEventsHandler.Init();

            ControlObjects.GlobalFiltersAPI = new GlobalFiltersAPI(ControlObjects.AppContext, ControlObjects);

            LogHelper.Info($"Excel App version is {_app.TryGetVersion()}");

            // These subscriptions are the entry points for the login and save-as handlers defined
            // below.
            GlobalEvents.LoginStatusChanged += GlobalEvents_LoginStatusChanged;
            GlobalEvents.FileSavedAs += GlobalEvents_FileSavedAs;

            _dataErrorsTester = new DataErrorsTester(ControlObjects);
            _dataErrorsTester.Load();
            ControlObjects.DataErrorsTester = _dataErrorsTester;
            ControlObjects.FunctionsAPI = FunctionsAPI;
            ControlObjects.TablesAPI = TablesAPI;
            ControlObjects.DynamicRangesAPI = DynamicRangesAPI;
            ControlObjects.CallerInfoProvider = new ExcelCallerProvider(_app);

            LoadLanguageResources();
            // Everything in this block exists only when CreatePollingTimer is true. The polling
            // helpers below return early when _pollingTimer is null.
            if (CreatePollingTimer)
            {

                // The first wait is 10 * 1000 = 10,000 ms. With AutoReset false, each Elapsed
                // fires once, and the next wait comes only from RestartPollingTimer.
                _pollingTimer = new System.Timers.Timer(10 * 1000);
                _pollingTimer.Elapsed += OnTimedEventPolling;
                _pollingTimer.Enabled = true;
                _pollingTimer.AutoReset = false;
                _pollingTimer.Start();

                _notificationDispatcher = new NotificationEventDispatcher(
                    new AddinNotificationSink(this),
                    NotificationEventDispatcher.DefaultDebounce);

                // The heartbeat gets delegates, not values: identity, open-file version ids and
                // the ribbon are read again each time it runs. It also shares _scanStateGate with
                // the scan-state code in this class.
                _presenceHeartbeat = new PresenceHeartbeat(
                    () => CurrentIdentityToken(),
                    _scanStateGate,
                    () => _managedFiles.GetAllOpenedFilesVersionIds(),
                    SendPresenceHeartbeatAsync,
                    openedBy => _managedFiles.ApplyOpenedBy(openedBy),
                    () => UiContext?.InvalidateRibbon());

                // The controller ties notifications to the poll schedule. RequestImmediatePoll and
                // ApplyPollInterval are its callbacks, and each listener it creates watches a
                // "notifications" folder under AppStoragePath.
                _notificationEvents = new NotificationEventsController(
                    NotificationEventsFeatureFlags.Refresh,
                    onEvent => new NotificationFileListener(
                        Path.Combine(AppContext.AppStoragePath, "notifications"),
                        () => CurrentNotificationIdentity(),
                        _scanStateGate,
                        onEvent,
                        true,
                        250),
                    RequestImmediatePoll,
                    interval => ApplyPollInterval(interval),
                    true,
                    _notificationDispatcher,
                    _presenceHeartbeat);
            }
        }

        /// <summary>
        /// Presence-heartbeat sender: the uploaded-files heartbeat round trip plus the
        /// shared login check.
        /// </summary>
        private async Task<HeartbeatResponse> SendPresenceHeartbeatAsync(
            IReadOnlyList<int> versions,
            CancellationToken cancellationToken)
        {
            if (!IsLoggedIn())
            {
                // Signed out: nothing to send and nothing to adopt.
                return new HeartbeatResponse(null, null);
            }

            // ConfigureAwait(false) lets the rest of the method run off the calling context;
            // nothing after the await touches the UI.
            var (json, httpResult) = await API
                .AddinHeartbeat(versions.ToList(), cancellationToken)
                .ConfigureAwait(false);
            // Any payload counts as success: the status is reported as OK, and the opened-by data
            // is parsed from the JSON.
            if (json != null)
            {
                return new HeartbeatResponse(
                    HttpStatusCode.OK,
                    PresenceHeartbeat.ParseOpenedBy(json));
            }

            // No payload: propagate whatever status the HTTP layer observed.
            var code = httpResult?.HttpCode ?? 0;
            // A missing result or a zero code becomes a null status. For example, a null
            // httpResult gives code 0 and so a null status, while 503 is passed on as 503 with no
            // payload.
            return new HeartbeatResponse(
                code == 0 ? (HttpStatusCode?)null : code,
                null);
        }

        /// <summary>
        /// Sink identity derived from live app settings at every read.
        /// </summary>
        private NotificationIdentity CurrentNotificationIdentity()
        {
            // A new identity is built on every call, so the listener sees account switches.
            // Missing ids fall back to 0 and a missing session to null.
            var config = AppContext?.ConfigSettings;
            return new NotificationIdentity(
                config?.UserId ?? 0,
                config?.OrganizationId ?? 0,
                config?.SessionId);
        }

        /// <summary>
        /// Asks for the next poll as soon as the schedule allows. While a cycle is in flight
        /// or the timer is not running, the request is only remembered.
        /// </summary>
        private void RequestImmediatePoll()
        {
            try
            {
                // The flag is set before the in-flight check. A request that arrives during a
                // cycle is therefore still seen when RestartPollingTimer calls
                // NextPollDelayLocked.
                lock (_pollScheduleGate)
                {
                    // Remember the request even while a cycle is in flight.
                    _pollNowRequested = true;
                    var timer = _pollingTimer;
                    if (_pollInFlight || timer == null || !timer.Enabled)
                    {
                        return;
                    }
                    // Setting Interval on a running System.Timers.Timer restarts its countdown.
                    // NextPollDelayLocked also consumes the urgency flag here, so one request
                    // shortens one wait.
                    timer.Interval = NextPollDelayLocked().TotalMilliseconds;
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged at debug level and never reach the notification
                // controller.
                LogHelper.Debug($"RequestImmediatePoll failed: {ex}");
            }
        }

        /// <summary>
        /// Adopt the server-driven cadence for the timer's next wait.
        /// </summary>
        private void ApplyPollInterval(TimeSpan interval)
        {
            try
            {
                lock (_pollScheduleGate)
                {
                    // The interval is always stored, even when it is not applied now, so the next
                    // RestartPollingTimer picks it up.
                    _pollInterval = interval;
                    var timer = _pollingTimer;
                    // While an urgent request is pending, the full interval is not applied.
                    // Otherwise it would replace the shorter delay that RequestImmediatePoll has
                    // just armed.
                    if (_pollInFlight || _pollNowRequested || timer == null || !timer.Enabled)
                    {
                        return; // applied at the next RestartPollingTimer
                    }
                    timer.Interval = interval.TotalMilliseconds;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Debug($"ApplyPollInterval failed: {ex}");
            }
        }

        /// <summary>
        /// The next wait, measured from this cycle's start, taking the urgency flag and
        /// the current poll interval into account.
        /// </summary>
        private TimeSpan NextPollDelayLocked()
        {
            // Must be called while holding _pollScheduleGate, as all three callers do. Elapsed
            // time comes from Stopwatch ticks: a difference of 3 × Stopwatch.Frequency ticks since
            // _lastPollStartedAt gives 3 seconds.
            TimeSpan cycleElapsed = TimeSpan.FromSeconds(
                (Stopwatch.GetTimestamp() - _lastPollStartedAt) / (double)Stopwatch.Frequency);
            // Consume the urgency flag once.
            bool urgent = _pollNowRequested;
            _pollNowRequested = false;
            return NotificationPollSchedule.NextDelay(urgent, cycleElapsed, _pollInterval);
        }

        /// <summary>
        /// Arm the next poll with the delay from <see cref="NextPollDelayLocked"/>.
        /// </summary>
        private void RestartPollingTimer()
        {
            var timer = _pollingTimer;
            // Without a timer (polling disabled) there is nothing to re-arm.
            if (timer == null)
            {
                return;
            }

            lock (_pollScheduleGate)
            {
                // Clearing the in-flight flag under the lock lets RequestImmediatePoll and
                // ApplyPollInterval change the interval again from this point on.
                _pollInFlight = false;
                try
                {
                    timer.Interval = NextPollDelayLocked().TotalMilliseconds;
                }
                catch (Exception ex)
                {
                    // If computing the interval fails, the timer is still restarted with its
                    // previous interval, so polling does not stop.
                    LogHelper.Debug($"RestartPollingTimer interval failed: {ex}");
                }
                SystemTimer.SafeRestart(timer);
            }
        }

        /// <summary>terminology notes: fileid == filemetaid == filesversionid In addition: druiId and docid is the same </summary>
        /// <param name="context">The calling context</param>
        public override void DeleteAllCache(ICallContext context)
        {
            // A null context clears the data of every widget; otherwise only the widgets for that
            // context are cleared. The storage, API and custom-function caches are cleared in both
            // cases.
            if (context == null)
            {
                Widgets?.CleanAllData();
            }
            else
            {
                Widgets?.For(context).CleanAllData();
            }
            DataStorage?.ClearCache();
            DeleteAllAPICache(context);
            CustomFunctionsInterface?.Clear();
        }

        private string CurrentIdentityToken()
        {
            var config = AppContext?.ConfigSettings;
            // Gives the text "userId|orgId", for example "12|3". Missing settings give "0|0",
            // which the heartbeat receives as its identity.
            return $"{config?.UserId ?? 0}|{config?.OrganizationId ?? 0}";
        }

        protected void GlobalEvents_LoginStatusChanged(bool isLogged)
        {
            NewCustomFunctions.ClearCache();
            UnleashFeatureFlagsProvider.InvalidateInstance();
            // These resets share a lock with the scan-indication read of TableTemplatesStatuses
            // and with the heartbeat and listener, so none of them sees a half-reset state.
            lock (_scanStateGate)
            {
                // Feature flags re-resolve at the login-status boundary.
                ScanIndicationFeatureFlags.Invalidate();
                ScanProgressAnalyticsFeatureFlags.Invalidate();
                NotificationEventsFeatureFlags.Invalidate();
                TableTemplatesStatuses = null;                                 // drop any cached template metadata for the previous account
                _scanPollFailures = 0;
                _scanMalformedCount = 0;
            }
            _notificationEvents?.OnLoginChanged();

            // On sign-out, managed files are dropped and every cache is cleared (null context
            // means all widgets). On sign-in, only ExcelEvents can retry its bootstrap.
            if (isLogged == false)
            {
                _managedFiles.Clear();
                DeleteAllCache(null);
            }
            else if (_events is ExcelEvents excelEvents)
            {
                excelEvents.RetryBootstrapAfterLogin();
            }
            // Ribbon invalidation is wrapped in a try block, so a failure there is logged and does
            // not escape the event handler.
            try
            {
                UiContext.InvalidateRibbon();
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(GlobalEvents_LoginStatusChanged), true);
            }
        }
        private void GlobalEvents_FileSavedAs(ICallContext context, string prevFileName)
        {
            // Moves the cached settings from the old file name to the context's new path.
            CachedSettingsManager?.OnFileNameChanged(prevFileName, context.FilePath);
        }

        public override void StopAndProcessAfterMessageFilter(ICallContext context, bool refreshPivotsAndConnections)
        {
            try
            {
                // Zero-when-missing mode stays on for the whole refresh, and the finally block
                // turns it off again, even on an exception or on the early return after
                // cancellation.
                ControlObjects.Functions.ReturnZeroWhenMissingMode(true);
                base.StopAndProcessAfterMessageFilter(context, refreshPivotsAndConnections);

                if (refreshPivotsAndConnections == true)
                {
                    var workbook = context.RunningApp.Document.AsWorkbook();
                    // Only pivots whose list name has one of the two prefixes are refreshed. The
                    // callback pumps UI messages between refreshes and swallows any error from
                    // doing so.
                    workbook.TryRefreshPivotsByListName(WidgetTableConstants.DR_LIST_PREFIX, DrillDownAPI.TableTemplatePrefix,
                        (_, __) => { try { UiContext.DoEvents(); } catch { } }, context.Cts.Token);
                    // A cancellation during the pivot refresh skips the connection refresh and the
                    // filter reapply.
                    if (context.Cts.IsCancellationRequested)
                    {
                        return;
                    }

                        var prop = DataStorage.IsRefreshConnections(workbook);
                    // Connections are refreshed only when the stored property is explicitly true;
                    // null or false skips this step.
                    if (prop.HasValue && prop.Value == true)
                    {
                        workbook.TryRefreshConnectionsByListName(WidgetTableConstants.DR_LIST_PREFIX, context.Cts.Token);
                    }

                    if (DataStorage.IsReapplySheetFilters(workbook))
                    {
                        LogHelper.Info("ReapplyFilters");
                        workbook.Worksheets.ReapplyFilters();
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(StopAndProcessAfterMessageFilter), true);
            }
            finally
            {
                ControlObjects.Functions.ReturnZeroWhenMissingMode(false);
            }
        }

        private async Task<WidgetSchemas> LoadTablesAndFunctions(ICallContext context, WidgetConfigs allConfigs)
        {
            // do not refresh when scan API performance indication is enabled
            bool scanIndicationValue = RefreshScanFlags(() => ScanIndicationFeatureFlags.IsEnable());

            var handler = GetLoadHandler(context);
            var allSchemas = await handler.LoadTablesAndFunctionsToView(allConfigs, allBackendSchemas =>
            {
                if (scanIndicationValue == false)
                {
                    return;
                }

                // skip the widget configurations that representing Metric, because there is no need to refresh it when scan API performance indication is enabled
                ReportSkippedMetricConfigs(allConfigs);

                // The indication task is discarded, not awaited, so the loaded schemas are
                // returned without waiting for the ribbon update.
                _ = ScanApiPerformanceIndication(context, allConfigs, allBackendSchemas);
            });

            return allSchemas;
        }

        /// <summary>
        /// The scan-in-progress indication for a load: the loaded tables and functions (metrics left
        /// out) whose template the server is scanning now are logged, and the ribbon is invalidated so
        /// its scan indication shows them.
        /// </summary>
        private async Task ScanApiPerformanceIndication(ICallContext context, WidgetConfigs allConfigs, WidgetSchemas allBackendSchemas)
        {
            // Resumes through the class's SynchronizationContext before doing the work that ends
            // in a ribbon invalidation.
            await SynchronizationContext;
            // Null configs become an empty set, and metrics are left out.
            var ids = new HashSet<int>((allConfigs ?? new WidgetConfigs()).Where(c => !c.IsMetric()).Select(c => c.Id));
            // Collects template ids of loaded non-metric widgets as invariant strings,
            // deduplicated. For example, configs 5, 6 and 7 with schemas 5→42, 6→42 and 7 without
            // a template give ["42"].
            var templateIds = (allBackendSchemas ?? new WidgetSchemas()).Where(s => s != null && ids.Contains(s.Id) && s.TemplateId != null)
                .Select(s => s.TemplateId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).Distinct().ToList();
            List<string> scanning;
            lock (_scanStateGate)
            {
                // The scanning keys are read under the scan lock and kept only if they belong to
                // this load. Null statuses give an empty list.
                scanning = TableTemplatesStatuses?.Scanning?.Select(s => s.Key).Where(templateIds.Contains).ToList() ?? new List<string>();
            }

            // When nothing is scanning, nothing is logged and the ribbon is left alone.
            if (scanning.Count == 0)
            {
                return;
            }

            LogHelper.Info($"LoadTablesAndFunctions -> {context.FilePath}: template(s) {string.Join(", ", scanning)} still scanning");
            UiContext?.InvalidateRibbon();
        }

        /// <summary>
        /// Refreshes the scan progress analytics flags and then the scan indication flag.
        /// </summary>
        /// <param name="refreshScanIndication">Refreshes and returns the scan indication flag</param>
        internal static bool RefreshScanFlags(Func<bool> refreshScanIndication)
        {
            // The analytics flags are always refreshed first, and only then does the supplied
            // delegate refresh the scan-indication flag and return its value.
            ScanProgressAnalyticsFeatureFlags.Refresh();
            return refreshScanIndication();
        }

        /// <summary>
        /// Reports metric widget configurations that are skipped when scan API performance indication is enabled,
        /// because metrics do not need to be refreshed in that mode.
        /// </summary>
        /// <param name="allConfigs">The complete widget configuration set being loaded; metric configurations are the subset of it that gets skipped</param>
        internal static void ReportSkippedMetricConfigs(WidgetConfigs allConfigs)
        {
            // The count is logged only when there is at least one metric config.
            var widgetConfigs = allConfigs?.GetMetrics();
            if (widgetConfigs.IsNullOrEmpty() == false)
            {
                LogHelper.Info($"LoadTablesAndFunctions -> skipping {widgetConfigs.Count} metric widget config(s)");
            }
        }

        private BaseLoadHandler GetLoadHandler(ICallContext context)
        {
            // Workbook open and link-opened events get the open-specific handler; every other
            // event source uses the base handler.
            if (context.AppEventSource == ApplicationEvents.WorkbookOpen || context.AppEventSource == ApplicationEvents.WorkbookLinkOpened)
            {
                return new OpenLoadHandler(context, ControlObjects);

            }
            return new BaseLoadHandler(context, ControlObjects);
        }

        //FYI - this is 'On before sheet delete' the delete will happen after the method.
        public override async Task<bool> HandleSheetDeletion(ICallContext context, string sheetName, AnalyticsData analytics = null)
        {
            // When the two-argument overload declines the deletion, the widgets are left
            // untouched. A sheet without a widget part still returns true.
            var result = await HandleSheetDeletion(context, sheetName);
            if (result == false)
            {
                return false;
            }

            var widgetPart = Widgets.For(context.FilePath, sheetName);

            widgetPart?.CleanAllData();
            return true;
        }

        public override async Task<bool> HandleSheetActivated(ICallContext context, string sheetName, AnalyticsData analytics = null)
        {
            // When the two-argument overload declines the activation, the widgets are not
            // notified. A sheet without a widget part still returns true.
            var result = await HandleSheetActivated(context, sheetName);
            if (result == false)
            {
                return false;
            }

            var widgetPart = Widgets.For(context.FilePath, sheetName);

            widgetPart?.SheetActivated();
            return true;
        }

        /// <summary>
        /// Returns true only when the current workbook is considered switched or abandoned. The
        /// saving-platform tag is created first, whether or not a switch follows.
        /// </summary>
        private async Task<bool> SwitchDocumentAccordingToOsIfNeeded(ICallContext context)
        {
            try
            {
                _tagsManager.CreateSavingPlatformIfNotExists(context);
                var downloadHandler = ControlObjects.MenuManager.TryGetHandler("download_os_compatible_file");

                // A missing or disabled download handler means the file needs no switch.
                if (downloadHandler == null || downloadHandler.IsEnabled(context) == false)
                {
                    return false;
                }

                LogHelper.Warn($"The file = {context.FilePath} is not windows compatible - Trying to switch it");

                ControlObjects.API.SendTrackAnalytics(new AnalyticsDataExcel(AnalyticsConstants.COM_JS_WINDOWS_FILE_COMPATIBILITY, context), context.Cts.Token);

                await downloadHandler.Do(context);

                // The concrete handler can report directly whether this path was abandoned, which
                // is used instead of the IsEnabled guess below.
                if (downloadHandler is DownloadOsCompatibleFile downloadHandlerCasted)
                {
                    return downloadHandlerCasted.WasWorkbookAbandoned(context.FilePath);
                }

                // A handler that is still enabled did not switch the workbook.
                if (downloadHandler.IsEnabled(context))
                {
                    return false;
                }

                LogHelper.Warn($"SwitchDocumentAccordingToOsIfNeeded -> assuming the workbook was switched from IsEnabled alone; outcome not confirmed");
                return true;
            }
            catch (Exception ex)
            {
                // On any exception the error is logged and the method falls through to return
                // false.
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(SwitchDocumentAccordingToOsIfNeeded)}", true);
            }

            return false;
        }

        /// <summary>
        /// Drives the open handling once for a workbook that was reopened after an OS switch.
        /// Replays at most once per path, to avoid a switch loop.
        /// </summary>
        private async Task DriveOpenHandlingForReopenedWorkbook(string localPath)
        {
            try
            {
                // Nothing is driven unless the events object is an ExcelEvents and the path is not
                // blank.
                if ((_events is ExcelEvents openEvents) == false
                    || string.IsNullOrWhiteSpace(localPath))
                {
                    return;
                }

                if (_openReplayedByPath.ContainsKey(localPath))
                {
                    LogHelper.Warn($"DriveOpenHandlingForReopenedWorkbook -> already replayed open handling for this file and the switch fired again; the downloaded version is still not Windows-compatible. Not replaying, to avoid a switch loop");
                    return;
                }

                // The replay mark is written only after the workbook is found and its registry is
                // empty. These early returns therefore do not use up the single replay for this
                // path.
                var reopenedWorkbook = TryFindOpenWorkbook(localPath);
                if (reopenedWorkbook == null)
                {
                    LogHelper.Warn($"DriveOpenHandlingForReopenedWorkbook -> reopened workbook not present yet; open handling not driven");
                    return;
                }

                if (ControlObjects.WP.Widgets.For(localPath).Count > 0)
                {
                    LogHelper.Info($"DriveOpenHandlingForReopenedWorkbook -> registry already populated; nothing to drive");
                    return;
                }

                // The path is marked before driving the open, so a switch that fires again during
                // the replay finds the mark and stops.
                _openReplayedByPath[localPath] = true;
                await openEvents.DriveWorkbookOpen(reopenedWorkbook, "os-switch-reopen");
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(DriveOpenHandlingForReopenedWorkbook), true);
            }
        }
    }
}
