/*
 * Keeps a per-workbook cache of worksheet names in `_sheets`, keyed by file path, in step with
 * sheet deletion and activation, and passes those events on to the report, budget, publish and
 * name-range managers. Both sheet handlers return false straight away when there is no context or
 * the user is not logged in. Before touching managers or Excel objects, they await the
 * `SynchronizationContext` awaiter, and they log any exception and return false.
 * `GetWidgetSchemasAsync` fetches function schemas, then table schemas, then metrics, checking
 * `ShouldEnd` after each awaited fetch so a cancelled call returns what it has gathered so far.
 */
using TelteBex.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelteBex.Managers;
using AddinErrorsManager;
using AddinExcelMenu;
using AddinInterfaces;
using AddinInterfaces.Models;
using AddinManagers;
using AddinMenu;
using WELRAREX;
using Talvezo.DotNet.Infra;
using Talvezo.DotNet.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;


using ExcelDna.Integration;
using ExcelExtensions;
using ExcelExtensions.FeatureFlags;
using Microsoft.Office.Interop.Excel;

using ExcelApp = Microsoft.Office.Interop.Excel.Application;
using Cursors = System.Windows.Forms.Cursors;

using DataTable = System.Data.DataTable;
using DotNetUtils.Interfaces;
using AddinInterfaces.Interfaces;

namespace TelteBex
{
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {
        private async Task<bool> HandleSheetDeletion(ICallContext context, string sheetName)
        {
            if (context == null || !this.IsLoggedIn())
                return false;

            await SynchronizationContext.GetAwaiter();

            try
            {
                // The three managers are notified in this order; if one throws, the later ones and
                // the cache removal are skipped and the method returns false.
                ControlObjects.ReportsManager.HandleSheetDeletion(context, sheetName);
                ControlObjects.BudgetsManager.HandleSheetDeletion(context, sheetName);
                ControlObjects.PublishObjectData.HandleSheetDeletion(context, sheetName);

                string filePath = context.FilePath;
                // A workbook that was never activated has no cache entry, so there is nothing to
                // remove for it.
                if (_sheets.ContainsKey(filePath))
                {
                    _sheets[filePath].Remove(sheetName);
                }

                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(HandleSheetDeletion));
            }

            return false;
        }

