/*
 * Serves as the abstract base of an Excel add-in manager. Init builds the shared services (events,
 * API clients, filter and file managers) and copies them into ControlObjects. It keeps one
 * server-data record per workbook in _managedFiles, keyed by file path, and fetches widget, table
 * and function data from the server using merged global filters. When CreateConfigTimer is set, a
 * 2-second WinForms timer polls the stored config to detect login, logout and user switches,
 * raises login events, flags every known file for a full refresh, and tracks whether the UI app
 * windows are open. Subclasses supply the host-specific members such as task panes, call contexts
 * and refresh handlers, and Init must run before most other members because it creates the objects
 * they use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinAPI;
using AddinAPI.API;
using AddinAPI.Common;
using AddinAPI.Urls;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Performance;
using AddinInterfaces.Models.Widgets;
using AddinManagers.Managers;
using DotNetUtils;
using RegistryUtils = Talvezo.DotNet.WinUtils.RegistryUtils;
using ProcessUtils = Talvezo.DotNet.WinUtils.ProcessUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.WinUtils.WinForms;
using ExcelExtensions;
using ExcelExtensions.FeatureFlags;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using Talvezo.DotNet.ServerModels;
using User32 = DotNetUtils.Win32.User32;
using Timer = System.Windows.Forms.Timer;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinManagers
{
    public abstract partial class AddinManager : IAddinManager, IWidgetDataProvider
    {
        /// <summary>
        /// Read by Init: when false, no timer is created and OnLoadTimer is not run from Init, so
        /// login state is not polled by this class.
        /// </summary>
        public bool CreateConfigTimer { get; set; } = true;

        /// <summary>
        /// Widget, Templates, global filters... Every thing mapped to the current file
        /// </summary>
        public AddinInterfaces.Models.Widgets.FileWidgets Widgets { get; } = new ();

        /// <summary>
        /// Per-file server records keyed by file path. InitInterfaces creates the collection,
        /// GetOrCreateServerData fills it on demand and RenameServerData re-keys entries. It is
        /// null until Init has run.
        /// </summary>
        protected ManagedFileServerDatas _managedFiles;
        /// <summary>
        /// Per-file "needs full refresh" flags keyed by file path. A missing key reads as false in
        /// IsFullRefreshNeeded, and AddFullRefreshForAll sets the flag for every key here plus
        /// every file known to Widgets.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool>  _fileRefreshStatus = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Per-file loading flags keyed by file path. SetFileLoading writes true or false, and
        /// IsAnyFileLoading scans every stored value, so a key whose value is false does not count
        /// as loading.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _fileLoadStatus = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Path of the marker file whose existence backs DisableVersionNotifications; Init sets it
        /// under AppContext.AppStoragePath.
        /// </summary>
        private string _drNotificationsDisableFile;
        /// <summary>
        /// Cached result of File.Exists on the marker file. Null means not checked yet; the
        /// property setter resets it to null so the next read checks the disk again.
        /// </summary>
        private bool? _isDrSuccess = null;
        /// <summary>
        /// Polling timer created by Init. OnLoadTimer disables it at the start of each tick and
        /// re-enables it in finally, so the next tick is scheduled only after the current one has
        /// finished.
        /// </summary>
        protected Timer _timer;
        /// <summary>
        /// Host event source whose EnableEvents flag ResponseToAppEvents reads and writes directly;
        /// it has to be assigned before that property is used.
        /// </summary>
        protected IHostAppEvents _events;
        /// <summary>
        /// Copied into the DrAPI instance in InitInterfaces, so it has to be set before Init for
        /// the value to reach the API.
        /// </summary>
        public bool IncludeTotals { get; set; } = true;
        /// <summary>
        /// Refreshed by UpdateLocalConfigurationSettings from the stored local config; it starts as
        /// an empty configuration, so it is never null before the first successful read.
        /// </summary>
        public AddinLocalConfiguration LocalConfigSettings { get; private set; } = new AddinLocalConfiguration();
        /// <summary>
        /// Created in InitInterfaces. The same instance serves as FilterEventsPublisher,
        /// FilterEvents and Filters and is given to every server-data record; Init hands it
        /// ControlObjects afterwards.
        /// </summary>
        protected FiltersManager _filtersManager;
        /// <summary>
        /// Tracks the announcement session number. OnLoadTimer calls EndSession on a logout or user
        /// switch and asks ShouldCheck whether a login starts the background check, and
        /// IsAnnouncementSessionActive compares SessionNumber to discard late results.
        /// </summary>
        private readonly AgentAnnouncementSessionGuard _agentAnnouncementSession = new AgentAnnouncementSessionGuard();

        #region Abstract members

        /// <summary>
        /// Passed to ResourceManagerImpl in Init to build the shared resource manager.
        /// </summary>
        protected abstract string ResourceBaseName { get; }
        public abstract void DeleteAllCache(ICallContext context);
        public abstract bool IsNewFunctionsMode(ICallContext context);
        public abstract Task<Widget> TryAddMissingObject(ICallContext context, WidgetMissingItem item);
        public abstract void StartPolling();
        public abstract void StopPolling();
        public abstract object GetOrCreateTaskPane(ICallContext context, string name, string title, object control);
        public abstract object ToggleShowHide(ICallContext context, string name);
        public abstract object GetTaskPane(ICallContext context, string name);
        public abstract object GetTaskPaneUserControl(ICallContext context, string name);
        public abstract object ShowHideIfExist(string fileName, string name, bool show);
        public abstract object ShowHideIfExist(ICallContext context, string name, bool show);
        public abstract void CloseForFile(string fileName);
        public abstract void ChangeKeysForFile(string oldFileName, string newFileName);
        public abstract Task<bool> HandleDocumentOpen(ICallContext context, AnalyticsData analytics);
        public abstract Task<bool> HandleSheetActivated(ICallContext context, string sheetName, AnalyticsData analytics = null);
        public abstract Task<bool> HandleSheetDeletion(ICallContext context, string sheetName, AnalyticsData analytics = null);
        public abstract Task<bool> RefreshSchemas(ICallContext context, AnalyticsData analytics = null);
        public abstract Task<bool> RefreshSchemasAndData(ICallContext context, AnalyticsData analytics = null);
        public abstract void AddLastRefreshNow(ICallContext c);
        protected abstract string AnalyticsSource { get; }
        public abstract IRunningAppContextArgs CurrentContext();
        public abstract void BeginRefresh(ICallContext context);
        public abstract void FinalizeRefresh(ICallContext context);
        public abstract Task<bool> RefreshTablesAndFunctions(ICallContext context, AnalyticsData analytics = null);
        public abstract IRunningAppContextArgs CurrentContextFromRange(object obj, string filePath);
        public abstract IRunningAppContextArgs CurrentContext(object obj, string filePath);
        public abstract IRunningAppContextArgs CurrentContext(object obj, object obj1, object obj2, string filePath);
        public abstract IRunningAppContextArgs CurrentContextFromFile(string filePath);
        public abstract object Application { get; }
        public abstract Excel.Workbook ActiveWorkBook { get; }
        public abstract Excel.Worksheet ActiveWorksheet { get; }
        public abstract Excel.Range ActiveCell { get; }
        public abstract string ActiveFile { get; }
        /// <summary>
        /// These two window titles are what IsElectronOpenedNow looks for when deciding whether the
        /// UI app windows are open.
        /// </summary>
        public abstract string ElectronRuntimeWindowText { get; }
        public abstract string ElectronEditWindowText { get; }
        public abstract Task<bool> RefreshObject(ICallContext context, object o, AnalyticsData analytics = null);
        /// <summary>
        /// FilterAnalyticName and ListAnalyticName are passed to the FiltersManager constructor in
        /// InitInterfaces.
        /// </summary>
        protected abstract string FilterAnalyticName { get; }
        protected abstract string ListAnalyticName { get; }
        /// <summary>
        /// The assembly passed to LoadResources in LoadLanguageResources.
        /// </summary>
        protected abstract Assembly ExecutingAssembly { get; }

        #endregion

        /// <summary>
        /// Only stores the two contexts; everything else is built by Init, which the caller must
        /// invoke before using the manager.
        /// </summary>
        protected AddinManager(IAppContext context, IUIContext uiContext)
        {
            AppContext = context;
            UiContext = uiContext;
        }

        /// <summary>
        /// True when this addin checks the agent announcement in the background after login.
        /// </summary>
        protected virtual bool ShowsAgentAnnouncement => false;

        /// <summary>
        /// Created in Init and shared with every manager and API built there; it is null before
        /// Init.
        /// </summary>
        public ControlObjects ControlObjects { get; set; }

        public TableTemplatesStatuses TableTemplatesStatuses { get; set; }

        /// <summary>
        /// Returns null when the context has no running app or no file, otherwise the file's
        /// RefreshReason.
        /// </summary>
        public string GetFileRefreshReason(ICallContext c)
        {
            if (c.RunningApp == null || c.File == null)
                return null;

            return c.File.RefreshReason;
        }

        /// <summary>
        /// Picks the UI culture by starting from the thread's current UI culture and replacing it
        /// with the local config's Language.CultureName when that name is set and not blank. en-US
        /// is passed to LoadResources as the fallback. Example: thread culture fr-FR with a config
        /// CultureName of de-DE loads de-DE resources with en-US as the default.
        /// </summary>
        public virtual bool LoadLanguageResources()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            CultureInfo defaultCulture = CultureInfo.GetCultureInfo("en-US");
            if (defaultCulture == null)
            {
                LogHelper.Error("The system can not find en culture on the machine!");
            }

            var localConfig = AddinUtils.GetLocalConfig();
            if (localConfig != null)
            {
                if (localConfig.Language?.CultureName != null && !localConfig.Language.CultureName.IsNullOrWhiteSpace())
                {
                    var configCulture = CultureInfo.GetCultureInfo(localConfig.Language.CultureName);
                    if (configCulture != null)
                    {
                        culture = configCulture;
                    }
                }
            }

            // The result of LoadResources is returned as is; it receives the chosen culture, the
            // en-US fallback and the subclass's ExecutingAssembly.
            return ControlObjects.RM.LoadResources(culture, defaultCulture, ExecutingAssembly);
        }

        /// <summary>
        /// The base version only stops the UI message filter; refreshPivotsAndConnections is not
        /// used here, so any extra work depends on an override.
        /// </summary>
        public virtual void StopAndProcessAfterMessageFilter(ICallContext context, bool refreshPivotsAndConnections)
        {
            UiContext.StopMessageFilter();
        }

        /// <summary>
        /// Instance entry point that passes this manager's session guard, external app API and UI
        /// context to the static overload.
        /// </summary>
        public void DoLogout(bool deleteSessionFile)
        {
            DoLogout(deleteSessionFile, _agentAnnouncementSession, ExternalAppAPI, UiContext);
        }

        /// <summary>
        /// When deleteSessionFile is true, ends the announcement session and asks the external app
        /// to log out and close. In every case it ends the current UI operation and cancels UI
        /// tasks. All collaborators arrive as parameters, so no manager instance is needed.
        /// </summary>
        internal static void DoLogout(
            bool deleteSessionFile, AgentAnnouncementSessionGuard announcementSession, IExternalAppAPI externalApp, IUIContext uiContext)
        {
            LogHelper.Info("User logged in, try to logout.");
            if (deleteSessionFile)
            {
                announcementSession.Logout();
                externalApp.LogoutAndClose();
            }

            uiContext.EndOperation();
            uiContext.CancelTasks();
        }

        /// <summary>
        /// Loads server-side document data for the context's file. The result stays unsuccessful
        /// without a server call when there is no record, or when the record has neither a document
        /// guid nor a sync file config. Success is set only after the response has been loaded into
        /// the record.
        /// </summary>
        public virtual async Task<AddinInterfaces.Models.LoadFileResult> LoadFileDataFromServer(
            ICallContext context, AnalyticsData analytics)
        {
            LogHelper.Info($"LoadFileDataFromServer {context.FilePath}");

            var res = new AddinInterfaces.Models.LoadFileResult();
            // Creates the record when missing; a blank path gives null and an empty, unsuccessful
            // result.
            ManagedFileServerData excelData = GetOrCreateServerData(context.FilePath);
            if (excelData == null)
                return res;
            // The record is initialised before its document ids and sync config are read below.
            excelData.Init();
            if (excelData.HasDocumentGuid() || excelData.SyncFileConfig != null)
            {
                // Only the file name, without its folder, is sent along with the document and
                // version guids and the sync config.
                var (data, createDocumentResponse) = await API.GetDocumentData(context, Path.GetFileName(context.FilePath), excelData.DocumentGuid, excelData.DocumentVersionGuid, excelData.SyncFileConfig, analytics);
                res.HttpResult = createDocumentResponse;
                // A forbidden response returns at once with HttpResult set and Success false,
                // leaving the record's current document data as it was.
                if (res.HttpResult.IsForbidden())
                {
                    return res;
                }

                // A null payload means the server did not find the document or version, so the
                // record's document data is cleared and the result stays unsuccessful.
                if (data == null)
                {
                    excelData.ClearDocumentData();
                    LogHelper.Warn($"HandleDocumentOpen -> Document guid {excelData.DocumentGuid}, version {excelData.DocumentVersionGuid} not found on server.");
                    return res;
                }

                excelData.LoadFromDocumentResponse(data);
                LogHelper.Info($"LoadFromDocumentResponse {context.FilePath}");
                data.DumpStats();
                res.Success = true;
                // The after-load event is raised only on this path, always with true.
                GlobalEventsPublisher.RaiseFileAfterLoadDocument(context, res.Success);
                return res;
            }
            
            LogHelper.Info($"LoadFromDocumentResponse no doc guid. {context.FilePath}");
            return res;
        }

        /// <summary>
        /// Seeds the file's record from document properties: dr_document_master becomes
        /// DocumentGuid and dr_document becomes DocumentVersionGuid. Both overwrite whatever the
        /// record held before.
        /// </summary>
        public void InitProperties(IRunningAppContextArgs args)
        {
            var excelData = GetOrCreateServerData(args.File);
            if (excelData == null)
                return;
            excelData.Init();
            excelData.DocumentGuid = args.GetPropertyValue("dr_document_master");
            excelData.DocumentVersionGuid = args.GetPropertyValue("dr_document");
        }

        public void SaveFileWidgetFilters(ICallContext context)
        {
            LogHelper.Info("SaveFileWidgetFilters");
            _managedFiles.SaveFileWidgetFilters(context);
        }

        /// <summary>
        /// A blank name is not versioned. For any other name, GetOrCreateServerData creates a
        /// record first if the file was not tracked yet.
        /// </summary>
        public bool IsVersioned(string fileName)
        {
            if (fileName.IsNullOrWhiteSpace()) return false;
            return GetOrCreateServerData(fileName).IsValidDocumentVersion();
        }

        /// <summary>
        /// Same as IsVersioned, and additionally requires the same record to be location based.
        /// </summary>
        public bool IsVersionedAndLocationBased(string fileName)
        {
            if (fileName.IsNullOrWhiteSpace()) return false;
            
            var data = GetOrCreateServerData(fileName);
            return data.IsDocumentLocationBased && data.IsValidDocumentVersion();
        }
        
        /// <summary>
        /// Clears the cache, then resets the file's function widgets: accumulated missing data and
        /// all data are cleaned, accumulated data is dumped and reloaded, and when recalculate is
        /// true the caller info cache is cleared and a recalc is forced. After those steps the
        /// file's widgets and its global and table filter values are cleared.
        /// </summary>
        public async Task ClearAllCacheAndData(ICallContext context, bool recalculate)
        {
            DeleteAllCache(context);
            var functions = Widgets.For(context).GetFunctionWidgetsByFileName(context.FilePath, true);
            functions.CleanAccumulatedMissingData();
            functions.CleanAllData();
            functions.DumpAccumulatedData(ControlObjects);
            await functions.ReloadAccumulatedData(ControlObjects, context);
            if (recalculate)
            {
                ControlObjects.CallerInfoProvider?.ClearCache();
                functions.ForceRecalc(context, true, false);
            }
            Widgets.For(context).ClearForFile(context);
            // Null-conditional calls, so an unset filter store is skipped instead of throwing.
            GlobalFilterStorage?.ClearAll(context);
            TableFilterStorage?.ClearAll(context);
            
        }

        /// <summary>
        /// Logged in means a settings object is present and reports itself valid; OnLoadTimer
        /// replaces the settings and the session-expired handler clears them.
        /// </summary>
        public bool IsLoggedIn()
        {
            return ConfigSettings != null && ConfigSettings.IsValidConfig();
        }

        /// <summary>
        /// Whether the announcement that was started for <paramref name="startUser"/> is
        /// still the one that should act on completion: the session number has not moved
        /// on (no logout) and the same user is signed in. When it has moved on, the late
        /// result is stale and is dropped rather than overwriting a newer session's value.
        /// A null <paramref name="current"/> is logout, which is never active.
        /// </summary>
        internal static bool IsAnnouncementSessionActive(
            ConfigSettings current, string startUser, int startSession, int currentSession)
        {
            // Example: a check started in session 3 for user A gives true when the guard is still
            // at 3 and user A is signed in with valid settings. A guard at 4, a null config or a
            // different signed-in user gives false.
            return currentSession == startSession
                && current != null
                && current.IsValidConfig()
                && current.UserName.CmpNoCase(startUser);
        }

        /// <summary>
        /// Stores the server version in AppContext only when the response carries a non-blank
        /// version; a null response or a blank version keeps the previous value.
        /// </summary>
        public async Task UpdateServerVersion(ICallContext context)
        {
            var version = await API.GetServerVersion(context);
            if (string.IsNullOrWhiteSpace(version?.Version))
            {
                return;
            }

            ControlObjects.AppContext.ServerVersion = version.Version;
        }

        #region IAddinManager code

        public IUIContext UiContext { get; set; }
        public IDRApi API { get; set; }
        public IWidgetDataProvider WidgetDataProvider { get; set; }
        public IAppContext AppContext { get; set; }
        public IGraphicHighlight GraphicHighlight { get; set; }
        public IWidgetEventsSubscriber WidgetEvents { get; set; }
        public IWidgetEventsPublisher WidgetEventsPublisher { get; set; }
        public IAddinTasks AddinTasks { get; set; }
        public IGlobalEventsSubscriber GlobalEvents { get; set; }
        public IGlobalEventsPublisher GlobalEventsPublisher { get; set; }
        public IDataStorage DataStorage { get; set; }
        public ICachedSettingsManager CachedSettingsManager { get; set; }
        public IAlertsManager AlertsManager { get; set; }
        public ICustomFunctions CustomFunctionsInterface { get; set; }
        public IFilterStorage GlobalFilterStorage { get; set; }
        public IFilterStorage TableFilterStorage { get; set; }
        public IFilters Filters { get; set; }
        public IDataSelectorStorage DataSelectorStorage { get; set; }
        public IFilesManager FilesManager { get; set; }
        public IRollForwardManager RollForwardManager { get; set; }
        /// <summary>
        /// Null means logged out. OnLoadTimer replaces it when the stored config changes, and the
        /// session-expired handler in Init sets it to null.
        /// </summary>
        public ConfigSettings ConfigSettings { get; protected set; }
        public ITablesAPI TablesAPI { get; set; }
        public IDynamicRangesAPI DynamicRangesAPI { get; set; }

        public ITemplatesAPI TemplatesAPI { get; set; }
        public IGlobalFiltersAPI GlobalFiltersAPI { get; set; }
        public IFunctionsAPI FunctionsAPI { get; set; }
        public IDrillDownAPI DrillDownAPI { get; set; }
        public IFileCleaner FileCleaner { get; set; }
        /// <summary>
        /// Created in InitInterfaces; OnLoadTimer loads its config on each login and passes it to
        /// the announcement check.
        /// </summary>
        public IPersonalConfigManager PersonalConfigManager { get; private set; }
        /// <summary>
        /// Checks the window titles live on every read; OnLoadTimer compares the answer with
        /// IsElectronOpenedCached to detect changes.
        /// </summary>
        public bool IsElectronOpenedNow => User32.IsWindowOpen(new List<string>(){ElectronRuntimeWindowText,ElectronEditWindowText});
        /// <summary>
        /// Last window state published by OnLoadTimer; it is updated only after the change event
        /// has been raised.
        /// </summary>
        public bool IsElectronOpenedCached { get; set; }
        /// <summary>
        /// False when the context has no file or its path was never marked; otherwise the last
        /// state written by SetFileLoading.
        /// </summary>
        public bool IsFileLoading(ICallContext context)
        {
            if (context.File == null || !_fileLoadStatus.ContainsKey(context.FilePath))
                return false;
            return _fileLoadStatus[context.FilePath];
        }

        /// <summary>
        /// True when any file is currently marked as loading.
        /// </summary>
        public bool IsAnyFileLoading()
        {
            return _fileLoadStatus.Values.Any(f => f);
        }

        /// <summary>
        /// No-op when the context has no file; otherwise delegates using the context's path.
        /// </summary>
        public void SetFileLoading(ICallContext context, bool state)
        {
            if (context.File == null)
                return;
            SetFileLoading(context.FilePath, state);
        }

        /// <summary>
        /// Blank names are ignored; any other name adds or overwrites its flag.
        /// </summary>
        public void SetFileLoading(string fileName, bool state)
        {
            if (fileName.IsNullOrWhiteSpace())
                return;
            _fileLoadStatus[fileName] = state;
        }

        public IFilterEventsSubscriber FilterEvents { get; set; }
        public IFilterEventsPublisher FilterEventsPublisher { get; set; }
        public bool LockUI { get; set; }
        public IDrawManager DrawManager { get; set; }
        public IExternalAppAPI ExternalAppAPI { get; set; }
        
        /// <summary>
        /// Builds the service graph in a fixed order. Logging comes first, then ControlObjects
        /// (InitInterfaces needs it), then InitInterfaces, which creates the managers and APIs that
        /// the assignments below copy into ControlObjects. Copying before InitInterfaces would
        /// store unset values. The method ends by starting the config timer and running the first
        /// check.
        /// </summary>
        public virtual void Init()
        {
            InitLog();
            ControlObjects = new ControlObjects() { AppContext = AppContext };
            ControlObjects.WP = this;
            InitInterfaces();
            ControlObjects.GlobalEvents = GlobalEvents;
            ControlObjects.API = API;
            ControlObjects.GlobalEventsPublisher = GlobalEventsPublisher;
            ControlObjects.DataStorage = DataStorage;
            ControlObjects.CachedSettingsManager = CachedSettingsManager;
            ControlObjects.AddinTasks = AddinTasks;
            ControlObjects.AddinManager = this;
            ControlObjects.Functions = CustomFunctionsInterface;
            ControlObjects.UI = UiContext;
            ControlObjects.WidgetEventsPublisher = WidgetEventsPublisher;
            ControlObjects.ExternalAppAPI = ExternalAppAPI;
            ControlObjects.WidgetEvents = WidgetEvents;
            ControlObjects.FilterEvents = FilterEvents;
            ControlObjects.FilterPublishEvents = FilterEventsPublisher;
            ControlObjects.TemplatesAPI = TemplatesAPI;
            ControlObjects.Filters = Filters;
            ControlObjects.Alerts = AlertsManager;
            ControlObjects.GraphicHighlight = GraphicHighlight;
            ControlObjects.RollForwardManager = RollForwardManager;
            ControlObjects.DataErrorsAPI = DataErrorsAPI;
            ControlObjects.FilesManager = FilesManager;
            ControlObjects.DrillDownAPI = DrillDownAPI;
            ControlObjects.FileCleaner = FileCleaner;
            // One resource manager instance is shared by ControlObjects, the UI context and the
            // alerts manager.
            ControlObjects.RM = new ResourceManagerImpl(ResourceBaseName);
            ControlObjects.UI.ResourceManager = ControlObjects.RM;
            CalculationModeSwitcherInit(ControlObjects);

            AlertsManager.ResourceManager = ControlObjects.RM;
            // The filter manager was created in InitInterfaces above and receives ControlObjects
            // only at this point.
            _filtersManager.ControlObjects = ControlObjects;
            ControlObjects.PublishObjectsAPI =
                new PublishObjectsAPI(AppContext, ControlObjects, new PublishUrls(AppContext.MachineKey));
            // On session expiry, logs out (including the external app), clears ConfigSettings so
            // IsLoggedIn turns false, and refreshes the ribbon. If AddinUtils.GetConfig still
            // returns a config, the next tick sees it differ from the now-null settings and runs
            // the login handling again.
            ControlObjects.OnSessionExpired = () =>
            {
                LogHelper.Warn("Session expired - requesting re-login via desktop-app");
                DoLogout(true);
                ConfigSettings = null;
                ControlObjects.UI.InvalidateRibbon();
            };
            // Marker file read and written by DisableVersionNotifications.
            _drNotificationsDisableFile = Path.Combine(AppContext.AppStoragePath, "dr_success.txt");

            // The timer fires every 2000 ms; calling OnLoadTimer directly right after runs the
            // first check without waiting for the first tick.
            if (CreateConfigTimer)
            {
                _timer = new Timer();
                _timer.Tick += OnLoadTimer;
                _timer.Enabled = true;
                _timer.Interval = 2000;
            }
            if (CreateConfigTimer)
            {
                OnLoadTimer(null, null);
            }
        }

        /// <summary>
        /// Virtual so a subclass can install its own switcher; the base installs a plain
        /// CalculationModeSwitcher.
        /// </summary>
        protected virtual void CalculationModeSwitcherInit(ControlObjects controlObjects)
        {
            controlObjects.CalculationModeSwitcher = new CalculationModeSwitcher();
        }

        /// <summary>
        /// False while logged out; otherwise the current settings decide.
        /// </summary>
        public bool HasFeatureFlag(string feature)
        {
            return ConfigSettings != null && ConfigSettings.HasFeatureFlag(feature);
        }

        /// <summary>
        /// Returns the document's stored reporting currency only when there is a running document,
        /// the stored code is not blank and the fx_enabled feature flag is on; otherwise null.
        /// Example: a stored EUR with the flag off yields null.
        /// </summary>
        public string GetReportingCurrencyOrNull(ICallContext context)
        {
            var doc = context?.RunningApp?.Document;
            if (doc == null)
                return null;

            string currencyCode = DataStorage.GetReportingCurrency(doc);
            if (string.IsNullOrWhiteSpace(currencyCode))
                return null;

           if (!IsFxCurrencySelectorEnabled())
                return null;

            return currencyCode;
        }

        private bool IsFxCurrencySelectorEnabled()
        {
            return HasFeatureFlag("fx_enabled");
        }

        /// <summary>
        /// Shuts down in order: the menu and highlight managers, the app context, the UI context,
        /// then the timer and a GC cleanup. Errors while ending the UI context are swallowed so the
        /// timer is still closed, and a failure while closing the timer only drops the reference.
        /// </summary>
        public virtual void OnClose()
        {
            LogHelper.Info("AddinManager -> OnClose");
            ControlObjects.MenuManager?.End();
            ControlObjects.HighlightObjectsManager?.End();
            AppContext.ShutDown();
            try
            {
                LogHelper.Info("AddinManager -> Ending UI context");
                UiContext.SetEnded();
            }
            catch
            {
                //ignore errors 
            }

            try
            {
                Talvezo.DotNet.WinUtils.WinForms.WinFormsTimer.SafeClose(_timer);
            }
            catch
            {
                _timer = null;
            }
            GCHelper.CleanUp();
        }

        /// <summary>
        /// Runs on each timer tick. It reads the stored config and compares its user name with the
        /// cached settings. When the settings object differs, it re-initialises AppContext, raises
        /// logout and/or login events and flags every file for a full refresh. It then tracks the
        /// UI window state and reloads the local configuration. Exceptions are logged, and the
        /// timer is re-enabled in finally in all cases.
        /// </summary>
        protected void OnLoadTimer(object sender, EventArgs eventArgs)
        {
            if (_timer != null)
                _timer.Enabled = false;

            try
            {
                ConfigSettings config = AddinUtils.GetConfig();
                // Both names default to empty, so a missing config on either side compares as an
                // empty name rather than null.
                var cache = "";
                var current = "";
                if (config != null)
                {
                    current = config.UserName;
                }
                if (ConfigSettings != null)
                {
                    cache = ConfigSettings.UserName;
                }

                // True when the user name on disk differs from the cached one, including a change
                // to or from no config. Example: a cached empty name and a stored "userA" gives
                // true.
                bool debug = current != cache;

                // Value comparison (ConfigSettings ==): this branch runs only when the session has
                // changed since the last tick, not on every poll. ConfigSettings is replaced
                // before the login events are raised, so handlers see the new settings.
                if (ConfigSettings != config)
                {
                    AppContext.Init(config);
                    ConfigSettings = config;
                    var loggedIn = IsLoggedIn();
                    // Both names must be non-blank, so a first login (cached name empty) or a
                    // logout (stored name empty) is not a user switch, while "userA" to "userB"
                    // is.
                    var userChanged = !current.IsNullOrWhiteSpace() && !cache.IsNullOrWhiteSpace() && !current.CmpNoCase(cache);
                    // Evaluated before EndSession below, so ShouldCheck sees the guard as it was
                    // before this change.
                    bool checkAgentAnnouncement = ShowsAgentAnnouncement && _agentAnnouncementSession.ShouldCheck(loggedIn, userChanged);

                    // A switch from one user to another runs this logout branch and then the login
                    // branch below in the same tick, so handlers receive false and then true.
                    if (!loggedIn || userChanged)
                    {
                        // A genuine logout (or a switch to someone else). Drop the
                        // announcement session so the next login is treated as fresh.
                        _agentAnnouncementSession.EndSession();
                        LogHelper.Info($"Login status changed/user changed - logged=false, user={current}, old={cache}");
                        GlobalEventsPublisher.RaiseLoginStatusChanged(false);
                        LogHelper.Info("End Raise login status.");
                        // Passes false, so the external app session is kept and only the UI
                        // operation and tasks are ended.
                        DoLogout(false);
                        GlobalEventsPublisher.RaiseAfterLoginStatusChanged(false);
                    }

                    if (loggedIn)
                    {
                        // On login the session-expired flag is reset, the local user record
                        // updated and the personal config loaded, all before the announcement
                        // check starts and before the login events are raised.
                        ControlObjects.ResetSessionExpiredFlag();
                        UpdateLocalConfigUserInfos(current);
                        PersonalConfigManager.LoadConfig();

                        // Background check, at most once per session.
                        if (checkAgentAnnouncement)
                        {
                            // Captured now so the background check compares against the user and
                            // session current at its start; the lambda reads ConfigSettings and
                            // the live session number when it finishes.
                            string announcementUser = current;
                            int announcementSession = _agentAnnouncementSession.SessionNumber;
                            // Runs on the thread pool and is not awaited, so the tick goes on to
                            // raise the login events without waiting; a 30-second TimeSpan is
                            // passed to RunAsync.
                            Task.Run(() => AgentAnnouncementCheck.RunAsync(
                                () => AgentAnnouncementFeatureFlags.IsEnabled,
                                PersonalConfigManager,
                                ExternalAppAPI,
                                TimeSpan.FromSeconds(30),
                                () => IsAnnouncementSessionActive(
                                    ConfigSettings, announcementUser, announcementSession, _agentAnnouncementSession.SessionNumber)));
                        }

                        LogHelper.Info("Raise login true - old user=" + cache + " user=" + current);
                        GlobalEventsPublisher.RaiseLoginStatusChanged(true);
                        GlobalEventsPublisher.RaiseAfterLoginStatusChanged(true);
                    }
                    // Force Refresh 
                    AddFullRefreshForAll(true);
                    GCHelper.CleanUp();
                    UiContext.InvalidateRibbon();
                }

                // Skipped on a tick where the user name changed. The cached window state is left
                // unchanged, so any change is picked up on the next tick.
                if (!debug) // Don't handle the electron windows state if we only user change
                {
                    bool isWindowOpen = IsElectronOpenedNow;
                    // Only changes are published, with the old cached value and the new one, and
                    // the cache is updated after the event.
                    if (isWindowOpen != IsElectronOpenedCached)
                    {
                        LogHelper.Info($"Electron state change -> new {isWindowOpen}");
                        GlobalEventsPublisher.RaiseElectronGraphicWindowStateChanged(IsElectronOpenedCached, isWindowOpen);
                        IsElectronOpenedCached = isWindowOpen;
                        UiContext.InvalidateRibbon();
                    }
                }

                // Runs on every tick, whether or not the login state changed.
                UpdateLocalConfigurationSettings();
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "OnLoadTimer");
            }
            finally
            {
                if (_timer != null)
                    _timer.Enabled = true;
            }
        }

        /// <summary>
        /// Records a login in the local config's UserInfos. An existing entry with the same name
        /// gets a fresh UTC login time and IsFirstAddinLogin false; a new name is appended with
        /// IsFirstAddinLogin true. Nothing happens unless a local config exists, the user is logged
        /// in and the name is not blank.
        /// </summary>
        protected void UpdateLocalConfigUserInfos(string userName)
        {
            var config = AddinUtils.GetLocalConfig();
            if (config != null && IsLoggedIn() && !string.IsNullOrWhiteSpace(userName))
            {
                if (config.UserInfos == null)
                {
                    config.UserInfos = new List<UserInfo>();
                }

                // Matched with ordinal string equality, so names that differ only in case produce
                // separate entries.
                var userInfo = config.UserInfos.FirstOrDefault(info => info.Name == userName);
                if (userInfo != null)
                {
                    userInfo.LastAddinLoginTime = DateUtils.ToStandardDateTime(DateTime.UtcNow);
                    userInfo.IsFirstAddinLogin = false;
                }
                else
                {
                    var newUserInfo = new UserInfo()
                        {Name = userName, LastAddinLoginTime = DateUtils.ToStandardDateTime(DateTime.UtcNow), IsFirstAddinLogin = true,};
                    config.UserInfos.Add(newUserInfo);
                }

                // The config is written back on every recorded login, even when only the timestamp
                // changed.
                AddinUtils.SetLocalConfig(config);
            }
        }

        /// <summary>
        /// Replaces LocalConfigSettings with the freshly read config when it compares unequal and
        /// is not null; a null read keeps the previous settings. Errors are logged rather than
        /// thrown, because this runs from the timer tick and from InitLog.
        /// </summary>
        protected void UpdateLocalConfigurationSettings()
        {
            try
            {

                var tmp = AddinUtils.GetLocalConfig();
                if (tmp != LocalConfigSettings)
                {
                    try
                    {
                        if (tmp != null)
                            LocalConfigSettings = tmp;
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "UpdateLocalConfigurationSettings");
            }
        }

        /// <summary>
        /// A single EventsManager backs widget, global, dynamic range and detached object events,
        /// so publishers and subscribers talk through the same object. Virtual so a subclass can
        /// replace it; an override that skips any property below leaves the matching ControlObjects
        /// entry unset when Init copies it.
        /// </summary>
        protected virtual void InitInterfaces()
        {
            var eventManager = new EventsManager();
            WidgetEvents = eventManager;
            GlobalEventsPublisher = eventManager;
            // GlobalEvents goes into ControlObjects here as well as later in Init, and
            // GraphicHighlightStorage below takes the same instance.
            ControlObjects.GlobalEvents = GlobalEvents = eventManager;
            WidgetEventsPublisher = eventManager;
            WidgetDataProvider = this;
            DataErrorsAPI = new DataErrorsAPI() { ControlObjects = ControlObjects };
            ControlObjects.DynamicRangeEventsPublisher = eventManager;
            ControlObjects.DynamicRangeEventsSubscriber = eventManager;
            ControlObjects.DetachedObjectsEventsPublisher = eventManager;
            ControlObjects.DetachedObjectsEventsSubscriber = eventManager;

            
            // Both URL builders are keyed by the machine key; tableUrls is shared by DrAPI and
            // TablesAPI.
            TableUrls tableUrls = new TableUrls(AppContext.MachineKey);
            DynamicRangesUrls dRangesUrls = new DynamicRangesUrls(AppContext.MachineKey);
            // IncludeTotals is copied once here as a bool, so changing the property after Init
            // does not reach this API.
            API = new DrAPI(AppContext, ControlObjects, tableUrls) {IncludeTotals = IncludeTotals};
            _filtersManager = new FiltersManager(FilterAnalyticName, ListAnalyticName);
            FilterEventsPublisher = _filtersManager;
            // The records collection gets the filter manager, the widget events and this manager;
            // DataStorage is taken as it stands at this point.
            _managedFiles = new ManagedFileServerDatas()
            {
                FilterEvents = _filtersManager, DataStorage = DataStorage, Filters = _filtersManager, WidgetEvents = WidgetEvents, WP= this,
            };
            _managedFiles.Init();
            AlertsManager = new AlertsManager() { AddinManager = this };
            // Receives CustomFunctionsInterface as currently set.
            AddinTasks = new Tasks(){WP = this, CustomFunctionsInterface = CustomFunctionsInterface};
            GraphicHighlight = new GraphicHighlightStorage(){GlobalEvents = GlobalEvents};
            GraphicHighlight.Init();
            FilterEvents = _filtersManager;
            Filters = _filtersManager;
            ExternalAppAPI = new ExternalAppAPI();
            FunctionsAPI = new FunctionsAPI(AppContext, ControlObjects);
            TablesAPI = new TablesAPI(AppContext, ControlObjects, tableUrls);
            DynamicRangesAPI = new DynamicRangesAPI(AppContext, ControlObjects, dRangesUrls);
            TemplatesAPI = new AddinAPI.API.TemplatesAPI(AppContext, ControlObjects);
            FilesManager = new AddinManagers.Managers.FilesManager(ControlObjects);
            FilesManager.Init();
            RollForwardManager = new AddinManagers.Managers.RollForwardManager(ControlObjects);
            DrillDownAPI = new AddinAPI.API.DrillDownAPI();
            // The callback forwards the session id captured when a request was sent to
            // ControlObjects; the null-conditional makes it a no-op if ControlObjects is null.
            PersonalConfigManager = new AddinManagers.Managers.PersonalConfigManager(
                AppContext,
                sessionIdAtSend => ControlObjects?.ReportAuthFailure(sessionIdAtSend));
        }

        #endregion

        /// <summary>
        /// Removes the record for filePath if present; an unknown path is a no-op.
        /// </summary>
        public void RemoveExcelData(string filePath)
        {
            if (_managedFiles.ContainsKey(filePath))
            {
                _managedFiles.TryRemove(filePath, out _);
            }
        }

        /// <summary>
        /// Moves a file's record and widgets to a new path after a rename. Returns null for blank
        /// names or an unknown old name, the existing record when both names are equal, and
        /// otherwise the record re-keyed under the new name with its FilePath updated.
        /// </summary>
        public ManagedFileServerData RenameServerData(string oldFileName, string newFileName)
        {
            if (oldFileName.IsNullOrWhiteSpace() || newFileName.IsNullOrWhiteSpace())
                    return null;

            if (!_managedFiles.ContainsKey(oldFileName))
                return null;

            if (newFileName == oldFileName)
            {
                return _managedFiles[newFileName];
            }

            // The record is stored under the new key before the old key is removed, so it stays
            // reachable throughout the move.
            _managedFiles[newFileName] = _managedFiles[oldFileName];
            _managedFiles.TryRemove(oldFileName, out _);
            _managedFiles[newFileName].FilePath = newFileName;
            // Each widget of the old file gets the new FilePath and is added under the new file by
            // KeyAndType; TryAdd keeps any widget already present under that key there.
            var oldWidgets = Widgets.For(oldFileName).GetWidgetsByFileName(oldFileName);
            foreach (var oldWidget in oldWidgets.Values)
            {
                oldWidget.FilePath = newFileName;
                Widgets.For(newFileName).TryAdd(oldWidget.KeyAndType, oldWidget);
            }

            return _managedFiles[newFileName];
        }

        /// <summary>
        /// Returns null for a blank name; otherwise returns the existing record or creates one
        /// wired to the filter manager and the table filter storage. Only the new record's own Init
        /// runs, and if it fails the record is logged but still kept and returned.
        /// </summary>
        public ManagedFileServerData GetOrCreateServerData(string file)
        {
            if (file.IsNullOrWhiteSpace())
            {
                return null;
            }
            if (!_managedFiles.ContainsKey(file))
            {
                // we are creating a new record so we operate the init - only for this file 
                _managedFiles.TryAdd(file, new ManagedFileServerData(null) { FilePath = file, FilterEventsPublisher = _filtersManager, Filters = _filtersManager , TableFilterStorage = TableFilterStorage});
                if (!_managedFiles[file].Init()) // Don't do high level init 
                {
                     LogHelper.Warn($"Init failed for {file}");
                }
            }

            return _managedFiles[file];
        }

        /// <summary>
        /// Lookup without side effects: null for blank or unknown names, and no record is created.
        /// </summary>
        public ManagedFileServerData TryGetServerData(string file)
        {
            if (file.IsNullOrWhiteSpace())
            {
                return null;
            }

            if (!_managedFiles.TryGetValue(file, out var res))
            {
                return null;
            }

            return res;
        }

        #region Log management

        /// <summary>
        /// Creates the log folder, sets up the named logger at INFO level with a file appender,
        /// loads local settings, then logs host and environment details. Init calls it first,
        /// before ControlObjects exists.
        /// </summary>
        protected void InitLog()
        {
            Directory.CreateDirectory(AppContext.LogPath);
            string loggerName = AppContext.LogFileName;
            string logFile = Path.Combine(AppContext.LogPath, AppContext.LogFileName);
            
            
            LogHelper.InitLogger(loggerName, AppContext.LogPath);
            LogHelper.SetLevel(loggerName, "INFO");
            LogHelper.AddAppender(loggerName, LogHelper.CreateFileAppender("fileAppender", logFile));

            UpdateLocalConfigurationSettings();
            
            LogHelper.Info($"Addin running from {Environment.CurrentDirectory}, assembly={Assembly.GetExecutingAssembly().FullName}");
            var proc = Process.GetCurrentProcess();
            // MainModule can be null, in which case the host process lines are skipped.
            if (proc.MainModule != null)
            {
                LogHelper.Info($"Host process {proc.MainModule.FileName}");
                LogHelper.Info($" {proc.MainModule.FileVersionInfo}");
            }
            LogHelper.Info($"Is 64-bit -> {Environment.Is64BitProcess}");
            LogHelper.Info($"Is 64-bit OS -> {Environment.Is64BitOperatingSystem}");
            LogHelper.Info($"OS version -> {Environment.OSVersion.VersionString}");
            LogHelper.Info($"Current windows user -> user={Environment.UserName}, computer={Environment.MachineName} interactive={Environment.UserInteractive}, domain={Environment.UserDomainName}");
            // TickCount counts milliseconds since boot, so dividing by 1000 gives whole seconds.
            LogHelper.Info($"System is up for -> {Environment.TickCount/1000} seconds.");
            LogHelper.Info("Locale -> " + CultureInfo.CurrentCulture.Name + ", ShortDatePattern: " + CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
        }

        #endregion

        #region Server File Data

        /// <summary>
        /// Server data of the active Excel file
        /// </summary>
        /// <returns></returns>
        public ManagedFileServerData GetOrCreateActiveFileServerData()
        {
            // Creates a record for the active file if needed; a blank ActiveFile gives null.
            return GetOrCreateServerData(ActiveFile);
        }

        #endregion


        #region Widgets Data

        /// <summary>
        /// Reloads one widget's schema from the server after clearing its cached copy.
        /// Returns <c>null</c> for a hardcoded schema source.
        /// </summary>
        public async Task<WidgetSchema> TryReloadSchema(
            ICallContext context, WidgetBaseInfo widget, WidgetKind kind)
        {
            (WidgetSchema, MultiParamResultHttp) result = (null, MultiParamResultHttp.CreateSuccess());
            // Hardcoded schemas have no server copy, so null is returned before the cache is
            // touched.
            if (WidgetSchemaRouting.SourceFor(kind) == SchemaSource.Hardcoded)
            {
                return null;
            }

            try
            {
                // The cached schema is dropped first so that GetWidgetSchema fetches it from the
                // server.
                API.ClearWidgetSchemaCache(widget.SchemaId);
                result = await API.GetWidgetSchema(context, widget.SchemaId, widget.Key, kind);
                return result.Item1;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "TryReloadSchema");
            }
            finally
            {
                // Marks the widget's load as failed only for an unsuccessful HTTP result. If an
                // exception is thrown, result keeps its initial success value, the flag is left
                // alone and null is returned.
                if (!result.Item2.Success)
                {
                    widget.LoadInfo.Success = false;
                }
            }
            return null;
        }

        /// <summary>
        /// Get Widget Data 
        /// </summary>
        /// <param name="widget">The Widget</param>
        /// <param name="globalValuesToApply"> Widget global filters to apply! </param>
        /// <param name="valuesToApply">Widget local filters To apply!</param>
        /// <returns></returns>
        public async Task<WidgetProcessedData> GetWidgetData(ICallContext context, Widget widget,
            FilterValuesList globalValuesToApply, FilterValuesList valuesToApply,
            AnalyticsData analytics)           
        {
            (WidgetProcessedData, MultiParamResultHttp) result = (null, MultiParamResultHttp.CreateSuccess());
            try
            {
                // Function-data widgets ask the functions API with the widget's queries, the given
                // global filters, its function filters, the add-in version and the workbook's
                // reference date and currency. This branch returns before result is assigned, so
                // the finally sees the initial values: SourceWidget is not set and LoadInfo is
                // left as it was.
                if (widget.Config.UsesFunctionDataCall())
                {
                    var workbookRequestInputs = ControlObjects.GetWorkbookRequestInputs(context);
                    var (functionsData, _) = await FunctionsAPI.GetFunctionData(context, widget, new FunctionDataRequest()
                    {
                        Queries = new FunctionDataQueriesList(widget.RequestDataQueries.Values),
                        GlobalFiltersList = globalValuesToApply.ToServerGlobalFilterObject(),
                        FunctionFilters = widget.FunctionFiltersForRequest.ToServerFilterObject(),
                        AddinVersion = AppContext.Version,
                        FrameDateFilterReferenceDate = workbookRequestInputs.ReferenceDate,
                        CurrencyCode = workbookRequestInputs.CurrencyCode
                    }, false, null);
                    return functionsData;
                }
                else if (widget.Config.IsNewTable())
                {
                    // New tables send both the global and the local filter values; any other
                    // widget kind falls through and returns the initial null.
                    result = await TablesAPI.GetTableData(context, widget, globalValuesToApply, valuesToApply, analytics);
                }

                return result.Item1;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "GetWidgetData Widget Key=" + widget.Key);
            }
            finally
            {
                // For table results the source widget is attached and an unsuccessful HTTP result
                // marks the widget's load as failed; the end of the call is logged in all cases.
                if (result.Item1 != null)
                {
                    result.Item1.SourceWidget = widget;
                }

                if (!result.Item2.Success)
                {
                    widget.LoadInfo.Success = false;
                }

                LogHelper.Info("Ending GetWidgetData " + widget.Key);
            }

            return null;
        }

        /// <summary>
        /// Fetches part of a widget's function data. It merges global filters without extra
        /// widgets, uses the date picker value as the reference date only when one exists, takes
        /// the currency from GetReportingCurrencyOrNull and sets scope Partial.
        /// ControlObjects.FunctionsData.GetPartialData does the work, including handling
        /// cellsToRecalc, and its result is returned.
        /// </summary>
        public async Task<bool> GetFunctionPartialData(ICallContext context, Widget widget, FunctionDataQueries queries,
            AnalyticsData analyticsData, IList<Excel.Range> cellsToRecalc = null)
        {
            var mergedFilters = GetMergedGlobalFilters(widget.FilePath, widget.TemplateIdOrZero, null);
            long? referenceDate = null;
            if (ControlObjects.DatePickerManager.IsDatePickerValueExists(context))
            {
                referenceDate = ControlObjects.DatePickerManager.GetDatePickerValueAsUnixTimestampLong(context);
            }

            return await ControlObjects.FunctionsData.GetPartialData(context, widget, new FunctionDataRequest()
            {
                Queries = new FunctionDataQueriesList(queries.Values),
                GlobalFiltersList = mergedFilters.ToServerGlobalFilterObject(),
                FunctionFilters = widget.FunctionFiltersForRequest.ToServerFilterObject(),
                FrameDateFilterReferenceDate = referenceDate,
                CurrencyCode = GetReportingCurrencyOrNull(context),
                Scope = FunctionFetchScope.Partial
            }, analyticsData, cellsToRecalc);
        }

        public Task<WidgetProcessedData> GetWidgetData(ICallContext context, Widget widget,
            AddinInterfaces.Models.Widgets.Widgets validWidgets = null)
        {
            // Full-scope shortcut for the overload below.
            return GetWidgetData(context, widget, FunctionFetchScope.Full, validWidgets);
        }

        /// <summary>
        /// Picks the fetch by widget kind, each using global filters merged for the widget's file
        /// and template. Function-data widgets go to the functions API with the given scope. New
        /// tables get the optional date-tag filter and go to the tables API with the widget's
        /// custom filters. Any other widget falls back to the filter-list overload. Exceptions are
        /// logged and give null.
        /// </summary>
        public async Task<WidgetProcessedData> GetWidgetData(ICallContext context, Widget widget,
            FunctionFetchScope scope, AddinInterfaces.Models.Widgets.Widgets validWidgets = null)
        {
            var mergedFilters = GetMergedGlobalFilters(widget.FilePath, widget.TemplateIdOrZero, validWidgets);
            (WidgetProcessedData, MultiParamResultHttp) result = (null, MultiParamResultHttp.CreateSuccess());
            try
            {
                if (widget.Config.UsesFunctionDataCall())
                {
                    var workbookRequestInputs = ControlObjects.GetWorkbookRequestInputs(context);
                    result = await FunctionsAPI.GetFunctionData(context, widget, new FunctionDataRequest()
                    {
                        Queries = new FunctionDataQueriesList(widget.RequestDataQueries.Values),
                        GlobalFiltersList = mergedFilters.ToServerGlobalFilterObject(),
                        FunctionFilters = widget.FunctionFiltersForRequest.ToServerFilterObject(),
                        AddinVersion = AppContext.Version,
                        FrameDateFilterReferenceDate = workbookRequestInputs.ReferenceDate,
                        CurrencyCode = workbookRequestInputs.CurrencyCode,
                        Scope = scope
                    }, false, null);
                    return result.Item1;
                }
                else if (widget.Config.IsNewTable())
                {
                    // The date filter is appended to mergedFilters in place, before the tables API
                    // call sends the list.
                    ApplyTableDateFilter(context, widget, mergedFilters); // Only for new tables
                    result = await TablesAPI.GetTableData(context, widget, mergedFilters, widget.CustomWidgetFilters, null);
                    return result.Item1;
                }
                else
                {
                    // That overload handles its own result, so result here keeps its initial null
                    // and the finally adds nothing.
                    return await GetWidgetData(context, widget, mergedFilters, widget.CustomWidgetFilters, null);
                }
                
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".GetWidgetData");
                return null;
            }
            finally
            {
                // Runs for the function and table branches, attaching the widget to any non-null
                // result.
                if (result.Item1 != null)
                {
                    result.Item1.SourceWidget = widget;
                }
            }
        }

        /// <summary>
        /// Adds a filter on the active period tag only when the call parameters ask for it and the
        /// file has an active period tag. It uses the schema field that matches the tag's name,
        /// falling back to the field named System_Date, and adds nothing if neither exists.
        /// Example: with no field for tag X but a System_Date field present, System_Date is
        /// filtered by X's value for this template.
        /// </summary>
        private void ApplyTableDateFilter(ICallContext context, Widget widget, FilterValuesList mergedFilters)
        {
            if (!context.CallParams.UseDateTagAsTableFilter)
                return;

            Axis dateAxis = null;
            TagValue activeDateTag = context.File.GetActivePeriodTagValue();
            if(activeDateTag == null)
                return;
            dateAxis = widget.Schema.GetFunctionFieldByDateName(activeDateTag.name);
            if (dateAxis == null )
                dateAxis = widget.Schema.GetFunctionFieldByDateName("System_Date");
            if (dateAxis != null)
            {
                LogHelper.Info($"UseDateTagAsTableFilter-> Found filter field={dateAxis.Name} id={dateAxis.Id} for tag={activeDateTag.name}");
                mergedFilters.Add(new FilterValues(new GlobalFilter(dateAxis){TableId = widget.TemplateIdOrZero}, activeDateTag.value));
            }
        }


        /// <summary>
        ///     Merges the ribbon, file and table global filters for a template.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="sourceTemplateId"></param>
        /// <param name="moreWidgets"></param>
        /// <returns></returns>
        public FilterValuesList GetMergedGlobalFilters(string file, int sourceTemplateId, AddinInterfaces.Models.Widgets.Widgets moreWidgets)
        {
            // Creates the file's server record if missing, and collects the ids of its ribbon
            // global filters for the widget filter lookup.
            var ribbonObjects = GetOrCreateServerData(file).GetRibbonObjectsByType(RibbonObjectType.globalFilter);
            var fileFilers = GlobalFilterStorage.For(file);
            FilterValuesList searchList = null;
            // When moreWidgets is given, it is searched instead of the file's own widgets.
            if (moreWidgets != null)
            {
                searchList = moreWidgets.GetWidgetGlobalFiltersV2(file, sourceTemplateId, ribbonObjects.Select(a => a.Id).ToList());
            }
            else
            {
                searchList = Widgets.For(file).GetWidgetGlobalFiltersV2(file, sourceTemplateId, ribbonObjects.Select(a => a.Id).ToList());
            }
            // The resulting order is widget filters, then the file's stored global filter values,
            // then this template's table filter values when there are any.
            searchList.AddRange(fileFilers);
            var tableFilters= TableFilterStorage.For(file).FindByTableId(sourceTemplateId);
            if(!tableFilters.IsNullOrEmpty())
                searchList.AddRange(tableFilters);
            return searchList;
        }

        /// <summary>
        /// Override providers a way to determine what data refresh need to be executed
        /// if you want to say  - skip refresh because of situation x, you override this function.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public virtual bool IsAutoCalculateMode(ICallContext context) { return true; }

        #endregion
        
        #region Latest version

        /// <summary>
        /// Also used as the lock object in IsLatestVersion.
        /// </summary>
        public LatestRelease LatestRelease { get; set; }

        /// <summary>
        /// Treats an unknown latest release, or any exception, as up to date. A release without a
        /// parsed version gives false. Otherwise the running ParsedVersion is compared with the
        /// release's using ==.
        /// </summary>
        public bool IsLatestVersion()
        {
            try
            {
                if (LatestRelease == null)
                {
                    return true;
                }

                // Locks the release instance itself, so code holding the same lock cannot change
                // its version during the comparison.
                lock (LatestRelease)
                {
                    if (LatestRelease.ParsedVersion == null)
                        return false;
                    return AppContext.ParsedVersion == LatestRelease.ParsedVersion;
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionWarn(e, "IsLatestVersion");
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Does nothing in the base class.
        /// </summary>
        public virtual void EnableHostAppEvents(ICallContext c)
        {
            
        }

        /// <summary>
        /// False without a running app or file; otherwise the file's ShouldRefreshTemplate.
        /// </summary>
        public bool DoesFileNeedRefresh(ICallContext c)
        {
            if (c.RunningApp == null || c.File == null)
                return false;

            return c.File.ShouldRefreshTemplate;
        }

        /// <summary>
        /// Adds or overwrites one file's flag; a null file makes the ConcurrentDictionary indexer
        /// throw ArgumentNullException.
        /// </summary>
        protected void AddFullRefresh(string file, bool state)
        {
            _fileRefreshStatus[file] = state;
        }
        
        /// <summary>
        /// Drops every per-file record; the next GetOrCreateServerData call for a file creates a
        /// fresh one.
        /// </summary>
        public void RemoveAllExcelData()
        {
            _managedFiles.Clear();
        }
        
        /// <summary>
        /// Sets the flag for every file in _fileRefreshStatus and every file Widgets knows of;
        /// writing existing keys while enumerating a ConcurrentDictionary is allowed. Errors are
        /// logged, so a failure ends the loops without reaching the caller.
        /// </summary>
        protected void AddFullRefreshForAll(bool state)
        {
            try
            {
                foreach (var file in _fileRefreshStatus.Keys)
                {
                    AddFullRefresh(file, state);
                }

                foreach (var file in Widgets.AllFiles)
                {
                    AddFullRefresh(file, state);
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "AddFullRefreshForAll");
            }
        }

        /// <summary>
        /// Ignored for a null context or a null path.
        /// </summary>
        public void SetFullRefreshNeeded(ICallContext context, bool state)
        {
            if (context == null || context.FilePath == null)
                return;
            AddFullRefresh(context.FilePath, state);
        }


        /// <summary>
        /// Checks if we need to fully refresh the sheet
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool IsFullRefreshNeeded(ICallContext context)
        {
            // A path that was never flagged reads as not needing a refresh.
            return _fileRefreshStatus.ContainsKey(context.FilePath) && _fileRefreshStatus[context.FilePath];
        }
        
        /// <summary>
        /// Reads the sync app's InstallDir from the current user's registry, joins exe to it and
        /// starts it with --showLogin=true. Returns true only when RunProcess reports success; a
        /// failed start or an exception is logged and gives false.
        /// </summary>
        public bool RunUIApp(string exe)
        {
            var dir = RegistryUtils.Read3264ValueAsString(RegistryUtils.RegistryHiveExtended.CurrentUser,
                AppContext.RegPathSyncApp,
                "InstallDir");
            try
            {
                
                LogHelper.Info($"Application dir from registry {dir}");
                exe = Path.Combine(dir, exe);
                LogHelper.Info($"Running {exe}");
                if (ProcessUtils.RunProcess(exe, "--showLogin=true", true, false))
                {
                    return true;
                }
                else
                {
                    LogHelper.Error("RunProcess failed. " + exe);
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "Error running ui app: " + exe);
            }

            return false;
        }

        /// <summary>
        /// Asks the UI app to quit by writing a quit command, waits up to 20000 ms for its process
        /// in the current session to exit (logging on timeout), then kills any remaining processes
        /// with that name in the current session. Errors are logged, not thrown.
        /// </summary>
        public async Task CloseUIApp(string exe)
        {
            try
            {
                LogHelper.Info($"CloseUIApp -> sending quit command");
                AddinUtils.WriteCommandToCommandsFile("quit", ElectronModel.CreateDefault());
                await ProcessUtils.WaitForProcessExitInCurrentSession(exe, 20000,
                    () => { LogHelper.Info("Got timeout " + exe); });
                LogHelper.Info("killing process " + exe);
                ProcessUtils.KillProcessesByNameForCurrentSession(exe);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "CloseUIApp");
            }
        }

        protected string UIExeName { get { return AppContext.UIAppExeName; } }
        public IDataErrorsAPI DataErrorsAPI { get; set; }

        /// <summary>
        /// Reads and writes _events.EnableEvents directly, so _events has to be set first.
        /// </summary>
        public bool ResponseToAppEvents
        {
            get => _events.EnableEvents;
            set => _events.EnableEvents = value;
        }

        /// <summary>
        /// True when the marker file exists. The getter checks the disk once and caches the answer,
        /// and a failed check is cached as false.
        /// </summary>
        public bool DisableVersionNotifications
        {
            get
            {
                try
                {
                    if (!_isDrSuccess.HasValue)
                    {
                        _isDrSuccess = File.Exists(_drNotificationsDisableFile);
                    }
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, "get->DisableVersionNotifications");
                    _isDrSuccess = false;
                }
                
                return _isDrSuccess.Value;
            }
            // True writes an empty marker file and false deletes it. The cache is cleared
            // afterwards, even when the write failed, so the next read reflects what is actually
            // on disk.
            set
            {
                try
                {
                    if (value)
                    {
                        FilesUtils.SaveAllTextToFile(_drNotificationsDisableFile, "", false);
                    }
                    else
                    {
                        FilesUtils.SafeDeleteFile(_drNotificationsDisableFile);
                    }
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, "set->DisableVersionNotifications");
                }

                _isDrSuccess = null;
            }
        }


        /// <summary>
        /// Marks the file as loading for the whole restart and clears the mark in finally. Closes
        /// the UI app if it is running in this session, optionally deletes its cache folder under
        /// the current user's folder, then starts it again and returns RunUIApp's result.
        /// </summary>
        public async Task<bool> RestartUIApp(ICallContext context, bool clearCache)
        {
            try
            {
                SetFileLoading(context, true);
                if(ProcessUtils.IsProcessRunningForCurrentSession(AppContext.UIAppExeName))
                    await CloseUIApp(AppContext.UIAppExeName);
                var appData = "";
                try
                {
                    // Building the path is inside the inner try, so a failure there is logged like
                    // a failed delete and the restart still goes ahead.
                    appData = Path.Combine(DirectoryUtils.CurrentUserFolderPath(), "TalveZoSync");
                    if (clearCache)
                    {
                        LogHelper.Info("Starting to clear cache at " + appData);
                        DirectoryUtils.DeleteDirectoryRecursive(appData);
                    }
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, "Error in clearing cache at " + appData);
                }

                return RunUIApp(AppContext.UIAppExeName);
            }
            finally
            {
                SetFileLoading(context, false);
            }
        }

        /// <summary>
        /// Removes the record if present; an unknown name is a no-op.
        /// </summary>
        public void DeleteServerData(string fileName)
        {
            if (_managedFiles.ContainsKey(fileName))
            {
                _managedFiles.TryRemove(fileName, out _);
            }
            
        }
    }
}
