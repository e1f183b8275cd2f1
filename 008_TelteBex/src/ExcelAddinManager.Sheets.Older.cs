/*
 * Keeps, for each workbook file path, a list of the sheet names already seen, and reacts when a
 * sheet is activated or deleted. On activation, a name missing from the list is either a new sheet
 * or a sign that the list is stale. It is a new sheet when the workbook holds more worksheets than
 * the list, and then a new-sheet event is raised with an emptiness flag. Otherwise names that no
 * longer match a sheet are pruned. The first activation in a file seeds the list from the workbook
 * itself. Deletion lets the reports, budgets and publish managers react before the name is
 * dropped, and a server load raises the after-load event back on the UI context.
 */
using AddinAPI;
using AddinCallContext;
using AddinCore;
using AddinCore.Events.Slots;
using AddinCore.Workflows.SaveSheetAs;
using AddinCore.AddinStates;
using AddinDataExtractor;
using AddinEntities.Models;
using AddinErrorsManager;
using AddinExcelMenu;
using AddinInterfaces;
using AddinInterfaces.Exceptions;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinManagers;
using AddinManagers.Managers;
using AddinManagers.Managers.SharedAppDataManagers;
using AddinMenu.Panels;
using Talvezo.DotNet.Infra;
using Talvezo.DotNet.Models;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Exceptions;
using Talvezo.DotNet.Utils.Interface;
using Talvezo.DotNet.Utils.Logging;
using Talvezo.DotNet.WinUtils;
using WELRAREX;
using WELRAREX.Managers.ObjectsDataManagers;
using WELRAREX.Managers.ObjectsDataManagers.CellsDenormalization;
using WELRAREX.Managers.ObjectsDataManagers.CellsMyCompanyMetaData;
using WELRAREX.Managers.ObjectsDataManagers.DataSave;
using WELRAREX.Managers.ObjectsDataManagers.PipelineScope;
using WELRAREX.Managers.ObjectsDataManagers.RowsDenormalization;
using WELRAREX.Managers.ObjectsFields;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using SyncInterfaces.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using Application = Microsoft.Office.Interop.Excel.Application;
using AddinCore.Components.DataImportComponent;
using AddinInterfaces.Utils;
using AddinCore.Workflows;
using AddinCore.Components.TechnicalMappingComponent;
using AddinInterfaces.Interfaces.DBL;
using System.Security.AccessControl;
using System.Web;
using System.Collections.Concurrent;
using Talvezo.DotNet.Infra.DebugLogger;
using TalveZoCore;
using ExcelExtensions;
using TalveZoCore.Components.DataImportComponent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TalveZoCore.Components.TechnicalMappingComponent;



