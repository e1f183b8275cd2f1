/*
 * Declares the per-workbook hub for widgets and server data. It keeps FileWidgets and
 * ManagedFileServerData reached by file name, exposes the active file, workbook, sheet and cell,
 * and runs the asynchronous refresh paths. Those paths run from document open and sheet events
 * through schemas, tables and functions down to a single widget's data. Per-context flags track
 * file loading and whether a full refresh is needed. The global and table filter storages are
 * separate settable IFilterStorage instances.
 */
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using System.Collections.Generic;
using AddinInterfaces.Models.Functions;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// The add-in's widgets per file and their server data; the add-in manager is the provider.
    /// </summary>
    public interface IWidgetDataProvider
    {
        FileWidgets Widgets { get; }
        IUIContext UiContext { get; set; }
        IFilterStorage GlobalFilterStorage { get; set; }
        IFilterStorage TableFilterStorage { get; set; }
        /// <summary>
        /// A file's server data is reached by name here, for the active file through
        /// GetOrCreateActiveFileServerData, or through TryGetServerData. RenameServerData takes the
        /// old and new names.
        /// </summary>
        ManagedFileServerData GetOrCreateServerData(string file);
        /// <summary>
        /// Reads the file's widgets, filters and tags from the server again.
        /// </summary>
        Task<LoadFileResult> LoadFileDataFromServer(ICallContext context, AnalyticsData analytics = null);
        void SaveFileWidgetFilters(ICallContext context);
        bool IsLoggedIn();
        /// <summary>
        /// Takes args of the type that IAddinManager's CurrentContext overloads return.
        /// </summary>
        void InitProperties(IRunningAppContextArgs args);
        bool IsVersioned(string fileName);
        ManagedFileServerData RenameServerData(string oldFileName, string newFileName);
        Task<bool> HandleDocumentOpen(ICallContext context, AnalyticsData analytics = null);
        Task<bool> RefreshSchemasAndData(ICallContext context, AnalyticsData analytics = null);
        /// <summary>
        /// The bool check and the string reason both take the call context. IsFullRefreshNeeded
        /// pairs with SetFullRefreshNeeded below.
        /// </summary>
        bool DoesFileNeedRefresh(ICallContext c);
        bool IsFullRefreshNeeded(ICallContext context);
        string GetFileRefreshReason(ICallContext c);
        /// <summary>
        /// cellsToRecalc is optional and defaults to null.
        /// </summary>
        Task<bool> GetFunctionPartialData(ICallContext context, Widget widget, FunctionDataQueries queries,
            AnalyticsData analyticsData, IList<Excel.Range> cellsToRecalc = null);
        /// <summary>
        /// Takes the server-side WidgetKind, as IDRApi.GetWidgetSchema does.
        /// </summary>
        Task<WidgetSchema> TryReloadSchema(ICallContext context, WidgetBaseInfo widget, Talvezo.DotNet.ServerModels.WidgetKind kind);
        /// <summary>
        /// Takes an untyped object, so any kind of object compiles.
        /// </summary>
        Task<bool> RefreshObject(ICallContext context, object o, AnalyticsData analytics = null);
        ManagedFileServerData GetOrCreateActiveFileServerData();
        Task<bool> ConnectToServerFromUI(ICallContext context);
        SyncInterfaces.Interfaces.IAppContext AppContext { get; }
        SyncInterfaces.Models.ConfigSettings ConfigSettings { get; }
        IFunctionsAPI FunctionsAPI { get; }
        string ActiveFile { get; }
        Excel.Workbook ActiveWorkBook { get; }
        Excel.Worksheet ActiveWorksheet { get; }
        Excel.Range ActiveCell { get; }
        bool IsElectronOpenedNow { get; }
        bool IsNewFunctionsMode(ICallContext context);
        bool IsAutoCalculateMode(ICallContext context);
        /// <summary>
        /// The loading state is read only through a call context but can be set either through a
        /// context or by file name.
        /// </summary>
        bool IsFileLoading(ICallContext context);
        void SetFileLoading(ICallContext context, bool state);
        void SetFileLoading(string file, bool state);
        void SetFullRefreshNeeded(ICallContext context, bool state);
        bool IsVersionedAndLocationBased(string fileName);
        void RemoveExcelData(string filePath);
        /// <summary>
        /// deleteSessionFile has no default, so every logout must state it.
        /// </summary>
        void DoLogout(bool deleteSessionFile);
        /// <summary>The title of the desktop app's analysis window.</summary>
        string ElectronRuntimeWindowText { get; }
        /// <summary>
        /// moreWidgets is optional and defaults to null; the merged result is a FilterValuesList
        /// for the file.
        /// </summary>
        AddinInterfaces.Models.Filters.FilterValuesList GetMergedGlobalFilters(string file, int sourceTemplateId, Widgets moreWidgets = null);
        Task<bool> RefreshSchemas(ICallContext context, AnalyticsData analytics = null);
        Task<bool> RefreshTablesAndFunctions(ICallContext context, AnalyticsData analytics = null);
        /// <summary>
        /// The first overload takes no FunctionFetchScope. validWidgets defaults to null in both
        /// overloads.
        /// </summary>
        Task<WidgetProcessedData> GetWidgetData(ICallContext context, Widget widget, Widgets validWidgets = null);
        /// <summary>The function's data asked for on behalf of <paramref name="scope"/> (a tab refresh, a test ...).</summary>
        Task<WidgetProcessedData> GetWidgetData(ICallContext context, Widget widget, FunctionFetchScope scope, Widgets validWidgets = null);
        /// <summary>
        /// recalculate has no default.
        /// </summary>
        Task ClearAllCacheAndData(ICallContext context, bool recalculate);
        void AddLastRefreshNow(ICallContext c);
        void BeginRefresh(ICallContext context);
        /// <summary>
        /// Sheet activation and deletion are handled by sheet name, asynchronously, each with
        /// optional analytics.
        /// </summary>
        Task<bool> HandleSheetActivated(ICallContext context, string sheetName, AnalyticsData analytics = null);
        Task<bool> HandleSheetDeletion(ICallContext context, string sheetName, AnalyticsData analytics = null);
        /// <summary>
        /// Has the same signature as the member of the same name on IAddinManager.
        /// </summary>
        void StopAndProcessAfterMessageFilter(ICallContext context, bool refreshPivotsAndConnections);
        Task<Widget> TryAddMissingObject(ICallContext context, WidgetMissingItem item);
        ManagedFileServerData TryGetServerData(string file);
    }
}
