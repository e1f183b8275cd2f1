/*
 * Handles a menu command that opens an external table-management window and then acts on the
 * command it returns. The command can add and draw a new table, remove a table, or refresh an
 * edited one. Do sends an analytics event and builds the request in GetElectron. It then returns
 * to the UI context, starts a cancellable operation and branches on the command string. Any
 * exception becomes an error alert. The finally block logs and calls EndOperation on every path
 * inside the try, including the early return when no result comes back.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using AddinMenu.MenuHandlers.Reports.Functions;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;

namespace AddinMenu.MenuHandlers.Reports.Tables;
[MenuHandler(Names = new[] { "manage_tables_ribbon", "manage_tables_menu", "manage_tables_table_menu" })]
public class ManageTables : FunctionBase
{
    public override async Task Do(ICallContext context)
    {
        // This return sits before the try, so when a run is already going neither EndOperation nor
        // the final log line runs.
        if (IsRunningOrLoading(context))
        {
            return;
        }
        try
        {
            var analyticsData = Analytics(context);
            Ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token);
            var externalInfo = await GetElectron(context).ConfigureAwait(false);
            // GetElectron resumed off the UI context because of ConfigureAwait(false), so control
            // hops back before touching the UI.
            await AddinManager.UiContext.SynchronizationContext;
            // GetElectron returns null both for no reply and for a ContextId of 0, which it logs
            // as a cancel.
            if (externalInfo == null)
            {
                return;
            }
            await Ctrl.UI.BeginOperation(
                true,
                true,
                context.Cts,
                string.Format(Ctrl.RM.GetString("RefreshParam1"), externalInfo.FunctionName)
            ).ConfigureAwait(false);
            await Ctrl.UI.SynchronizationContext;
            // A command string matching none of the three branches does nothing between
            // BeginOperation and EndOperation.
            if (externalInfo.Command == "selectTable")
            {
                var trackProperties = new AnalyticsDataExcel(AnalyticsConstants.ADD_NEW_TABLE, context);
                Ctrl.API.SendTrackAnalytics(trackProperties, context.Cts.Token);
                await AfterSelectTable(context, externalInfo);
            }
            else if (externalInfo.Command == "unselectTable")
            {
                // Unselecting removes the table by ContextId and sends no analytics event.
                Ctrl.WP.Widgets.For(context).RemoveTableById(context, externalInfo.ContextId);
            }
            else if (externalInfo.Command == "editTable")
            {
                var trackProperties = new AnalyticsDataExcel(AnalyticsConstants.EDIT_EXISTING_TABLE, context);
                Ctrl.API.SendTrackAnalytics(trackProperties, context.Cts.Token);
                await AfterEditTable(context, externalInfo.ContextId, externalInfo.FunctionName);
            }
        }
        catch (Exception ex)
        {
            Ctrl.Alerts.ErrorMessage(ex.Message);
        }
        finally
        {
            LogHelper.Info($"{nameof(ManageTables)} -> RefreshData -> Ended.");
            Ctrl.UI.EndOperation();
        }
    }

    protected async Task AfterSelectTable(ICallContext context, WidgetExternalInfo externalInfo)
    {
        // The checks below run in order: a missing widget, a widget with a last error, then empty
        // table data. A widget whose WidgetDataForTable is null passes all three and is drawn.
        Widget widget = await Ctrl.TablesData.AddOrUpdate(context, externalInfo.ContextId, true, false).ConfigureAwait(false);
        await context.UI.SynchronizationContext;
        if (widget is null)
        {
            Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("FailedToAddGenericTable"));
        }
        else if (widget.HasLastError)
        {
            Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("FailedToAddLargeTable"));
        }
        else if (widget.WidgetDataForTable != null && widget.WidgetDataForTable.IsEmpty)
        {
            Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("FailedToAddEmptyTable"));
        }
        else
        {
            var workbook = context.RunningApp.Document.AsWorkbook();
            // Each added table gets a new sheet named from the "Table" base by GetNextSheetName.
            // That sheet is selected and the widget is drawn at the active cell's address.
            var worksheet = workbook.GetOrCreateAndSelectSheet(workbook.Worksheets.GetNextSheetName("Table"));
            var selection = Ctrl.WP.ActiveCell;
            Ctrl.Draw.Draw(context, widget, worksheet.Name, selection.TryGetAddress());
        }
    }

    // The name is only logged. The table is re-fetched from the server and then looked up by file
    // path and id. It is refreshed as a one-widget collection on the UI context.
    protected virtual async Task AfterEditTable(ICallContext context, int id, string name)
    {
        LogHelper.Info($"Edit table -> new name is {name}");
        await Ctrl.WP.Widgets.For(context).UpdateTableFromServer(context, id);
        await Ctrl.UI.SynchronizationContext;
        Widget widget = Ctrl.WP.Widgets.For(context).GetTableForSchemaId(context.FilePath, id);
        await Ctrl.TablesData.RefreshData(context, true, new AddinInterfaces.Models.Widgets.Widgets(widget, Ctrl), false);
    }

    protected async Task<WidgetExternalInfo?> GetElectron(ICallContext context, int? tableId = null)
    {
        var widgets = Ctrl.WP.Widgets.For(context).GetNewTableWidgetsByFileName(context.FilePath);
        var globalFilters = new FilterValuesList();
        // Global filters from every template used by the file's table widgets are gathered into
        // one list. Templates with no merged filters are skipped.
        foreach (var templateId in widgets.AllTemplateIds)
        {
            var templateMergedGlobalFilters = Ctrl.WP.GetMergedGlobalFilters(context.RunningApp.File, templateId);
            if (templateMergedGlobalFilters is not null)
            {
                globalFilters.AddRange(templateMergedGlobalFilters);
            }
        }

        // The reference date stays null unless the date picker holds a value.
        long? referenceDate = null;
        if (Ctrl.DatePickerManager.IsDatePickerValueExists(context))
        {
            referenceDate = Ctrl.DatePickerManager.GetDatePickerValueAsUnixTimestampLong(context);
        }

        // Each call builds a new model with a fresh GUID and lists the file's used table ids.
        var electronModel = new ManageTablesModel(Guid.NewGuid().ToString())
        {
            UsedTables = widgets.AllWidgetIds,
            TableId = tableId,
            GlobalFilters = globalFilters.ToServerGlobalFilterObject(),
            FrameDateFilterReferenceDate = referenceDate,
            HasDateTagTableFilter = context.CallParams.UseDateTagAsTableFilter
        };
        var externalInfo = await Ctrl.ExternalAppAPI.GetElectronManageTables(electronModel, context.Cts.Token);
        if (externalInfo == null || externalInfo.ContextId == 0)
        {
            LogHelper.Info("GetElectron -> got null or user cancelled.");
            return null;
        }

        return externalInfo;
    }

    // The command has no icon.
    public override Bitmap? GetBitmap(ICallContext context) => null;
    public override string GetLabel(ICallContext context)
    {
        return Ctrl.RM.GetString("ManageTablesButton");
    }

    protected override AnalyticsData Analytics(ICallContext context)
    {
        return new AnalyticsDataExcel(AnalyticsConstants.OPEN_TABLES_MANAGEMENT, context);
    }
}
