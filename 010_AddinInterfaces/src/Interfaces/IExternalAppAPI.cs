using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Electron.ForecastModule;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;


namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Calls into the external UI application; most return WidgetExternalInfo.
    /// </summary>
    public interface IExternalAppAPI
    {
        bool LogoutAndClose();

        Task<WidgetExternalInfo> GetFiltersExternalInfo(ElectronModel data, CancellationToken ct);
        Task<WidgetExternalInfo> GetElectronNewVersion(ElectronModel data, CancellationToken ct);
        Task<WidgetExternalInfo> OpenSyncConnect(ElectronModel data, CancellationToken ct);

        Task<WidgetExternalInfo> OpenAgentAnnouncement(AgentAnnouncementModel data, CancellationToken ct);
        Task<WidgetExternalInfo> OpenConfirmationDialog(ConfirmationDialogModel data, CancellationToken ct);
        Task<WidgetExternalInfo> OpenJsMigrationInvite(JsMigrationInviteModel data, CancellationToken ct);

        Task<WidgetExternalInfo> GetSubmitScanConfirmation(SubmitScanConfirmationModel data, CancellationToken ct);

        /// <summary>
        /// Not awaited: it returns void and takes no cancellation token.
        /// </summary>
        void GetDataExplorer(ElectronModel data);

        Task<WidgetExternalInfo> GetDataExplorerExcelTable( ElectronModel data, CancellationToken ct);
        
        Task<WidgetExternalInfo> GetDimensionsExternalInfo(FileInfoModel data, CancellationToken ct);

        Task<FileboxInfo> CreateNewFilebox(ElectronModel data, CancellationToken ct);

        Task<FileboxInfo> CreateNewSyncFilebox(ElectronModel data, CancellationToken ct);
        /// <summary>
        /// Takes a CancellationTokenSource rather than a token; isEdit selects edit mode.
        /// </summary>
        Task<WidgetExternalInfo> GetElectronWidgetId(CancellationTokenSource cts, Models.Widgets.Widgets widgetIds, bool isEdit);


        Task<WidgetExternalInfo> GetElectronManageFunctions(List<int> usedIds, int? functionId, CancellationToken ct);
        Task<WidgetExternalInfo> GetElectronManageTables(ManageTablesModel model, CancellationToken ct);
        /// <summary>
        /// tableId and templateId are optional; numberOfColumns and suggestedName shape the new
        /// range.
        /// </summary>
        Task<WidgetExternalInfo> GetElectronManageDynamicRange(int? tableId, int? templateId, int numberOfColumns, string suggestedName, CancellationToken ct, long? referenceDate = null);

        Task<ForecastModuleElectronModelResult> OpenForecastModuleDesign(ForecastModuleElectronModel data, CancellationToken ct);

        Task<WidgetExternalInfo> GetDatePicker(DatePickerModel data, CancellationToken ct);

        Task<UpdateFilterElectronResponse> GetSpecificFilters(ElectronModel data, CancellationToken ct);

        Task<UnifiedFiltersInfo> GetUnifiedFilters(ElectronModel data, CancellationToken ct);

        Task<RefreshExternalInfo> OpenRefreshWindow(ElectronModel data, CancellationToken ct);

        Task<FxConversionExternalInfo> OpenFxConversion(FxConversionModel data, CancellationToken ct);

        Task<PowerPointWidgetInfo> GetPowerPointWidgetInfo(PowerPointWidgetModel data, CancellationToken ct);
    }

}
