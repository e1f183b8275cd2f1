/*
 * Declares the add-in's central hub. Other components reach the server API, UI and app contexts,
 * widget data, tasks, data selectors, filters and data errors through settable properties on this
 * one object. It also offers version, feature-flag and login checks, launching and restarting the
 * UI app, polling control and task pane management. The task pane members name a pane by a string
 * and find it either through a call context or through a file name.
 */
using AddinInterfaces.Models;
using System.Threading.Tasks;

namespace AddinInterfaces.Interfaces
{
    public interface IAddinManager
    {
        LatestRelease LatestRelease { get; set; }
        bool IsLoggedIn();
        IPersonalConfigManager PersonalConfigManager { get; }

        IDRApi API { get; set; }
        IUIContext UiContext { get; set; }
        SyncInterfaces.Interfaces.IAppContext AppContext { get; set; }
        IWidgetDataProvider WidgetDataProvider { get; set; }
        IAddinTasks AddinTasks { get; set; }
        IDataSelectorStorage DataSelectorStorage { get; set; }
        IFilters Filters { get; set; }
        IDataErrorsAPI DataErrorsAPI { get; set; }
        TableTemplatesStatuses TableTemplatesStatuses { get; set; }
        bool IsLatestVersion();

        bool HasFeatureFlag(string feature);

        string GetReportingCurrencyOrNull(ICallContext context);

        bool RunUIApp(string exe);

        Task<bool> RestartUIApp(ICallContext context, bool clearCache);

        IRunningAppContextArgs CurrentContext();

        /// <summary>
        /// The four overloads build the running-app context args from nothing, a document, a
        /// range-like object or three objects, each with a path. The object parameters are untyped,
        /// so any host object compiles and a wrong kind shows up only at run time.
        /// </summary>
        IRunningAppContextArgs CurrentContext(object document, string filePath);

        IRunningAppContextArgs CurrentContextFromRange(object obj, string filePath);

        IRunningAppContextArgs CurrentContext(object obj, object obj1, object obj2, string filePath);

        void OnClose();

        bool LockUI { get; set; }

        void StopAndProcessAfterMessageFilter(ICallContext context, bool refreshPivotsAndConnections);

        /// <summary>
        /// StartPolling and StopPolling form a pair, but the interface itself enforces no order
        /// between them.
        /// </summary>
        void StartPolling();


        void StopPolling();

        bool ResponseToAppEvents { get; set; }

        bool DisableVersionNotifications { get; set; }

        bool LoadLanguageResources();

        #region Taskpanes

        /// <summary>
        /// Returns object rather than a pane type, so callers must cast the result to the host's
        /// pane type before use.
        /// </summary>
        object GetOrCreateTaskPane(ICallContext context, string name, string title, object control);


        object ToggleShowHide(ICallContext context, string name);

        object ShowHideIfExist(ICallContext context, string name, bool show);

        /// <summary>
        /// Same as the overload above, except that the pane's scope is given by a file name instead
        /// of a call context.
        /// </summary>
        object ShowHideIfExist(string fileName, string name, bool show);

        /// <summary>
        /// close the filters taskpane for file
        /// </summary>
        void CloseForFile(string fileName);

        void ChangeKeysForFile(string oldFileName, string newFileName);

        object GetTaskPane(ICallContext context, string name);

        object GetTaskPaneUserControl(ICallContext context, string name);
        #endregion
    }
}
