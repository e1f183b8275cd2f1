/*
 * Imports a table from the data explorer into a new worksheet and then recalculates the function
 * that produced it. DoElectron fetches the table for a model, registers the table's function as a
 * widget, and writes the rows from A1 of a uniquely named sheet. It then clears earlier function
 * errors and refreshes that widget, with the new sheet's name published to the cached-settings
 * manager only during the refresh. GetModel builds the request model with a fresh GUID and the
 * current functions separator. The remaining overrides supply the menu label and no icon.
 */
using System;
using System.Drawing;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using ExcelExtensions;
using Talvezo.DotNet.WinUtils;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Widgets;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Errors;
using AddinAPI;
using DotNetUtils;
using Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    /// <summary>
    /// Menu handler that imports a data explorer table into a new sheet and refreshes the function it belongs to.
    /// </summary>
    [MenuHandler(Names = new[] { "data_explorer_sync_ribbon", "data_explorer_sync_menu", "data_explorer_sync_table_menu", "data_explorer_sync_page_preview_menu" })]
    public class DataExplorerSync : DataExplorerBase
    {
        protected override async Task<bool> DoElectron(ICallContext context, DataExplorerModel model)
        {
            if (model == null)
            {
                // A null model is reported as failure before any request or timing starts.
                return false;
            }

            var stopwatch = new Stopwatch();

            try
            {
                var tableDataExplorer = await Ctrl.ExternalAppAPI.GetDataExplorerExcelTable(model, context.Cts.Token);

                // Timing starts only after the external app has responded, so the logged duration
                // covers the import and refresh, not the wait for data.
                stopwatch.Start();

                // A missing function or a non-positive id is only logged, and the method still
                // returns true.
                if (tableDataExplorer.Function != null && tableDataExplorer.Function.Id > 0)
                {

                    var workbook = context.RunningApp.Document.AsWorkbook();

                    LogHelper.Info($"Trying to add functions data table {tableDataExplorer.Function.Id}");

                    var widget = await Ctrl.FunctionsData.AddOrUpdate(context, tableDataExplorer.Function.Id, false, true).ConfigureAwait(false);

                    if (widget == null)
                    {
                        Ctrl.Alerts.ErrorMessage($"Failed to add function {tableDataExplorer.Function.Id}");
                        return false;
                    }

                    // The preceding await used ConfigureAwait(false), so this switches back to the
                    // UI context before any Excel objects are touched.
                    await Ctrl.UI.SynchronizationContext;

                    LogHelper.Info($"GetOrCreateAndSelectSheet {tableDataExplorer.Function.Id}");

                    // A unique name is requested so an existing "Imported Table" sheet is never
                    // reused or overwritten.
                    var sheet = workbook.GetOrCreateAndSelectSheet(workbook.GetUniqueSheetName("Imported Table"));

                    var rangeToSet = sheet.Range["A1"];

                    // i is the row offset and j the column offset from A1, so the third value of
                    // the second row lands in C2.
                    var i = 0;
                    // The cached-values flag is on only while the cells are written and is cleared
                    // once the loop finishes.
                    Ctrl.CachedSettingsManager.SetIsUsingCachedValuesForDrFunctions(context.FilePath, true);
                    foreach (var rowData in tableDataExplorer.Data)
                    {
                        var j = 0;
                        foreach (var cell in rowData)
                        {
                            rangeToSet.Offset[i, j].Value2 = cell;

                            if (cell is string formula)
                            {
                                // Strings containing the date conversion function get the current
                                // culture's short date format, so their results show as dates.
                                if (formula.ContainsNoCase(Ctrl.Functions.DateConvertFunction))
                                {
                                    rangeToSet.Offset[i, j].TrySetFormat(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
                                }
                            }

                            j++;
                        }

                        i++;
                    }

                    Ctrl.CachedSettingsManager.SetIsUsingCachedValuesForDrFunctions(context.FilePath, false);
                    // The new sheet's name is set only for the duration of RefreshData and reset
                    // to null afterwards, even when RefreshData throws or is cancelled.
                    Ctrl.CachedSettingsManager.SetSheetNameForCalculateValue(context.FilePath, sheet.Name);
                    try
                    {
                        // Earlier function errors for this file are cleared so that only errors
                        // from this refresh remain.
                        Ctrl.DataErrorsAPI.ClearAllForSource(context.FilePath, DataErrorSource.Function);
                        await Ctrl.FunctionsData.RefreshData(context, true, new Widgets(widget, Ctrl), false, null).ConfigureAwait(false);
                    }
                    finally
                    {
                        Ctrl.CachedSettingsManager.SetSheetNameForCalculateValue(context.FilePath, null);
                    }

                    // Returns to the UI context after the refresh, which also resumed with
                    // ConfigureAwait(false).
                    await Ctrl.UI.SynchronizationContext;
                    workbook = null;
                    widget = null;
                }
                else
                {
                    LogHelper.Info("Could not add function. No id supplied or user cancelled.");
                }

                return true;
            }
            finally
            {
                // Runs on success, early return and exception alike; if the request failed before
                // timing started, this logs 0 seconds.
                LogHelper.Info($"{nameof(DataExplorerSync)} - importing table after response took {NumberUtils.Round(stopwatch.Elapsed.TotalSeconds, 2)} seconds");
                stopwatch.Stop();
                stopwatch = null;
            }
        }

        protected override DataExplorerModel GetModel(ICallContext context, Microsoft.Office.Interop.Excel.Range selectedCells)
        {
            // Each model gets a new GUID, so every request has its own identifier.
            var model = new DataExplorerModel(Guid.NewGuid().ToString(), true)
            {
                Separator = ExcelExtensions.ExcelExtensions.GetFunctionsSeparator()
            };

            return model;
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            // No icon is supplied for this handler.
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            // The label is read from the resource key "ImportDataButton".
            return Ctrl.RM.GetString("ImportDataButton");
        }
    }
}