        private async Task<bool> HandleSheetActivated(ICallContext context, string sheetName)
        {
            if (context == null || !this.IsLoggedIn())
                return false;

            await SynchronizationContext.GetAwaiter();

            try
            {
                string filePath = context.FilePath;
                LogHelper.Debug("HandleSheetActivated entered sheet: " + sheetName);

                // On the first activation for a workbook, the cache is seeded with every current
                // sheet name, and only the activated sheet is checked: it raises the new-sheet
                // event as non-empty when it has worksheet-scoped names.
                if (!_sheets.ContainsKey(filePath))
                {
                    LogHelper.Info($"HandleSheetActivated adding {filePath} to lists");
                    Workbook wb = context.RunningApp.Document.AsWorkbook();
                    _sheets[filePath] = wb.TryGetWorksheetsNames();

                    Worksheet wsNew = wb.TryGetWorksheetByName(sheetName) as Worksheet;
                    if (wsNew != null && wsNew.Names.Count > 0)
                    {
                        ControlObjects.NameRangesManager.SyncWorksheetNames(wb, wsNew);
                        LogHelper.Info($"HandleSheetActivated {sheetName} has worksheet-scoped names, raising NewSheetEvent");
                        await ControlObjects.GlobalEventsPublisher.RaiseNewSheetEvent(context, sheetName, false);
                    }
                }
                else
                {
                    var wsSheetNames = _sheets[filePath];
                    if (!wsSheetNames.Contains(sheetName))
                    {
                        var wb = context.RunningApp.Document.AsWorkbook();
                        // An uncached name counts as a new sheet only when the workbook holds more
                        // worksheets than the cache lists; for example, 3 cached names against 4
                        // worksheets means a sheet was added. With equal counts, as after a
                        // rename, stale cached names are pruned instead.
                        if (wb.Worksheets.Count > wsSheetNames.Count)
                        {
                            var ws = wb.TryGetWorksheetByName(sheetName);
                            if (ws == null)
                            {
                                LogHelper.Info($"HandleSheetActivated sheet: {sheetName} no longer resolves --> skipping");
                                // The name is not added to the cache here, so a later activation
                                // of the same name goes through these checks again.
                                return false;
                            }

                            // A blank sheet's used range is the single cell A1, so a count of 1 or
                            // less marks the sheet as empty, and name syncing is skipped for it.
                            var isEmptySheet = ws.UsedRange.Count <= 1;
                            if (!isEmptySheet)
                            {
                                ControlObjects.NameRangesManager.SyncWorksheetNames(wb, ws);
                            }
                            LogHelper.Info($"HandleSheetActivated sheet: {sheetName} is empty = {isEmptySheet}  --> RaiseNewSheetEvent");

                            await ControlObjects.GlobalEventsPublisher.RaiseNewSheetEvent(context, sheetName, isEmptySheet);
                        }
                        else
                        {
                            // `ToList` snapshots the stale names so that removing them from
                            // `wsSheetNames` does not change the sequence being enumerated.
                            foreach (var key in wsSheetNames.Where(key => wb.TryGetWorksheetByName(key) == null).ToList())
                            {
                                LogHelper.Info($"HandleSheetActivated sheet: {sheetName}  --> removing {key} from sheet list");
                                wsSheetNames.Remove(key);
                            }
                        }

                        // The name is recorded in both branches, so later activations of this
                        // sheet skip every check above.
                        wsSheetNames.Add(sheetName);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(HandleSheetActivated));
            }
            finally
            {
                LogHelper.Debug("HandleSheetActivated ended");
            }

            return false;
        }

        internal async Task<WidgetSchemas> GetWidgetSchemasAsync(ICallContext context, WidgetConfigs allConfigs)
        {
            WidgetSchemas ws = new WidgetSchemas();

            var funcSchemas = allConfigs.GetFunctions();
            if (!funcSchemas.IsNullOrEmpty())
            {
                (WidgetSchemas schemas, MultiParamResultHttp result) =
                    await FunctionsAPI.GetFunctions(context, funcSchemas.AllIds).ConfigureAwait(false);
                // `ConfigureAwait(false)` lets the API call resume on any thread, so the method
                // awaits the context again before `LoadSchemas` runs.
                await SynchronizationContext.GetAwaiter();
                // On early exit, the result holds only the schemas already added, which is none at
                // this point.
                if (ShouldEnd(context))
                    return ws;

                LoadSchemas(context, funcSchemas, schemas);
                ws.AddRange(schemas);
            }

            if (ShouldEnd(context))
                return ws;

            var tableSchemas = allConfigs.GetNewTables();
            if (!tableSchemas.IsNullOrEmpty())
            {
                (WidgetSchemas schemas, MultiParamResultHttp result) =
                    await TablesAPI.GetTables(context, tableSchemas.AllIds).ConfigureAwait(false);
                await SynchronizationContext.GetAwaiter();
                // An early exit here keeps the function schemas already added to `ws`.
                if (ShouldEnd(context))
                    return ws;

                LoadSchemas(context, tableSchemas, schemas);
                ws.AddRange(schemas);
            }

            if (MetricFeatureFlags.IsExcelFunctionsEnabled)
            {
                // When `FunctionsData` is null, a completed task is awaited and the method simply
                // continues.
                await (ControlObjects.FunctionsData?.LoadMetrics(context, allConfigs) ?? Task.CompletedTask).ConfigureAwait(false);
                await SynchronizationContext.GetAwaiter();
            }
            else
            {
                // With the feature flag off, metrics are not loaded, and the metric configs are
                // passed to `ReportSkippedMetricConfigs` instead.
                ReportSkippedMetricConfigs(allConfigs);
            }

            return ws;
        }

    }
}
