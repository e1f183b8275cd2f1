/*
 * Bundles the add-in's services into one object that is passed around, and adds a small amount of
 * behaviour of its own. It tracks whether the server has refused the current session, firing
 * OnSessionExpired once per refusal and ignoring answers that belong to an earlier session. It
 * also builds the workbook's request inputs (reference date and reporting currency). A disposable
 * scope can pin those inputs, read once on the calling thread, so that later requests for the same
 * file reuse them instead of reading the workbook again.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Data;
using SyncInterfaces.Interfaces;

namespace AddinInterfaces.Models
{
    public class ControlObjects
    {
        public IAddinManager AddinManager { get; set; }
        public IDRApi API { get; set; }
        public IWidgetDataProvider WP { get; set; }
        public IGlobalEventsSubscriber GlobalEvents { get; set; }
        public IGlobalEventsPublisher GlobalEventsPublisher { get; set; }
        public IDrawManager Draw { get; set; }
        public IPerformanceSummaryManager PerformanceManager { get; set; }
        public IUIContext UI { get; set; }
        public ICachedSettingsManager CachedSettingsManager { get; set; }
        public IDataStorage DataStorage { get; set; }
        public ICustomFunctions Functions { get; set; }
        public IWidgetEventsPublisher WidgetEventsPublisher { get; set; }
        public IWidgetEventsSubscriber WidgetEvents { get; set; }
        public IDynamicRangeEventsPublisher DynamicRangeEventsPublisher { get; set; }
        public IDynamicRangeEventsSubscriber DynamicRangeEventsSubscriber { get; set; }
        public IAddinTasks AddinTasks { get; set; }
        public IServerDataProvider FunctionsData { get; set; }
        /// <summary>
        /// FunctionsData, TablesData, WidgetsData and WidgetsTableData share one interface type, so
        /// only the property name tells them apart; PublishObjectData adds the published ranges.
        /// </summary>
        public IServerDataProvider TablesData { get; set; }
        public IServerDynamicRangesDataProvider DynamicRangesData { get; set; }
        public IServerDataProvider WidgetsData { get; set; }
    public IServerDataProvider WidgetsTableData { get; set; }
    public Interfaces.PublishRange.IPublishRangeManager PublishObjectData { get; set; }
        public IExternalAppAPI ExternalAppAPI { get; set; }
        public IFilterEventsSubscriber FilterEvents { get; set; }
        public IFilterEventsPublisher FilterPublishEvents { get; set; }
        public IFilterStorage GlobalFilters { get; set; }
        public IFilterStorage TableFilters { get; set; }
        public ITemplatesAPI TemplatesAPI { get; set; }
        public IFilters Filters { get; set; }
        public IAlertsManager Alerts { get; set; }
        public IDataSelectorStorage DataSelectorStorage { get; set; }
        public IRollForwardManager RollForwardManager { get; set; }
        public IGraphicHighlight GraphicHighlight { get; set; }
        public IDataErrorsAPI DataErrorsAPI { get; set; }
        public IMenuManager MenuManager { get; set; }
    public IAppContext AppContext { get; set; } 
    public IPublishObjectsAPI PublishObjectsAPI { get; set; }
        public IGlobalFiltersAPI GlobalFiltersAPI { get; set; }
        public IFilesManager FilesManager { get; set; }
        public IDrillDownAPI DrillDownAPI { get; set; }
        public IFileCleaner FileCleaner { get; set; }
        public IDataErrorsTester DataErrorsTester { get; set; }
        public IFunctionsAPI FunctionsAPI { get; set; }
        public ITablesAPI TablesAPI { get; set; }
        public IDynamicRangesAPI DynamicRangesAPI { get; set; }
        public ICallerInfoProvider CallerInfoProvider { get; set; }
        public IResourceManager RM { get; set; }
        public INameRangesManager NameRangesManager { get; set; }
        /// <summary>
        /// Unlike the service properties, which stay null until they are assigned, this store and
        /// the three gates below are created with the object.
        /// </summary>
        public UnreachedFilterStore UnreachedFilters { get; set; } = new UnreachedFilterStore();
        public ICalculationModeSwitcher CalculationModeSwitcher { get; set; }
        public Interfaces.Repair.IDetachedObjectsManager DetachedObjectsManager { get; set; }
        public Interfaces.Repair.IDetachedObjectsEventsPublisher DetachedObjectsEventsPublisher { get; set; }
        public Interfaces.Repair.IDetachedObjectsEventsSubscriber DetachedObjectsEventsSubscriber { get; set; }
        public Interfaces.Reports.IReportsManager ReportsManager { get; set; }
        public Interfaces.Budgets.IBudgetsManager BudgetsManager { get; set; }
        public Interfaces.Highlight.IHighlightObjectsManager HighlightObjectsManager { get; set; }
        public IDatePickerManager DatePickerManager { get; set; }
        public IProcessManager ProcessManager { get; set; }
        /// <summary>Puts text on the clipboard; when unset, callers use the system clipboard.</summary>
        public System.Action<string> SetClipboardText { get; set; }
        public Interfaces.WorksheetManager.IWorksheetManager WorksheetManager { get; set; }

        /// <summary>
        /// Called once when the server refuses the current session.
        /// </summary>
        public System.Action OnSessionExpired { get; set; }
        /// <summary>
        /// Set by the first accepted failure and cleared by a success for the current session or by
        /// ResetSessionExpiredFlag; it is what keeps OnSessionExpired from firing again.
        /// </summary>
        public bool WasSessionExpired { get; private set; }
        public void ResetSessionExpiredFlag() => WasSessionExpired = false;

        /// <summary>
        /// An answer counts only for the session it was sent under while that session is still the
        /// current one; the first refusal of that session ends it.
        /// </summary>
        public void ReportAuthSuccess(string sessionIdAtSend)
        {
            // A success that belongs to an older session does not clear the flag, so a late answer
            // cannot undo the expiry of the current session.
            if (IsCurrentSession(sessionIdAtSend))
                WasSessionExpired = false;
        }

        public void ReportAuthFailure(string sessionIdAtSend)
        {
            // Failures from a stale session are ignored, and so is any failure after the first
            // one, so OnSessionExpired runs once until a success or a reset clears the flag.
            if (!IsCurrentSession(sessionIdAtSend) || WasSessionExpired)
                return;
            WasSessionExpired = true;
            OnSessionExpired?.Invoke();
        }

        /// <summary>
        /// An empty or null id never matches, and neither does any id while AppContext or its
        /// settings are unset.
        /// </summary>
        private bool IsCurrentSession(string sessionId) => !string.IsNullOrEmpty(sessionId) && sessionId == AppContext?.ConfigSettings?.SessionId;

        /// <summary>
        /// What a data request sends about the workbook: its reference date (the date picker's value, when set) and its reporting currency.
        /// </summary>
        public string GetWorkbookCurrencyCode(ICallContext context) => AddinManager?.GetReportingCurrencyOrNull(context);

        /// <summary>
        /// Returns the pinned inputs only while a scope is open for this exact file path. Otherwise
        /// it builds new inputs: a reference date only when the date picker has a value, and the
        /// currency only when AddinManager is set.
        /// </summary>
        public WorkbookRequestInputs GetWorkbookRequestInputs(ICallContext context) => _scopedInputs != null && context?.FilePath != null && context.FilePath == _scopedInputsFile ? _scopedInputs : new WorkbookRequestInputs
        {
            ReferenceDate = DatePickerManager != null && DatePickerManager.IsDatePickerValueExists(context) ? DatePickerManager.GetDatePickerValueAsUnixTimestampLong(context) : (long?)null,
            CurrencyCode = AddinManager?.GetReportingCurrencyOrNull(context)
        };
        public IAIQueryProcessor AIQueryProcessor { get; set; }
        public Metrics.WidgetlessMetricCells WidgetlessMetricCells { get; } = new Metrics.WidgetlessMetricCells();
        public WidgetRegistryGate WidgetRegistryGate { get; } = new WidgetRegistryGate();
        public SessionExpiryGate SessionExpiryGate { get; } = new SessionExpiryGate();

        private string _scopedInputsFile;
        private WorkbookRequestInputs _scopedInputs;

        /// <summary>
        /// Reads the workbook's request inputs once, on the calling (Excel) thread, and hands them to
        /// every GetWorkbookRequestInputs of that file until the scope is disposed, so data requests
        /// running off the UI thread do not touch the workbook.
        /// </summary>
        public System.IDisposable BeginWorkbookRequestInputsScope(ICallContext context)
        {
            // The outer scope's file and inputs are kept so that disposing this scope restores
            // them, which lets scopes nest.
            var previousFile = _scopedInputsFile;
            var previousInputs = _scopedInputs;
            // The inputs are read before the fields change, so a nested scope on the same file
            // reuses the outer scope's pinned inputs rather than reading the workbook again.
            var inputs = GetWorkbookRequestInputs(context);
            _scopedInputsFile = context?.FilePath;
            _scopedInputs = inputs;
            return new RequestInputsScope(() => { _scopedInputsFile = previousFile; _scopedInputs = previousInputs; });
        }

        private sealed class RequestInputsScope : System.IDisposable
        {
            private System.Action _end;
            public RequestInputsScope(System.Action end) => _end = end;
            /// <summary>
            /// The exchange clears the callback as it takes it, so the restore runs at most once
            /// even if Dispose is called again or from two threads.
            /// </summary>
            public void Dispose() => System.Threading.Interlocked.Exchange(ref _end, null)?.Invoke();
        }
    }

}
