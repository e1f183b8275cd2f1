/*
 * Declares the dialogs of the external desktop app. Each opener takes a request model and most
 * take a CancellationToken. Each returns a task whose result carries the reply, often as
 * WidgetExternalInfo, while publish items, embedded ranges, builders, reports, budgets, forecast
 * module, filters, refresh, FX conversion and presentation widgets get their own reply types.
 * LogoutAndClose is synchronous and returns bool. GetDataExplorer and OpenScanProgress return
 * void, so no reply from them reaches the caller.
 */
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Electron.ForecastModule;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;


namespace AddinInterfaces.Interfaces
{
    public interface IExternalAppAPI
    {
        bool LogoutAndClose();

        Task<WidgetExternalInfo> GetFiltersExternalInfo(ElectronModel data, CancellationToken ct);
        Task<WidgetExternalInfo> GetElectronNewVersion(ElectronModel data, CancellationToken ct);
        Task<WidgetExternalInfo> OpenSyncConnect(ElectronModel data, CancellationToken ct);
        Task<GiftInfo> OpenGiftModal(ElectronModel data, CancellationToken ct);
        Task<WidgetExternalInfo> CreateUserInvitation(ElectronModel data, CancellationToken ct);

        /// <summary>
        /// These three take their own request models instead of ElectronModel.
        /// </summary>
        Task<WidgetExternalInfo> OpenAgentAnnouncement(AgentAnnouncementModel data, CancellationToken ct);
        Task<WidgetExternalInfo> OpenConfirmationDialog(ConfirmationDialogModel data, CancellationToken ct);
        Task<WidgetExternalInfo> OpenJsMigrationInvite(JsMigrationInviteModel data, CancellationToken ct);

        /// <summary>
        /// Each embedded range screen returns a dedicated result model, except the success screen,
        /// which returns WidgetExternalInfo.
        /// </summary>
        Task<Models.Electron.EmbeddedRange.CreatePublishItemElectronResultModel> OpenCreatePublishItem(ElectronModel data, CancellationToken ct);
        Task<Models.Electron.EmbeddedRange.EmbeddedItemsManagementResultModel> OpenManageEmbeddedRanges(ElectronModel data, CancellationToken ct);
        Task<Models.Electron.EmbeddedRange.ReminderEmbeddedRangeResultModel> OpenEmbeddedRangesReminder(ElectronModel data, CancellationToken ct);
        Task<Models.Electron.EmbeddedRange.EmbeddedRangeWelcomeScreenResultModel> OpenEmbeddedRangeWelcomeScreen(ElectronModel data, CancellationToken ct);
        Task<Models.Electron.EmbeddedRange.EmbeddedRangeFailureResult> OpenEmbeddedRangeFailureScreen(ElectronModel data, CancellationToken ct);
        Task<WidgetExternalInfo> OpenEmbeddedRangeSuccessScreen(ElectronModel data, CancellationToken ct);

        Task<WidgetExternalInfo> GetSubmitScanConfirmation(SubmitScanConfirmationModel data, CancellationToken ct);

        /// <summary>
        /// Void and without a token, so callers can neither await a reply nor cancel the call.
        /// </summary>
        void GetDataExplorer(ElectronModel data);

        void OpenScanProgress(ScanProgressModel data);

        Task<WidgetExternalInfo> GetDataExplorerExcelTable( ElectronModel data, CancellationToken ct);
        
        /// <summary>
        /// Takes a FileInfoModel instead of the common ElectronModel.
        /// </summary>
        Task<WidgetExternalInfo> GetDimensionsExternalInfo(FileInfoModel data, CancellationToken ct);

        /// <summary>
        /// Filebox creation comes in a plain variant and a sync variant, both returning
        /// FileboxInfo.
        /// </summary>
        Task<FileboxInfo> CreateNewFilebox(ElectronModel data, CancellationToken ct);

        Task<FileboxInfo> CreateNewSyncFilebox(ElectronModel data, CancellationToken ct);
        /// <summary>
        /// The only opener that takes a CancellationTokenSource instead of a token; it also takes
        /// the widgets and an isEdit flag.
        /// </summary>
        Task<WidgetExternalInfo> GetElectronWidgetId(CancellationTokenSource cts, Models.Widgets.Widgets widgetIds, bool isEdit);


        /// <summary>
        /// functionId is nullable; usedIds is the list of ids passed to the dialog.
        /// </summary>
        Task<WidgetExternalInfo> GetElectronManageFunctions(List<int> usedIds, int? functionId, CancellationToken ct);
        Task<WidgetExternalInfo> GetElectronManageTables(ManageTablesModel model, CancellationToken ct);
        /// <summary>
        /// tableId and templateId are nullable. referenceDate is optional and defaults to null, and
        /// it is the only parameter that comes after the token.
        /// </summary>
        Task<WidgetExternalInfo> GetElectronManageDynamicRange(int? tableId, int? templateId, int numberOfColumns, string suggestedName, CancellationToken ct, long? referenceDate = null);

        /// <summary>The data builder's first screen; its reply says what to do (write a formula, draw a table, export a report).</summary>
        Task<DataBuilder> GetDataBuilder(BuilderModel data, CancellationToken ct);
        /// <summary>The formula builder opened on a cell's formula; its reply carries the built formula.</summary>
        Task<DataBuilder> OpenFormulaBuilder(BuilderModel data, CancellationToken ct);

        Task<WidgetExternalInfo> OpenFunctionsManagement(ElectronModel data, CancellationToken ct);
        Task<WidgetExternalInfo> OpenLookupsConnect(ElectronModel data, CancellationToken ct);

        /// <summary>The report builder management; its reply names the report to export or remove.</summary>
        Task<Models.Reports.ReportExternalInfo> GetElectronReportData(ManageReportsModel data, CancellationToken ct);
        /// <summary>The budget builder management; its reply names the budget to export or remove.</summary>
        Task<Models.Reports.ReportExternalInfo> GetElectronBudgetData(ManageBudgetsModel data, CancellationToken ct);

        Task<ForecastModuleElectronModelResult> OpenForecastModuleDesign(ForecastModuleElectronModel data, CancellationToken ct);

        /// <summary>
        /// The date picker replies with WidgetExternalInfo, while the filter, refresh, FX
        /// conversion and presentation widget dialogs below each return their own reply type.
        /// </summary>
        Task<WidgetExternalInfo> GetDatePicker(DatePickerModel data, CancellationToken ct);

        Task<UpdateFilterElectronResponse> GetSpecificFilters(ElectronModel data, CancellationToken ct);

        Task<UnifiedFiltersInfo> GetUnifiedFilters(ElectronModel data, CancellationToken ct);

        Task<RefreshExternalInfo> OpenRefreshWindow(ElectronModel data, CancellationToken ct);

        Task<FxConversionExternalInfo> OpenFxConversion(FxConversionModel data, CancellationToken ct);

        Task<PowerPointWidgetInfo> GetPowerPointWidgetInfo(PowerPointWidgetModel data, CancellationToken ct);
    }

}
