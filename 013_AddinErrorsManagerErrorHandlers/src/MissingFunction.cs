/*
 * Finds names used in workbook formulas and tables that have no local function or table
 * definition, and records each one as a MissingFunction data error. Validate runs two scans in
 * order. The first collects names that a regex finds in the formulas of error cells on eligible
 * sheets, dropping names bound to the file's metric widgets. The second collects list objects
 * whose names match a prefix. Both sets pass through ReportErrors, and the two resulting sets are
 * kept in fields and published as Result.CustomInfo. TryResolve hands the work to a ribbon menu
 * handler.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using Talvezo.DotNet.Infra.Constants;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AddinErrorsManager.ErrorHandlers
{
    [ErrorHandlerAtt(Name = "MissingFunction")]//  DataErrorType.MissingFunction
    public class MissingFunction : ErrorHandlerBase
    {
        /// <summary>
        /// Each field stays null until its scan runs and is replaced on every scan; when scanning
        /// is skipped, Validate publishes whatever an earlier call left here.
        /// </summary>
        protected HashSet<string> _foundTables = null;
        protected HashSet<string> _foundFunctions = null;

        /// <summary>
        /// The error and confirmOperation are not used: resolution is handed to the
        /// "used_functions_tables_ribbon" menu handler, and the result is success whenever that
        /// call completes without throwing.
        /// </summary>
        public async override Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            ClearResult();
            // Awaiting the UI synchronization context returns execution there before menu or
            // workbook objects are used, and again after each awaited call.
            await controlObjects.UI.SynchronizationContext;

            LogHelper.Info(@"Trying to get used_functions_tables_ribbon handler.");
            await controlObjects.MenuManager.TryGetHandler("used_functions_tables_ribbon").Do(context);
            await controlObjects.UI.SynchronizationContext;

            Result.Success = true;
            return true;
        }

        public async override Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            try
            {
                ClearResult();
                // When the cache flag is set, no scan runs and CustomInfo pairs the existing
                // fields, which may be null.
                if (UseCacheForValidate == false)
                {
                    await controlObjects.UI.SynchronizationContext;
                    await GetAndReportUsedObjects(context, controlObjects, controlObjects.Functions.DrGetNewFunctionRecognizer, controlObjects.Functions.DrGetNewFunctionRecognizerRegEx);
                    await controlObjects.UI.SynchronizationContext;
                    await GetAndReportUsedTables(context, controlObjects, WidgetTableConstants.DR_LIST_PREFIX);                    
                    await controlObjects.UI.SynchronizationContext;
                }
                Result.CustomInfo = new Tuple<HashSet<string>, HashSet<string>>(_foundFunctions, _foundTables);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, and Validate still returns true; if the throw
                // comes before CustomInfo is set, it keeps the value ClearResult left.
                ExceptionUtils.LogExceptionError(ex, "Validate->MissingFunctions");
            }
            return true;
        }

        public async Task<HashSet<string>> GetAndReportUsedTables(ICallContext context, ControlObjects controlObjects, string startsWith)
        {
            // Only the keys of the returned pairs are kept as table names; the paired values are
            // discarded.
            HashSet<KeyValuePair<string, string>> foundTables = context.RunningApp.Document.AsWorkbook().GetListObjectsNameContains(startsWith);
            _foundTables = new HashSet<string>();

            foreach (KeyValuePair<string, string> foundTable in foundTables)
            {
                _foundTables.Add(foundTable.Key);
            }
            await ReportErrors(context, controlObjects, _foundTables);

            return _foundTables;
        }

        public async Task<HashSet<string>> GetAndReportUsedObjects(ICallContext context, ControlObjects controlObjects, string[] findNames, string matchRegEx)
        {
            // Create a new HashSet to store the found objects
            _foundFunctions = new HashSet<string>();

            // Create and start a new stopwatch to measure the execution time of the process
            Stopwatch sw = new Stopwatch();
            // The elapsed time is read before ReportErrors runs, so it covers the metrics lookup
            // and the cell scan but not the error reporting.
            sw.Start();

            // Get the used objects and add them to the _foundFunctions HashSet; a name one of the workbook's metrics is
            // registered under (a metric call's first argument) is not missing
            Widgets metrics = controlObjects.WP.Widgets.For(context).GetMetricWidgetsByFileName(context.FilePath);
            // The metric-name comparison ignores case, so a scanned name "Sales" is dropped when a
            // metric's named range is "SALES".
            _foundFunctions.AddIfNotExists(GetUsedObjects(context, controlObjects, matchRegEx).Where(name => !metrics.Values.Any(m => m.WidgetControlNamedRange.CmpNoCase(name))));
                            
            // Log information about the elapsed time
            string msg = $"{GetType().Name}.{nameof(GetUsedObjects)} - altogether took {sw.ElapsedMilliseconds} ms";

            // If the execution took too long, log a warning
            if (sw.ElapsedMilliseconds > 30000)
            {
                LogHelper.Warn(msg);
            }
            else
            {
                LogHelper.Info(msg);
            }

            // Report the errors found
            await ReportErrors(context, controlObjects, _foundFunctions);

            // Return the found objects
            return _foundFunctions;
        }

        /// <summary>
        /// A null set returns before any schema request; otherwise the server's function schemas
        /// are fetched once per call and shared by every name in the loop.
        /// </summary>
        protected virtual async Task ReportErrors(ICallContext context, ControlObjects controlObjects, HashSet<string> results)
        {
            if (results == null)
            {
                return;
            }
            (WidgetSchemas, MultiParamResultHttp) widgetSchemas = await controlObjects.WP.FunctionsAPI.GetFunctions(context).ConfigureAwait(false);
            await controlObjects.UI.SynchronizationContext;

            foreach (string match in results)
            {
                // Only a name unknown both as a local function and as a local table becomes a
                // candidate.
                if (controlObjects.WP.Widgets.For(context).GetFunctionByName(match) == null && controlObjects.WP.Widgets.For(context).GetTableByName(match) == null)
                {
                    WidgetSchema schema = widgetSchemas.Item1.GetByName(match);
                    if (schema == null) //it is possible that we got an old schema Id
                    {
                        // If no schema has the name, the lookup falls back to an id derived from
                        // the name through IdOrZeroFromKey.
                        schema = widgetSchemas.Item1.GetById(WidgetBaseInfo.IdOrZeroFromKey(match));
                    }

                    //we must use the generic type: MissingFunction = 11
                    if(schema != null)
                    {
                        // A candidate that matches no schema by name or id is not reported.
                        // Attaching this handler as the Resolver routes the error's resolve action
                        // back to TryResolve.
                        controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.MissingFunction, context.FilePath, match, "", "") { Resolver = controlObjects.DataErrorsTester.GetByName(nameof(MissingFunction)) });
                    }                        
                }
            }
        }

        /// <summary>
        /// Sheet names are compared without case. "Drill Down 3" is skipped because it ends in a
        /// digit, but "Drill Down Summary" is scanned. The storage container sheet and any name
        /// starting with "Pivot Drill Down" or "Dr_Pivot_Template" are always skipped.
        /// </summary>
        private bool IsValidSheetForScan(string name, ControlObjects controlObjects)
        {
            return !(controlObjects.DataStorage.StorageContainerName.CmpNoCase(name) ||
                           name.StartsWithNoCase("Drill Down") && char.IsDigit(name.LastOrDefault()) ||
                           name.StartsWithNoCase(@"Pivot Drill Down") ||
                           name.StartsWithNoCase(@"Dr_Pivot_Template"));           
        }

        /// <summary>
        /// This function retrieves all used objects (Functions, tables) in the workbook.
        /// </summary>
        /// <returns>A HashSet of used objects</returns>
        public HashSet<string> GetUsedObjects(ICallContext context, ControlObjects controlObjects, string matchRegEx)
        {
            // This is used to store the ids found in the worksheet
            HashSet<string> ids = new HashSet<string>();
            // The counter runs across all sheets, so the every-20-cells check does not restart on
            // each sheet.
            int cellCount = 0;
            try
            {

                Stopwatch sw = new Stopwatch();

                // Iterate over all worksheets in the workbook
                foreach (_Worksheet worksheet in context.RunningApp.Document.AsWorkbook().Worksheets)
                {                    
                    if (IsValidSheetForScan(worksheet.Name, controlObjects))
                    {
                        sw.Restart();

                        // Only the cells returned here are examined; when it returns null, the
                        // sheet contributes no names but its timing is still logged.
                        Range errorCells = worksheet.TryGetErrorCells();

                        if(errorCells != null)
                        {
                            foreach (Range row in errorCells)
                            {
                                AddCellFormulaMatches(row, matchRegEx, ids);
                                cellCount++;

                                //Stop the scan is cancellation requested_
                                if (cellCount % 20 == 0)
                                {
                                    // On cancellation, the names collected so far are returned as
                                    // a partial result rather than an empty set.
                                    if (context.Cts.IsCancellationRequested)
                                    {
                                        LogHelper.Warn(GetType().Name + @"." + nameof(GetUsedObjects) + @" - cancellation requested");
                                        return ids;
                                    }

                                    // Pumping UI events every 20 cells keeps Excel responsive
                                    // during a long scan.
                                    controlObjects.UI.DoEvents();
                                }
                            }
                        }

                        sw.Stop();
                        string msg = $"{GetType().Name}.{nameof(GetUsedObjects)} - for worksheet = {worksheet.Name}, took {sw.ElapsedMilliseconds} ms";

                        // A single sheet taking over 5000 ms is logged as a warning instead of
                        // info.
                        if (sw.ElapsedMilliseconds > 5000)
                        {
                            LogHelper.Warn(msg);
                        }
                        else
                        {
                            LogHelper.Info(msg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the whole scan, and the names gathered before it are still
                // returned.
                ExceptionUtils.LogExceptionError(ex, GetType().Name + @"." + nameof(GetUsedObjects));
            }
            return ids;
        }

        private HashSet<string> AddCellFormulaMatches(Range currentFind, string matchRegEx, HashSet<string> ids)
        {
            // Cells without a formula value add nothing and return the set unchanged.
            if(currentFind == null || !currentFind.HasFormulaValue())
            {
                return ids;
            }
            try
            {
                //for the v2 recognizer
                foreach (Match match in MetricFunctions.FunctionLookupMatches(currentFind.TryGetFormula(), matchRegEx))
                {

                    // And get the first group in the regular expr match
                    string s = match.Groups[1].Value;

                    // Continue only if the string is non-white
                    if (!s.IsNullOrWhiteSpace())
                    {
                        s = s.Trim();

                        // If the ids HashSet does not contain the s string
                        if (!ids.Contains(s))
                        {
                            LogHelper.Info(GetType().Name + ".AddCellFormulaMatches -  Adding " + s + " from " + currentFind.TryGetAddress());
                            ids.Add(s);
                        }                                                
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure on one cell keeps the matches it had already added, and the caller
                // moves on to the next cell.
                ExceptionUtils.LogExceptionError(ex, GetType().Name + @".AddCellFormulaMatches - for cell address: " + currentFind.TryGetAddress());
            }
            return ids;
        }

        /// <summary>
        /// Every error handled here is offered for resolution, whatever its content.
        /// </summary>
        public override bool CanTryResolve(DataError err) => true;

        /// <summary>
        /// The error's Id is placed at the front of the help text.
        /// </summary>
        public override string HelpString(DataError err) => "(Id:" + err.Id + ")." +
            "The function or table definition is missing in this Excel." +
                        "If you copied this function/table from another Excel, click \"Resolve\" to add it.";

        public override string FriendlyCode(DataError err) => "Missing Function / Table";
        
        public override bool IsSelectable => true;

        public override string Name => "Missing Function/Table";

        public override bool RunOnFileOpen => false;
    }
}