namespace TelteBex
{
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {
        /// <summary>
        /// Returns true when handling finishes, false when context is null, the user is not logged
        /// in, or an exception was logged; _sheets is keyed by context.FilePath.
        /// </summary>
        private async Task<bool> HandleSheetActivated(IAddinExtension context, string sheetName)
        {
            if (context == null || !IsLoggedIn()) return false;

            // Continues on the add-in's synchronization context before any workbook objects are
            // read through interop.
            await SynchronizationContext;
            try
            {
                LogHelper.Debug($"HandleSheetActivated entered sheet: {sheetName}");

                string FilePath = context.FilePath;

                if (_sheets.ContainsKey(FilePath))
                {
                    var sheets = _sheets[FilePath];

                    if (!sheets.Contains(sheetName))
                    {
                        var wb = context.RunningApp.Document.AsWorkbook();
                        // Compares the worksheet count with the tracked list, e.g. 4 worksheets
                        // against 3 tracked names means a sheet was added, while 3 against 3 with
                        // an untracked active name means some tracked name no longer matches a
                        // sheet.
                        var IsSheetAvailable = wb.Worksheets.Count > sheets.Count;
                        if (IsSheetAvailable)
                        {
                            // 1 - Detect empty sheets
                            dynamic val = wb
                                .Sheets[sheetName]
                                .UsedRange.Count <= 1;

                            // Only non-empty new sheets have their names synced before the event
                            // is raised.
                            if (!val)
                            {
                                var ws = wb.TryGetWorksheetByName(sheetName);
                                if (ws != null)
                                {
                                    ControlObjects.NameRangesManager.SyncWorksheetNames(wb, ws);
                                }
                            }
                            LogHelper.Info($"HandleSheetActivated sheet: {sheetName} is empty = {val}  --> RaiseNewSheetEvent");

                            // val is passed as the emptiness flag, so subscribers can tell a blank
                            // sheet from one with content.
                            await ControlObjects.GlobalEventsPublisher.RaiseNewSheetEvent(context, sheetName, val);
                        }
                        else
                        {
                            // The query is deferred and reads sheets, so ToList materializes it
                            // before any removal to avoid changing the list while it is
                            // enumerated.
                            var sheetsToRemove = sheets.Where(x => wb.TryGetWorksheetByName(x) == null);
                            foreach (string sheetToRemove in sheetsToRemove.ToList())
                            {
                                LogHelper.Info($"HandleSheetActivated sheet: {sheetName}  --> removing {sheetToRemove} from sheet list");
                                sheets.Remove(sheetToRemove);
                            }
                        }

                        // Reached from both branches, so the active sheet is tracked afterwards
                        // and later activations skip this block.
                        sheets.Add(sheetName);
                    }
                }
                else
                {
                    LogHelper.Info($"HandleSheetActivated adding {FilePath} to lists");

                    var wb = context.RunningApp.Document.AsWorkbook();
                    // Seeding with every current sheet name already includes the active sheet, so
                    // it is not added again here.
                    _sheets[FilePath] = wb.TryGetWorksheetsNames();

                    // Sync Workbook Scoped/Sheet Scoped on start
                    var ws = wb.TryGetWorksheetByName(sheetName);
                    // On a file's first activation, only a sheet that has worksheet-scoped names
                    // raises the new-sheet event, and it is always flagged as not empty.
                    if (ws != null && ws.Names.Count > 0)
                    {
                        ControlObjects.NameRangesManager.SyncWorksheetNames(wb, ws);
                        LogHelper.Info($"HandleSheetActivated {sheetName} has worksheet-scoped names, raising NewSheetEvent");
                        await ControlObjects.GlobalEventsPublisher.RaiseNewSheetEvent(context, sheetName, false);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("HandleSheetActivated");
            }
            finally
            { 
                LogHelper.Debug($"HandleSheetActivated ended");
            }
            // Reached only after an exception has been logged.
            return false;
        }

        private async Task<bool> HandleSheetDeletion(IAddinExtension context, string sheetName)
        {
            if (context == null || !IsLoggedIn()) return false;

            await SynchronizationContext;
            try
            {
                // Each manager is told about the deletion before the name leaves the tracked list.
                ControlObjects.ReportsManager.HandleSheetDeletion(context, sheetName);
                ControlObjects.BudgetsManager.HandleSheetDeletion(context, sheetName);
                ControlObjects.PublishObjectData.HandleSheetDeletion(context, sheetName);

                // update list of sheets
                string FilePath = context.FilePath;
                if (_sheets.ContainsKey(FilePath))
                {
                    // Does nothing for a file that was never activated, since it has no list yet.
                    _sheets[FilePath].Remove(sheetName);
                }
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("HandleSheetDeletion");
            }
            return false;
        }

        private async Task<LoadFileResult> LoadFileDataFromServer(IAddinExtension context, IAnalytics analytics)
        {
            // ConfigureAwait(false) lets the load resume off the UI context, and the next line
            // switches back to context.UI.SynchronizationContext so the after-load event is raised
            // there.
            LoadFileResult result = await DataLoadFromServer(context, analytics).ConfigureAwait(false);
            await context.UI.SynchronizationContext;
            GlobalEventsPublisher.RaiseFileAfterLoadDocument(context, result.Success);
            LogHelper.Info($"LoadFileDataFromServer done. success={result.Success}");
            return result;
        }
        
    }
}
