/*
 * Abstract core of an Office add-in host: it wires a shared ControlObjects bag, keeps per-file
 * server data and status flags, and polls the login configuration. Init must run first: it sets up
 * logging, builds ControlObjects, lets InitInterfaces create the event hub, filter manager, API
 * clients and managed file store, and copies them into ControlObjects. When CreateConfigTimer is
 * set, Init also starts a two-second WinForms timer whose OnLoadTimer handler detects login and
 * user changes, raises login events and flags every file for a full refresh. Widget data requests
 * merge ribbon, widget, stored global and table filters before going to the function or table API.
 * Subclasses supply the host-specific parts, such as task panes, refresh handlers and the active
 * workbook.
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
using AddinInterfaces.Interfaces.Repair;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Performance;
using AddinInterfaces.Models.Requests;
using AddinInterfaces.Models.Tables;
using AddinInterfaces.Models.Widgets;
using AddinManagers.Managers;
using Talvezo.DotNet.Models;
using Talvezo.DotNet.Models.Formulas;
using Talvezo.DotNet.Models.Header;
using Talvezo.DotNet.Models.HTTP;
using Talvezo.DotNet.Models.Ribbons;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Date;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Extensions.TypeExtensions;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.Logging;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.WinUtils.WinForms;
using Talvezo.DotNet.WinUtils.Win32;
using Newtonsoft.Json;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using InteropExcel = Microsoft.Office.Interop.Excel;
namespace AddinManagers
{
    public abstract partial class AddinManager : IAddinManager, IWidgetDataProvider
    {
        /// <summary>
        /// Subclasses supply the members from here to ExecutingAssembly; the concrete members below
        /// call several of them, such as ActiveFile, ExecutingAssembly, ResourceBaseName and
        /// DeleteAllCache.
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
        public abstract InteropExcel.Workbook ActiveWorkBook { get; }
        public abstract InteropExcel.Worksheet ActiveWorksheet { get; }
        public abstract InteropExcel.Range ActiveCell { get; }
        public abstract string ActiveFile { get; }
        public abstract string ElectronRuntimeWindowText { get; }
        public abstract string ElectronEditWindowText { get; }
        public abstract Task<bool> RefreshObject(ICallContext context, object o, AnalyticsData analytics = null);
        protected abstract string FilterAnalyticName { get; }
        protected abstract string ListAnalyticName { get; }
        protected abstract Assembly ExecutingAssembly { get; }
        /// <summary>
        /// Widget collections are split per file; Widgets.For(context) or Widgets.For(fileName)
        /// returns the set for one file, and AllFiles lists the files that have widgets.
        /// </summary>
        public FileWidgets Widgets { get; } = new FileWidgets();

        /// <summary>
        /// When false, Init creates no timer and skips the forced first OnLoadTimer run, so
        /// ConfigSettings stays unset until something else assigns it and IsLoggedIn reports false.
        /// </summary>
        public bool CreateConfigTimer { get; set; } = true;

        #region "Private variables"

        /// <summary>
        /// Maps a file path to its full-refresh flag. AddFullRefresh and AddFullRefreshForAll write
        /// it, and IsFullRefreshNeeded reads it; entries are only overwritten, never removed.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _fileRefreshStatus = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Maps a file path to whether a load is in progress. SetFileLoading writes it, while
        /// IsFileLoading and IsAnyFileLoading read it. A finished load sets the entry back to false
        /// rather than removing it.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _fileLoadStatus = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Path of the marker file whose presence backs DisableVersionNotifications. It is set in
        /// Init under AppStoragePath, so it is null before Init runs.
        /// </summary>
        private string _drNotificationsDisableFile;
        /// <summary>
        /// Cached result of the marker file existence check. Null means it has not been read yet;
        /// the setter of DisableVersionNotifications resets it to null so the next get reads the
        /// disk again.
        /// </summary>
        private bool? _isDrSuccess;

        /// <summary>
        /// Path-keyed store of per-file server data; GetOrCreateServerData fills it lazily, and the
        /// remove and rename methods below change its keys.
        /// </summary>
        protected ManagedFileServerDatas _managedFiles;
        /// <summary>
        /// Config polling timer; OnLoadTimer disables it while a tick runs and enables it again in
        /// its finally block, so ticks never overlap.
        /// </summary>
        protected System.Windows.Forms.Timer _timer;

        public bool IncludeTotals { get; set; } = true;
        public AddinLocalConfiguration LocalConfigSettings { get; private set; } = new AddinLocalConfiguration();

        #endregion

        /// <summary>
        /// Only the two contexts are stored here; every other dependency is created later by Init
        /// and InitInterfaces, so instance members that use ControlObjects or the APIs need Init to
        /// have run first.
        /// </summary>
        protected AddinManager(IAppContext context, IUIContext uiContext)
        {
            AppContext = context;
            UiContext = uiContext;
        }

        /// <summary>
        /// Empty in the base class; overrides hook host application events.
        /// </summary>
        public virtual void EnableHostAppEvents(ICallContext c)
        {

        }

        protected FiltersManager _filtersManager;
        protected IHostAppEvents _events;

        public ControlObjects ControlObjects { get; set; }
        public LatestRelease LatestRelease { get; set; }

        /// <summary>
        /// Returns null when the call context has no running app or no file; otherwise it returns
        /// the file's own refresh reason.
        /// </summary>
        public string GetFileRefreshReason(ICallContext c)
        {
            if (c.RunningApp == null || c.File == null)
            {
                return null;
            }
            return c.File.RefreshReason;
        }

        /// <summary>
        /// Picks the UI culture: the thread's current UI culture, unless the local config names a
        /// non-blank culture, which then takes precedence. en-US is passed to the resource manager
        /// as the default culture. ControlObjects must already exist, so this only works after
        /// Init.
        /// </summary>
        public virtual bool LoadLanguageResources()
        {
            var currentCulture = Thread.CurrentThread.CurrentUICulture;
            var defaultCulture = CultureInfo.GetCultureInfo("en-US");
            if (defaultCulture == null)
            {
                LogHelper.Error("The system can not find en culture on the machine!");
            }

            var config = AddinUtils.GetLocalConfig();
            if(config != null)
            {
                if(config.Language?.CultureName != null && !config.Language.CultureName.IsNullOrWhiteSpace())
                {
                    var savedCulture = CultureInfo.GetCultureInfo(config.Language.CultureName);
                    if(savedCulture != null)
                    {
                        currentCulture = savedCulture;
                    }
                }
            }
           
            // The resource manager receives both cultures and the subclass assembly, and its
            // result is returned unchanged to the caller.
            return ControlObjects.RM.LoadResources(currentCulture, defaultCulture, ExecutingAssembly);
        }

        /// <summary>
        /// The base version ignores refreshPivotsAndConnections and only stops the UI message
        /// filter; overrides can add work after that.
        /// </summary>
        public virtual void StopAndProcessAfterMessageFilter(ICallContext context, bool refreshPivotsAndConnections)
        {
            UiContext.StopMessageFilter();
        }

        /// <summary>
        /// Loads the document data for context.FilePath from the server into its managed file
        /// entry. The result keeps Success false unless document data actually loads. A blank path
        /// returns the empty result at once, and a file with neither a document guid nor a sync
        /// file config makes no server call.
        /// </summary>
        public virtual async Task<LoadFileResult> LoadFileDataFromServer(ICallContext context, AnalyticsData analytics)
        {
            LogHelper.Info("LoadFileDataFromServer " + context.FilePath);
            var res = new LoadFileResult();

            var excelData = GetOrCreateServerData(context.FilePath);
            if (excelData == null)
            {
                return res;
            }

            // The entry is initialized again before each load; GetOrCreateServerData only runs
            // Init when it first creates the entry.
            excelData.Init();

            // load widgets
            if (excelData.HasDocumentGuid() || excelData.SyncFileConfig != null)
            {
                // The request sends the file name without its directory, together with the stored
                // document and version guids and the sync file config. The tuple carries the
                // document data and the HTTP result.
                var result = await API.GetDocumentData(context, Path.GetFileName(context.FilePath), excelData.DocumentGuid, excelData.DocumentVersionGuid,
                    excelData.SyncFileConfig, analytics);
                var docData = result.Item1;
                var apiRes = result.Item2;
                res.HttpResult = apiRes;

                // On a forbidden response the method returns before touching the stored document
                // data, so the caller can inspect HttpResult.
                if (res.HttpResult.IsForbidden())
                {
                    return res;
                }

                if (docData == null)
                {
                    // When the server returns no document, the stored document data is cleared, so
                    // later loads of this file start without that guid and version.
                    excelData.ClearDocumentData();
                    LogHelper.Warn("HandleDocumentOpen -> Document guid " + excelData.DocumentGuid + ", version " +
                                   excelData.DocumentVersionGuid + " not found on server.");
                    return res;
                }

                excelData.LoadFromDocumentResponse(docData);
                LogHelper.Info("LoadFromDocumentResponse " + context.FilePath);
                docData.DumpStats();

                res.Success = true;
                // The after-load event is raised only on this success path; the forbidden,
                // missing-document and no-guid exits raise nothing.
                GlobalEventsPublisher.RaiseFileAfterLoadDocument(context, res.Success);
                return res;
            }
            LogHelper.Info("LoadFromDocumentResponse no doc guid. " + context.FilePath);

            return res;
        }

        /// <summary>
        /// deleteSessionFile decides only whether the external app is told to log out and close.
        /// Every call ends the current UI operation and cancels running UI tasks. OnLoadTimer calls
        /// this with false when login is lost or the user changes.
        /// </summary>
        public void DoLogout(bool deleteSessionFile)
        {
            LogHelper.Info("User logged in, try to logout.");
            if (deleteSessionFile)
            {
                ExternalAppAPI.LogoutAndClose();
            }

            UiContext.EndOperation();
            UiContext.CancelTasks();
        }

        /// <summary>
        /// Seeds the managed entry for args.File with the document guid and version guid read from
        /// two document properties. A blank file name leaves everything untouched. Init runs on the
        /// entry before the guids are assigned, so the assigned values are the last thing set.
        /// </summary>
        public void InitProperties(IRunningAppContextArgs args)
        {
            var excelData = GetOrCreateServerData(args.File);
            if (excelData == null)
            {
                return;
            }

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
        /// A blank name gives false. Any other name creates a managed entry if none exists before
        /// the version check, so asking about an unknown file adds it to the store.
        /// </summary>
        public bool IsVersioned(string fileName)
        {
            if (fileName.IsNullOrWhiteSpace())
            {
                return false;
            }
            return GetOrCreateServerData(fileName).IsValidDocumentVersion();
        }

        /// <summary>
        /// Returns true only when the document is location based and also has a valid version. Like
        /// IsVersioned, it creates the entry for an unknown non-blank name.
        /// </summary>
        public bool IsVersionedAndLocationBased(string fileName)
        {
            if (fileName.IsNullOrWhiteSpace())
            {
                return false;
            }
            var data = GetOrCreateServerData(fileName);
            return data.IsDocumentLocationBased && data.IsValidDocumentVersion();
        }
        /// <summary>
        /// Order matters here. The subclass cache is deleted first, then function widget data for
        /// the file is cleaned, dumped and reloaded, so the reload cannot pick up stale cached
        /// values. After that the file's widgets and both filter stores are cleared. When
        /// recalculate is true, the recalculation is forced before the widgets are cleared.
        /// </summary>
        public async Task ClearAllCacheAndData(ICallContext context, bool recalculate)
        {
            DeleteAllCache(context);

            var functions = Widgets.For(context).GetFunctionWidgetsByFileName(context.FilePath);
            functions.CleanAccumulatedMissingData();
            functions.CleanAllData();
            functions.DumpAccumulatedData(ControlObjects);
            await functions.ReloadAccumulatedData(ControlObjects, context);

            if (recalculate)
            {
                functions.ForceRecalc(context, true);
            }

            Widgets.For(context).ClearForFile(context);
            // Either filter store may be null, so these calls are null-conditional.
            GlobalFilterStorage?.ClearAll(context);
            TableFilterStorage?.ClearAll(context);
        }

 

        /// <summary>
        /// Logged in means a config has been loaded and reports itself valid; before the first
        /// timer tick ConfigSettings is null, so this is false.
        /// </summary>
        public bool IsLoggedIn()
        {
            return ConfigSettings != null && ConfigSettings.IsValidConfig();
        }

        /// <summary>
        /// A null response or blank version leaves the previous ServerVersion in place rather than
        /// clearing it.
        /// </summary>
        public async Task UpdateServerVersion(ICallContext context)
        {
            var res = await API.GetServerVersion(context);
            if (string.IsNullOrWhiteSpace(res?.Version))
            {
                return;
            }

            ControlObjects.AppContext.ServerVersion = res.Version;
        }

        public IUIContext UiContext { get; set; }
        public IDRApi API { get; set; }
        public IAppContext AppContext { get; set; }
        public IWidgetDataProvider WidgetDataProvider { get; set; }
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
        public IFilesManager FilesManager { get; set; }
        public IRollForwardManager RollForwardManager { get; set; }
        public ConfigSettings ConfigSettings { get; protected set; }
        public ITablesAPI TablesAPI { get; set; }
        public IDynamicRangesAPI DynamicRangesAPI { get; set; }
        public ITemplatesAPI TemplatesAPI { get; set; }
        public IGlobalFiltersAPI GlobalFiltersAPI { get; set; }
        public IFunctionsAPI FunctionsAPI { get; set; }
        public IDrillDownAPI DrillDownAPI { get; set; }
        public IFileCleaner FileCleaner { get; set; }
        public IPersonalConfigManager PersonalConfigManager { get; private set; }

        /// <summary>
        /// Checks on every read whether either of the two windows titled by
        /// ElectronRuntimeWindowText and ElectronEditWindowText is open. OnLoadTimer compares this
        /// with IsElectronOpenedCached to detect changes.
        /// </summary>
        public bool IsElectronOpenedNow => User32.IsWindowOpen(new List<string>() { ElectronRuntimeWindowText, ElectronEditWindowText });
        public bool IsElectronOpenedCached { get; set; }

        /// <summary>
        /// Returns false when the context has no file or the path was never recorded; otherwise it
        /// returns the stored flag.
        /// </summary>
        public bool IsFileLoading(ICallContext context)
        {
            if (context.File == null || !_fileLoadStatus.ContainsKey(context.FilePath))
            {
                return false;
            }
            return _fileLoadStatus[context.FilePath];
        }

        /// <summary>
        /// True if any recorded file still has its loading flag set; files whose load finished stay
        /// recorded with false.
        /// </summary>
        public bool IsAnyFileLoading()
        {
            return _fileLoadStatus.Values.Any(f => f);
        }

        /// <summary>
        /// A context without a file is ignored; otherwise the call goes to the path overload.
        /// </summary>
        public void SetFileLoading(ICallContext context, bool state)
        {
            if (context.File == null)
            {
                return;
            }
            SetFileLoading(context.FilePath, state);
        }

        /// <summary>
        /// Blank names are ignored; any other name is added or overwritten.
        /// </summary>
        public void SetFileLoading(string fileName, bool state)
        {
            if (fileName.IsNullOrWhiteSpace())
            {
                return;
            }
            _fileLoadStatus[fileName] = state;
        }

        public IFilterEventsSubscriber FilterEvents { get; set; }
        public IFilterEventsPublisher FilterEventsPublisher { get; set; }
        public bool LockUI { get; set; }
        public IDrawManager DrawManager { get; set; }
        public IExternalAppAPI ExternalAppAPI { get; set; }

        /// <summary>
        /// Startup sequence. Logging comes first so later steps can log. ControlObjects is created
        /// before InitInterfaces because that method assigns into it and passes it to the API
        /// clients it builds. The properties InitInterfaces produced are then copied into
        /// ControlObjects, so replacing a property afterwards does not update ControlObjects.
        /// </summary>
        public virtual void Init()
        {
            InitLog();

            ControlObjects = new ControlObjects
            {
                AppContext = AppContext
            };
            // WP and AddinManager both point back at this instance.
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
            // DataErrorsAPI is only available here because InitInterfaces has just created it.
            ControlObjects.DataErrorsAPI = DataErrorsAPI;
            ControlObjects.FilesManager = FilesManager;
            ControlObjects.DrillDownAPI = DrillDownAPI;
            ControlObjects.FileCleaner = FileCleaner;
            // One resource manager is shared by ControlObjects, the UI context and the alerts
            // manager. LoadLanguageResources loads its cultures later.
            ControlObjects.RM = new ResourceManagerImpl(ResourceBaseName);
            ControlObjects.UI.ResourceManager = ControlObjects.RM;
            CalculationModeSwitcherInit(ControlObjects);

            AlertsManager.ResourceManager = ControlObjects.RM;
                        
            // _filtersManager comes from InitInterfaces and only now receives ControlObjects,
            // since ControlObjects was still being filled.
            _filtersManager.ControlObjects = ControlObjects;

            ControlObjects.PublishObjectsAPI = new PublishObjectsAPI(AppContext, ControlObjects, new PublishUrls(AppContext.MachineKey));

            // The marker file used by DisableVersionNotifications lives in the app storage folder.
            _drNotificationsDisableFile = Path.Combine(AppContext.AppStoragePath, "dr_success.txt");

            // With the timer on, OnLoadTimer runs every 2000 ms on the UI thread, because this is
            // a WinForms timer.
            if (CreateConfigTimer)
            {
                _timer = new System.Windows.Forms.Timer();
                _timer.Tick += OnLoadTimer;
                _timer.Enabled = true;
                _timer.Interval = 2000; // every two seconds
            }

            // force first time run
            if (CreateConfigTimer)
            {
                // Runs the first config check synchronously, so login state and ConfigSettings are
                // set up when Init returns instead of two seconds later.
                OnLoadTimer(null, null);
            }
        }

        /// <summary>
        /// Returns false while no config is loaded, otherwise it defers to the config's own flag
        /// check.
        /// </summary>
        public bool HasFeatureFlag(string feature)
        {
            return ConfigSettings != null && ConfigSettings.HasFeatureFlag(feature);
        }

        /// <summary>
        /// Shutdown order: the menu and highlight managers are stopped if present, then the app
        /// context shuts down, then the UI context is ended, with any error ignored. The timer is
        /// closed next; if closing fails, the field is nulled so later code sees no timer.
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
                // ignored
            }

            try
            {
                _timer.SafeClose();
            }
            catch
            {
                _timer = null;
            }

            GCHelper.CleanUp();
        }

        /// <summary>
        /// Config polling handler, run by the timer and once directly from Init. The timer is
        /// disabled for the duration of the run and enabled again in finally, even after an
        /// exception. The handler reloads the config, handles login and user changes, tracks the
        /// external window state and refreshes local settings.
        /// </summary>
        protected void OnLoadTimer(object sender, EventArgs eventArgs)
        {
            if (_timer != null)
            {
                _timer.Enabled = false;
            }

            try
            {
                // Both names default to an empty string, so a missing config or a missing previous
                // config compares as a blank name.
                var config = AddinUtils.GetConfig();
                var oldLoginUserName = "";
                var loginUserName = "";

                if(config != null)
                {
                    loginUserName = config.UserName;
                }

                if (ConfigSettings != null)
                {
                    oldLoginUserName = ConfigSettings.UserName;
                }

                // Exact string comparison. For example, going from no config to user "ann" gives
                // "" versus "ann", so isUserUpdated is true and the window state check below is
                // skipped for this tick.
                var isUserUpdated = loginUserName != oldLoginUserName;

                // Login handling runs only when the config read now compares unequal to the stored
                // one. AppContext is initialized with the new config before it is stored.
                if (ConfigSettings != config)
                {
                    AppContext.Init(config);
                    ConfigSettings = config;

                    var isNowLoggedIn = IsLoggedIn();
                    // Logout events fire when the new config is not valid, or when both names are
                    // non-blank and differ by CmpNoCase. A switch from a blank name to a real one
                    // only passes through the login branch below.
                    if (!isNowLoggedIn ||
                        (!loginUserName.IsNullOrWhiteSpace() && !oldLoginUserName.IsNullOrWhiteSpace() && !loginUserName.CmpNoCase(oldLoginUserName)))
                    {
                        LogHelper.Info($"Login status changed/user changed - logged=false, user={loginUserName}, old={oldLoginUserName}");
                        GlobalEventsPublisher.RaiseLoginStatusChanged(false);
                        LogHelper.Info("End Raise login status.");
                        // DoLogout(false) ends the UI operation and cancels tasks, but does not
                        // ask the external app to log out.
                        DoLogout(false);
                        GlobalEventsPublisher.RaiseAfterLoginStatusChanged(false);
                    }

                    if (isNowLoggedIn)
                    {
                        // The user entry in the local config is stamped before the personal config
                        // loads and the login events are raised.
                        UpdateLocalConfigUserInfos(loginUserName);

                        PersonalConfigManager.LoadConfig();
                        if(AddinUtils.HasRole("dr_connect_admin"))
                        {
                            // Background task for the admin role: after a 3000 ms delay it checks
                            // the personal config flag, which defaults to "1". It writes the
                            // welcome command once and then stores "0", so later logins skip it.
                            Task.Run(async () =>
                            {
                                await Task.Delay(3000);
                                if(PersonalConfigManager.GetValueOrDefault("dr_connect_show_welcome", "1") == "1")
                                {
                                    AddinUtils.WriteCommandToCommandsFile("open_welcome_connect", ElectronModel.CreateDefault(), false);
                                    PersonalConfigManager.AddOrUpdate("dr_connect_show_welcome", "0");
                                }
                            });
                        }
                        
                        LogHelper.Info($"Raise login true - old user={oldLoginUserName} user={loginUserName}");
                        GlobalEventsPublisher.RaiseLoginStatusChanged(true);
                        GlobalEventsPublisher.RaiseAfterLoginStatusChanged(true);
                    }

                    // Any config change flags every known file for a full refresh, whether the
                    // user logged in or out.
                    AddFullRefreshForAll(true);
                    GCHelper.CleanUp();
                    UiContext.InvalidateRibbon();
                }

                // The window state is compared only when the user name is unchanged. The cached
                // value is updated after the event is raised, so handlers receive the old and new
                // state as two arguments.
                if (!isUserUpdated)
                {
                    var isElectronOpen = IsElectronOpenedNow;
                    if(isElectronOpen != IsElectronOpenedCached)
                    {
                        LogHelper.Info($"Electron state change -> new {isElectronOpen}");
                        GlobalEventsPublisher.RaiseElectronGraphicWindowStateChanged(IsElectronOpenedCached, isElectronOpen);
                        IsElectronOpenedCached = isElectronOpen;
                        UiContext.InvalidateRibbon();
                    }
                }

                // Local settings are refreshed on every tick, including ticks where the config did
                // not change.
                UpdateLocalConfigurationSettings();
            }
            catch (Exception ex)
            {
                ex.LogExceptionError();
            }
            finally
            {
                if (_timer != null)
                {
                    _timer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Updates the local config's record for this user, matched by exact name. An existing
        /// record gets the current UTC login time and loses its first-login mark; a new record is
        /// added with IsFirstAddinLogin true. The whole config is then written back. Nothing
        /// happens when no local config exists, the user is not logged in, or the name is blank.
        /// </summary>
        protected void UpdateLocalConfigUserInfos(string userName)
        {
            var localConfig = AddinUtils.GetLocalConfig();
            if (localConfig != null && IsLoggedIn() && !string.IsNullOrWhiteSpace(userName))
            {
                if (localConfig.UserInfos == null)
                {
                    localConfig.UserInfos = new List<UserInfo>();
                }
                var info = localConfig.UserInfos.FirstOrDefault(u => u.Name == userName);
                if (info != null)
                {
                    info.LastAddinLoginTime = DateUtils.ToStandardDateTime(DateTime.UtcNow);
                    info.IsFirstAddinLogin = false;
                }
                else
                {
                    var userInfo = new UserInfo()
                    {
                        Name = userName,
                        LastAddinLoginTime = DateUtils.ToStandardDateTime(DateTime.UtcNow),
                        IsFirstAddinLogin = true
                    };
                    localConfig.UserInfos.Add(userInfo);
                }
                AddinUtils.SetLocalConfig(localConfig);
            }
        }

        /// <summary>
        /// Replaces LocalConfigSettings when the loaded local config is a different object and not
        /// null. A null result keeps the previous settings. Errors are logged and never thrown,
        /// because this runs from InitLog and from every timer tick.
        /// </summary>
        protected void UpdateLocalConfigurationSettings()
        {
            try
            {
                var newConfig = AddinUtils.GetLocalConfig();
                if (!ReferenceEquals(newConfig, LocalConfigSettings))
                {
                    try
                    {
                        if (newConfig != null)
                        {
                            LocalConfigSettings = newConfig;
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError();
            }
        }

        /// <summary>
        /// Builds the concrete services. A single EventsManager instance fills every widget,
        /// global, dynamic range, detached object and function event role. A single FiltersManager
        /// serves as filter publisher, filter events source and filter service. ControlObjects must
        /// exist already, since many of these objects receive it at construction.
        /// </summary>
        protected virtual void InitInterfaces()
        {
            var eventsManager = new EventsManager();
            WidgetEvents = eventsManager;
            GlobalEventsPublisher = eventsManager;
            ControlObjects.GlobalEvents = GlobalEvents = eventsManager;
            WidgetEventsPublisher = eventsManager;

            WidgetDataProvider = this;

            DataErrorsAPI = new DataErrorsAPI
            {
                ControlObjects = ControlObjects
            };

            ControlObjects.DynamicRangeEventsPublisher = eventsManager;
            ControlObjects.DynamicRangeEventsSubscriber = eventsManager;
            ControlObjects.DetachedObjectsEventsPublisher = eventsManager;
            ControlObjects.DetachedObjectsEventsSubscriber = eventsManager;
            ControlObjects.DrFunctionEventsPublisher = eventsManager;
            ControlObjects.DrFunctionEventsSubscriber = eventsManager;

            // The table URL builder is shared by DrAPI and TablesAPI; both URL builders are keyed
            // by the machine key.
            var tablesApi = new TableUrls(AppContext.MachineKey);
            var dynamicRangesApi = new DynamicRangesUrls(AppContext.MachineKey);
            // IncludeTotals is copied into the API when it is created, so changing IncludeTotals
            // later does not reach this API instance.
            API = new DrAPI(AppContext, ControlObjects, tablesApi)
            {
                IncludeTotals = IncludeTotals
            };

            _filtersManager = new FiltersManager(FilterAnalyticName, ListAnalyticName);
            FilterEventsPublisher = _filtersManager;
            // The managed file store receives DataStorage as it stands at this point; Init copies
            // the same property into ControlObjects afterwards.
            _managedFiles = new ManagedFileServerDatas
            {
                FilterEvents = _filtersManager,
                DataStorage = DataStorage,
                Filters = _filtersManager,
                WidgetEvents = WidgetEvents,
                WP = this
            };

            _managedFiles.Init();

            AlertsManager = new AlertsManager
            {
                AddinManager = this
            };

            AddinTasks = new AddinAPI.Common.Tasks
            {
                WP = this,
                CustomFunctionsInterface = CustomFunctionsInterface
            };

            // The highlight storage is initialized before it is published through
            // GraphicHighlight.
            var graphicHighlightStorage = new GraphicHighlightStorage()
            {
                GlobalEvents = GlobalEvents
            };
            graphicHighlightStorage.Init();

            GraphicHighlight = graphicHighlightStorage;

            FilterEvents = _filtersManager;
            Filters = _filtersManager;

            ExternalAppAPI = new ExternalAppAPI();
            FunctionsAPI = new FunctionsAPI(AppContext, ControlObjects);
            TablesAPI = new TablesAPI(AppContext, ControlObjects, tablesApi);
            DynamicRangesAPI = new DynamicRangesAPI(AppContext, ControlObjects, dynamicRangesApi);
            TemplatesAPI = new TemplatesAPI(AppContext, ControlObjects);
            // The files manager is created and initialized before it is exposed; the roll-forward
            // manager, drill-down API and personal config manager follow.
            var filesManager = new FilesManager(ControlObjects);
            FilesManager = filesManager;
            filesManager.Init();

            RollForwardManager = new RollForwardManager(ControlObjects);
            DrillDownAPI = new DrillDownAPI();
            PersonalConfigManager = new PersonalConfigManager(AppContext);
        }

        /// <summary>
        /// Removes the entry if present; a missing path is a no-op.
        /// </summary>
        public void RemoveExcelData(string filePath)
        {
            if (_managedFiles.ContainsKey(filePath))
            {
                _managedFiles.TryRemove(filePath, out _);
            }
        }

        /// <summary>
        /// Moves the managed entry from oldFileName to newFileName. Blank names or an unknown old
        /// name return null. The same name on both sides returns the existing entry without moving
        /// anything. Otherwise the entry is re-keyed and its FilePath updated, and each widget of
        /// the old file is repointed and added to the new file's set.
        /// </summary>
        public ManagedFileServerData RenameServerData(string oldFileName, string newFileName)
        {
            if (oldFileName.IsNullOrWhiteSpace() || newFileName.IsNullOrWhiteSpace())
            {
                return null;
            }

            if (!_managedFiles.ContainsKey(oldFileName))
            {
                return null;
            }

            if (newFileName == oldFileName)
            {
                return _managedFiles[newFileName];
            }

            _managedFiles[newFileName] = _managedFiles[oldFileName];
            _managedFiles.TryRemove(oldFileName, out _);
            _managedFiles[newFileName].FilePath = newFileName;

            var oldFileWidgets = Widgets.For(oldFileName);
            var list = oldFileWidgets.GetWidgetsByFileName(oldFileName);
            foreach (var info in list.Values)
            {
                info.FilePath = newFileName;
                // TryAdd keeps any widget the new file already holds under the same key. The
                // widget objects are only repointed here, not removed from the old file's set.
                Widgets.For(newFileName).TryAdd(info.Key, info);
            }

            return _managedFiles[newFileName];
        }

        /// <summary>
        /// Lazily creates the managed entry for a path and returns it; a blank path gives null. A
        /// new entry shares the filter manager and the table filter storage. If the entry's Init
        /// fails, the failure is only logged and the entry stays in the store.
        /// </summary>
        public ManagedFileServerData GetOrCreateServerData(string file)
        {
            if (file.IsNullOrWhiteSpace())
            {
                return null;
            }

            if (!_managedFiles.ContainsKey(file))
            {
                _managedFiles.TryAdd(file, new ManagedFileServerData(AppContext)
                {
                    FilePath = file,
                    FilterEventsPublisher = _filtersManager,
                    Filters = _filtersManager,
                    TableFilterStorage = TableFilterStorage
                });

                if (!_managedFiles[file].Init())
                {
                    LogHelper.Warn("Init failed for " + file);
                }
            }

            return _managedFiles[file];
        }

        /// <summary>
        /// Creates the log folder and an INFO-level logger with a file appender, then logs host,
        /// OS, user and locale details once at startup. Local settings are loaded here, before
        /// ControlObjects exists.
        /// </summary>
        protected void InitLog()
        {
            Directory.CreateDirectory(AppContext.LogPath);
            var logName = AppContext.LogFileName;
            var logFullName = Path.Combine(AppContext.LogPath, AppContext.LogFileName);

            LogHelper.InitLogger(logName);
            LogHelper.SetLevel(logName, "INFO");

            LogHelper.AddAppender(logName, LogHelper.CreateFileAppender("fileAppender", logFullName));

            UpdateLocalConfigurationSettings();

            LogHelper.Info("Addin running from " + Environment.CurrentDirectory +
                           ", assembly=" + Assembly.GetExecutingAssembly().FullName);

            var me = Process.GetCurrentProcess();
            if (me.MainModule != null)
            {
                LogHelper.Info("Host process " + me.MainModule.FileName);
                LogHelper.Info($" {me.MainModule.FileVersionInfo}");
            }

            LogHelper.Info($"Is 64-bit -> {Environment.Is64BitProcess}");
            LogHelper.Info($"Is 64-bit OS -> {Environment.Is64BitOperatingSystem}");
            LogHelper.Info("OS version -> " + Environment.OSVersion.VersionString);
            LogHelper.Info($"Current windows user -> user={Environment.UserName}, computer={Environment.MachineName} interactive={Environment.UserInteractive}, domain={Environment.UserDomainName}");
            // Environment.TickCount counts milliseconds since system start, so dividing by 1000
            // gives seconds.
            LogHelper.Info($"System is up for -> {Environment.TickCount / 1000} seconds.");
            LogHelper.Info("Locale -> " + CultureInfo.CurrentCulture.Name + ", ShortDatePattern: " +
                           CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
        }

        /// <summary>
        /// Uses the subclass's ActiveFile, so a blank active file yields null.
        /// </summary>
        public ManagedFileServerData GetOrCreateActiveFileServerData()
        {
            return GetOrCreateServerData(ActiveFile);
        }

        /// <summary>
        /// Drops the cached schema for widget.SchemaId before fetching it again. An unsuccessful
        /// HTTP result marks the widget's load as failed, but the returned schema is still passed
        /// back. An exception is logged and gives null.
        /// </summary>
        public async Task<WidgetSchema> TryReloadSchema(ICallContext context, WidgetBaseInfo widget, bool isFunction, bool isTable)
        {
            try
            {
                API.ClearWidgetSchemaCache(widget.SchemaId);
                var m = await API.GetWidgetSchema(context, widget.SchemaId, widget.Key, isFunction, isTable);
                var schema = m.Item1;
                var apiRes = m.Item2;
                if (!apiRes.Success)
                {
                    widget.LoadInfo.Success = false;
                }
                return schema;
            }
            catch (Exception e)
            {
                e.LogExceptionError();
            }

            return null;
        }

        /// <summary>
        /// Fetches data with filters already chosen by the caller. New-formula widgets go to the
        /// function API with queries, global and widget filters, and the add-in version. New-table
        /// widgets go to the table API. Any other widget type returns null. The finally block links
        /// the result back to its widget and marks the widget's load failed when the HTTP result
        /// was unsuccessful.
        /// </summary>
        public async Task<WidgetProcessedData> GetWidgetData(ICallContext context, Widget widget, FilterValuesList globalValuesToApply, FilterValuesList valuesToApply, AnalyticsData analytics)
        {
            // Starts as a success with no data, so an exception before any API call returns null
            // without marking the widget failed.
            var requestRes = new ValueTuple<WidgetProcessedData, MultiParamResultHttp>(null, MultiParamResultHttp.CreateSuccess());
            try
            {
                if (widget.Config.IsNewFormula())
                {
                    var request = new FunctionDataRequest()
                    {
                        Queries = new FunctionDataQueriesList(widget.RequestDataQueries.Values),
                        GlobalFiltersList = globalValuesToApply.ToServerGlobalFilterObject(),
                        FunctionFilters = widget.CustomWidgetFilters.ToServerFilterObject(),
                        AddinVersion = AppContext.Version
                    };

                    requestRes = await FunctionsAPI.GetFunctionData(context, widget, request, false);
                    return requestRes.Item1;
                }

                if (widget.Config.IsNewTable())
                {
                    requestRes = await TablesAPI.GetTableData(context, widget, globalValuesToApply, valuesToApply, analytics);
                }

                return requestRes.Item1;
            }
            catch (Exception e)
            {
                e.LogExceptionError("GetWidgetData Widget Key=" + widget.Key);
            }
            finally
            {
                if (requestRes.Item1 != null)
                {
                    requestRes.Item1.SourceWidget = widget;
                }
                if (!requestRes.Item2.Success)
                {
                    widget.LoadInfo.Success = false;
                }
                LogHelper.Info($"Ending GetWidgetData {widget.Key}");
            }

            return null;
        }

        /// <summary>
        /// Requests only the given queries for a function widget. The merged global filters for the
        /// widget's file and template go with the request. No add-in version is sent here, unlike
        /// GetWidgetData.
        /// </summary>
        public async Task<bool> GetFunctionPartialData(ICallContext context, Widget widget, FunctionDataQueries queries, AnalyticsData analyticsData)
        {
            var mergedFilters = GetMergedGlobalFilters(widget.FilePath, widget.TemplateIdOrZero, null);
            var request = new FunctionDataRequest()
            {
                Queries = new FunctionDataQueriesList(queries.Values),
                GlobalFiltersList = mergedFilters.ToServerGlobalFilterObject(),
                FunctionFilters = widget.CustomWidgetFilters.ToServerFilterObject()
            };

            return await ControlObjects.FunctionsData.GetPartialData(context, widget, request, analyticsData);
        }

        /// <summary>
        /// Merges filters for the widget's file and template, then dispatches by widget type. Table
        /// requests first get the optional date tag filter. Other widgets fall back to the overload
        /// above with the merged filters. Exceptions are logged and give null. Only the fallback
        /// path marks the widget as failed on an unsuccessful HTTP result.
        /// </summary>
        public async Task<WidgetProcessedData> GetWidgetData(ICallContext context, Widget widget, Widgets validWidgets = null)
        {
            var mergedFilters = GetMergedGlobalFilters(widget.FilePath, widget.TemplateIdOrZero, validWidgets);
            var result = new ValueTuple<WidgetProcessedData, MultiParamResultHttp>(null, MultiParamResultHttp.CreateSuccess());
            try
            {
                if (widget.Config.IsNewFormula())
                {
                    var request = new FunctionDataRequest()
                    {
                        Queries = new FunctionDataQueriesList(widget.RequestDataQueries.Values),
                        GlobalFiltersList = mergedFilters.ToServerGlobalFilterObject(),
                        FunctionFilters = widget.CustomWidgetFilters.ToServerFilterObject(),
                        AddinVersion = AppContext.Version
                    };

                    result = await FunctionsAPI.GetFunctionData(context, widget, request, false);
                    return result.Item1;
                }

                if (widget.Config.IsNewTable())
                {
                    ApplyTableDateFilter(context, widget, mergedFilters);
                    result = await TablesAPI.GetTableData(context, widget, mergedFilters, widget.CustomWidgetFilters, null);
                    return result.Item1;
                }

                return await GetWidgetData(context, widget, mergedFilters, widget.CustomWidgetFilters, null);
            }
            catch (Exception e)
            {
                e.LogExceptionError(GetType().Name + ".GetWidgetData");
                return null;
            }
            finally
            {
                if (result.Item1 != null)
                {
                    result.Item1.SourceWidget = widget;
                }
            }
        }

        /// <summary>
        /// Adds a filter to mergedFilters in place, and only when the call parameters ask for the
        /// date tag and the file has an active period tag. The field is looked up by the tag's name
        /// first, then by "System_Date". When neither exists, nothing is added. The added filter is
        /// scoped to the widget's template id.
        /// </summary>
        private void ApplyTableDateFilter(ICallContext context, Widget widget, FilterValuesList mergedFilters)
        {
            if (!context.CallParams.UseDateTagAsTableFilter)
            {
                return;
            }

            Axis filterField = null;
            var activeTag = context.File.GetActivePeriodTagValue();
            if (activeTag == null)
            {
                return;
            }

            filterField = widget.Schema.GetFunctionFieldByDateName(activeTag.name);
            if(filterField == null)
            {
                filterField = widget.Schema.GetFunctionFieldByDateName("System_Date");
            }

            if (filterField != null)
            {
                LogHelper.Info($"UseDateTagAsTableFilter-> Found filter field={filterField.Name} id={filterField.Id} for tag={activeTag.name}");
                mergedFilters.Add(new FilterValues(new GlobalFilter(filterField) { TableId = widget.TemplateIdOrZero }, activeTag.value));
            }
        }

        /// <summary>
        /// Get merged: ribbon filters, widgets filters and template filters
        /// </summary>
        public FilterValuesList GetMergedGlobalFilters(string file, int sourceTemplateId, Widgets moreWidgets)
        {
            // Ribbon filter object ids are passed on so widget-level filters for those ids are
            // excluded. For example, ribbon ids [4, 9] leave filters from objects 4 and 9 out of
            // filtersWithoutRibbon.
            var ribbonData = GetOrCreateServerData(file).GetRibbonObjectsByType(RibbonObjectType.Filters);
            var filters = GlobalFilterStorage.For(file);

            FilterValuesList filtersWithoutRibbon;
            if (moreWidgets != null)
            {
                // moreWidgets, when given, replaces the file's own widget set as the source of
                // widget filters.
                filtersWithoutRibbon = moreWidgets.GetWidgetGlobalFiltersV2(file, sourceTemplateId, ribbonData.Select(a => a.Id).ToList());
            }
            else
            {
                filtersWithoutRibbon = Widgets.For(file).GetWidgetGlobalFiltersV2(file, sourceTemplateId, ribbonData
                    .Select(a => a.Id).ToList());
            }
            // Result order: widget filters first, then the file's stored global filters, then
            // stored table filters for the template id, added only when any exist.
            filtersWithoutRibbon.AddRange(filters);

            var tableFilters = TableFilterStorage.For(file).FindByTableId(sourceTemplateId);
            if(!tableFilters.IsNullOrEmpty())
            {
                filtersWithoutRibbon.AddRange(tableFilters);
            }
            return filtersWithoutRibbon;
        }

        /// <summary>
        /// The base always reports automatic calculation; overrides can read the host's real mode.
        /// </summary>
        public virtual bool IsAutoCalculateMode(ICallContext context)
        {
            return true;
        }

        /// <summary>
        /// With no release info yet, the add-in is treated as current. Release info with no parsed
        /// version counts as outdated. Otherwise the versions are compared, so 2.3.0 against 2.4.0
        /// gives false. An exception is logged as a warning and gives true.
        /// </summary>
        public bool IsLatestVersion()
        {
            try
            {
                if (LatestRelease == null)
                {
                    return true;
                }
                // The release object itself is the lock, so readers here and any code locking the
                // same instance do not overlap.
                lock (LatestRelease)
                {
                    if (LatestRelease.ParsedVersion == null)
                    {
                        return false;
                    }
                    return AppContext.ParsedVersion >= LatestRelease.ParsedVersion;
                }
            }
            catch (Exception exc)
            {
                exc.LogExceptionWarn("IsLatestVersion");
            }

            return true;
        }

        /// <summary>
        /// Returns false without a running app or file; otherwise it returns the file's own
        /// template refresh flag.
        /// </summary>
        public bool DoesFileNeedRefresh(ICallContext c)
        {
            if (c.RunningApp == null || c.File == null)
            {
                return false;
            }
            return c.File.ShouldRefreshTemplate;
        }

        protected void AddFullRefresh(string file, bool state)
        {
            _fileRefreshStatus[file] = state;
        }

        public void RemoveAllExcelData()
        {
            _managedFiles.Clear();
        }

        /// <summary>
        /// Sets the flag for every file already tracked and for every file that has widgets, so
        /// files seen only through widgets become tracked too. Errors are logged rather than
        /// thrown, because the timer handler calls this.
        /// </summary>
        protected void AddFullRefreshForAll(bool state)
        {
            try
            {
                foreach (var i in _fileRefreshStatus.Keys)
                {
                    AddFullRefresh(i, state);
                }

                foreach (var file in Widgets.AllFiles)
                {
                    AddFullRefresh(file, state);
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError();
            }
        }

        /// <summary>
        /// True only when the path is tracked and its flag is set; untracked paths count as not
        /// needing a refresh.
        /// </summary>
        public bool IsFullRefreshNeeded(ICallContext context)
        {
            return _fileRefreshStatus.ContainsKey(context.FilePath) && _fileRefreshStatus[context.FilePath];
        }

        /// <summary>
        /// Reads the install folder of the sync app from the LocalMachine registry and launches the
        /// exe there with the show-login argument. It returns true only when the launch reports
        /// success. If the folder value is null, Path.Combine throws, the error is logged and the
        /// method returns false.
        /// </summary>
        public bool RunUIApp(string exe)
        {
            var installDir = RegistryUtils.Read3264ValueAsString(RegistryUtils.RegistryHiveExtended.LocalMachine,
                AppContext.RegPathSyncApp, "InstallDir");

            try
            {
                LogHelper.Info("Application dir from registry " + installDir);
                exe = Path.Combine(installDir, exe);
                LogHelper.Info("Running " + exe);
                if (ProcessUtils.RunProcess(exe, "--showLogin=true", true))
                {
                    return true;
                }

                LogHelper.Error("RunProcess failed. " + exe);
            }
            catch (Exception e)
            {
                e.LogExceptionError("Error running ui app: " + exe);
            }

            return false;
        }

        /// <summary>
        /// Sends a quit command through the commands file and waits up to 20000 ms, that is 20
        /// seconds, for the process to exit in the current session. Any processes with that name
        /// that remain afterwards are then killed. Errors are logged and not rethrown.
        /// </summary>
        public async Task CloseUIApp(string exe)
        {
            try
            {
                LogHelper.Info("CloseUIApp -> sending quit command");
                AddinUtils.WriteCommandToCommandsFile("quit", ElectronModel.CreateDefault(), false);
                await ProcessUtils.WaitForProcessExitInCurrentSession(exe, 20000, () => { LogHelper.Info("Got timeout " + exe); });
                LogHelper.Info("killing process " + exe);
                ProcessUtils.KillProcessesByNameForCurrentSession(exe);
            }
            catch (Exception e)
            {
                e.LogExceptionError();
            }
        }

        protected string UIExeName => AppContext.UIAppExeName;

        public IDataErrorsAPI DataErrorsAPI { get; set; }
       
        /// <summary>
        /// Passes straight through to _events, which this class never assigns, so a subclass must
        /// set it before this property is used.
        /// </summary>
        public bool ResponseToAppEvents { get => _events.EnableEvents; set => _events.EnableEvents = value; }

        /// <summary>
        /// True when the marker file exists. The check runs once and is then cached; a failed check
        /// is logged and cached as false.
        /// </summary>
        public bool DisableVersionNotifications
        {
            get
            {
                try
                {
                    if (_isDrSuccess == null)
                    {
                        _isDrSuccess = File.Exists(_drNotificationsDisableFile);
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("get->DisableVersionNotifications");
                    _isDrSuccess = false;
                }
                return _isDrSuccess.Value;
            }
            // true writes an empty marker file and false deletes it. The cache is cleared even if
            // the file operation failed, so the next get reflects what is actually on disk.
            set
            {
                try
                {
                    if (value)
                    {
                        FilesUtils.SaveAllTextToFile(_drNotificationsDisableFile, "");
                    }
                    else
                    {
                        FilesUtils.SafeDeleteFile(_drNotificationsDisableFile);
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("set->DisableVersionNotifications");
                }

                _isDrSuccess = null;
            }
        }

        /// <summary>
        /// Marks the context's file as loading for the whole restart, so IsFileLoading reports true
        /// meanwhile. A running UI app is closed first. The cache folder under the current user's
        /// folder is deleted only when clearCache is true. The app is then launched again, and the
        /// loading flag is cleared in finally even if the launch throws.
        /// </summary>
        public async Task<bool> RestartUIApp(ICallContext context, bool clearCache)
        {
            try
            {
                SetFileLoading(context, true);

                if (ProcessUtils.IsProcessRunningForCurrentSession(AppContext.UIAppExeName))
                {
                    await CloseUIApp(AppContext.UIAppExeName);
                }

                var dir = "";
                try
                {
                    dir = Path.Combine(DirectoryUtils.CurrentUserFolderPath(), "TalveZoSync");
                    if (clearCache)
                    {
                        LogHelper.Info("Starting to clear cache at " + dir);
                        // A failure while deleting the cache is logged and does not stop the
                        // relaunch.
                        DirectoryUtils.DeleteDirectoryRecursive(dir);
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("Error in clearing cache at " + dir);
                }

                return RunUIApp(AppContext.UIAppExeName);
            }
            finally
            {
                SetFileLoading(context, false);
            }
        }

        /// <summary>
        /// Same removal as RemoveExcelData: a missing name is a no-op.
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
