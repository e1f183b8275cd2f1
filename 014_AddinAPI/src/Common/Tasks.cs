/*
 * Finds which widgets in a file's widget catalogue sit behind Excel cells, writes filter formula
 * cells, evaluates data formulas by renaming their function, traces formula precedents to collect
 * widget cells, and removes matching conditional formats. GetCurrentWidgets is the central lookup,
 * and every tracing path goes through it: GetRelevantCells calls it directly, and
 * GetRelevantCellsAcrossSheets reaches it through TryAddWidget. GetRelevantCellsAcrossSheets
 * alternates between GetPrecedents and GetCellPrecedents, and both share a visited-address set and
 * an address dictionary so cells already reached are not traced again. WP and
 * CustomFunctionsInterface must be assigned before any lookup or evaluation runs.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Logging;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Application = Microsoft.Office.Interop.Excel.Application;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace AddinAPI.Common
{
    public class Tasks
    {
        /// <summary>
        /// Supplies the widget catalogue for a file through Widgets.For(file); if it is unset,
        /// GetCurrentWidgets fails inside its try block and returns an empty result.
        /// </summary>
        public IWidgetDataProvider WP { get; set; }
        /// <summary>
        /// Provides the data-function names, the fn-name function name, LastFnName and the stored
        /// last return value that the lookup and evaluation methods read.
        /// </summary>
        public ICustomFunctions CustomFunctionsInterface { get; set; }

        private FunctionExtractResultList TryGetFormulaAndTokenByName(Range cell, string name)
        {
            return cell.TryGetFormulaAndToken(name);
        }

        /// <summary>
        /// Collects the matches of every data-function name in the cell's formula, in the order
        /// DrNewDataFunctions lists them; a match list with a null Formula or no entries adds
        /// nothing, so an empty list means the cell holds no data function.
        /// </summary>
        private FunctionExtractResultList TryGetFormula(Range cell)
        {
            FunctionExtractResultList results = new FunctionExtractResultList();
            foreach (string name in CustomFunctionsInterface.DrNewDataFunctions)
            {
                FunctionExtractResultList result = TryGetFormulaAndTokenByName(cell, name);
                if (result?.Formula != null && !result.IsNullOrEmpty())
                {
                    results.AddRange(result);
                }
            }
            return results;
        }

        /// <summary>
        /// Resolves a cell that contains the fn-name function, using the name left in LastFnName
        /// after ForceChangeFormula runs on the cell. The name is first tried as a named-range key
        /// and then as a function name. The aggregation comes from the token of the first data
        /// function found, so a cell with no data function yields null even when a widget matches.
        /// </summary>
        private WidgetWrap TryGetDRFnName(Widgets widgetsInFile, Range cell)
        {
            // Only a null result skips the cell here; any non-null match list, even an empty one,
            // enters the branch.
            if (TryGetFormulaAndTokenByName(cell, CustomFunctionsInterface.FnNameFunction) != null)
            {
                LogHelper.Info($"Found {CustomFunctionsInterface.FnNameFunction} in {cell.TryGetFormula()}");
                // Runs before LastFnName is read, because the lookups below depend on the value it
                // holds after this call.
                cell.ForceChangeFormula();
                if (!CustomFunctionsInterface.LastFnName.IsNullOrWhiteSpace())
                {
                    LogHelper.Info($"LastFnName={CustomFunctionsInterface.LastFnName}");
                    string key = WidgetBaseInfo.TryGetKeyFromNamedRange(CustomFunctionsInterface.LastFnName);
                    if (!key.IsNullOrWhiteSpace() && widgetsInFile.GetWidgetByKey(key) != null)
                    {
                        FunctionExtractResultList resultFunctions = TryGetFormula(cell);
                        if (!resultFunctions.IsNullOrEmpty())
                        {
                            return new WidgetWrap { Widget = widgetsInFile.GetWidgetByKey(key), Cell = cell, AggName = resultFunctions[0].Token.Value, };
                        }
                    }
                    // Reached when LastFnName gives no key, or gives a key with no widget, or when
                    // the key path finds no data function.
                    Widget widget = widgetsInFile.GetFunctionByName(CustomFunctionsInterface.LastFnName);
                    if (widget != null)
                    {
                        FunctionExtractResultList resultFunctions = TryGetFormula(cell);
                        if (!resultFunctions.IsNullOrEmpty())
                        {
                            return new WidgetWrap { Widget = widget, Cell = cell, AggName = resultFunctions[0].Token.Value, };
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// For each data function in the cell, the first parameter text is tried as a key. If that
        /// gives no widget, the workbook name of that text is looked up and its value decoded into
        /// a key. Matches are returned together with any names that could not be resolved.
        /// </summary>
        private DrillWidgetsInfo TryExtractDrFunctions(Widgets widgetsInFile, Range cell, Application app)
        {
            DrillWidgetsInfo result = new DrillWidgetsInfo();
            FunctionExtractResultList functionsFromFormula = TryGetFormula(cell);
            if (functionsFromFormula.IsNullOrEmpty())
            {
                return result;
            }
            foreach (FunctionExtractResult functionFromFormula in functionsFromFormula)
            {
                string key = WidgetBaseInfo.TryGetKeyFromNamedRange(functionFromFormula.FirstParam);

                Widget widget = null;
                if (key != null)
                {
                    widget = widgetsInFile.GetWidgetByKey(key);
                }
                if (widget == null)
                {
                    key = GetWidgetIdFromRangeName(app, functionFromFormula, result, key);
                    widget = widgetsInFile.GetWidgetByKey(key);
                }

                if (widget != null)
                {
                    result.WidgetsWrap.Add(new WidgetWrap { AggName = functionFromFormula.Token.Value, Cell = cell, Widget = widget });
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the workbook name called by the function's first parameter and decodes a widget
        /// key from its value. Both an absent name and a value that decodes to a blank key are
        /// recorded in MissingFunctionNames; the first case returns null and the second returns the
        /// blank key.
        /// </summary>
        private string GetWidgetIdFromRangeName(Application app, FunctionExtractResult functionFromFormula, DrillWidgetsInfo result, string nameKeyFromRange)
        {
            Name namedRange = app.GetNamedRange(functionFromFormula.FirstParam);
            if (namedRange == null)
            {
                // AddIfNotExists keeps each unresolved name listed once, even when several
                // formulas refer to it.
                result.MissingFunctionNames.AddIfNotExists(functionFromFormula.FirstParam);
                return null;
            }
            nameKeyFromRange = WidgetBaseInfo.GetWidgetKeyFromNameRangeFunctionValue(namedRange.Value);
            if (nameKeyFromRange.IsNullOrWhiteSpace())
            {
                result.MissingFunctionNames.AddIfNotExists(functionFromFormula.FirstParam);
            }
            return nameKeyFromRange;
        }

        /// <summary>
        /// Returns the widgets behind each cell. The checks run in priority order: the fn-name
        /// lookup, then the data functions' parameters, then the table name, then the cell's own
        /// range name. The cap stops the loop when the counter reaches max before the cell is
        /// handled, so with max 100 at most 99 cells are examined.
        /// </summary>
        public DrillWidgetsInfo GetCurrentWidgets(string file, Range cells, int max = 100)
        {
            DrillWidgetsInfo result = new DrillWidgetsInfo();
            Application app = cells.Application;
            try
            {
                // An empty range returns the empty result before the catalogue is read.
                if (cells.IsNullOrEmpty())
                {
                    return result;
                }
                // The catalogue is fetched once per call and reused for every cell in the loop.
                Widgets widgetsInFile = WP.Widgets.For(file);
                int i = 0;
                foreach (Range cell in cells)
                {
                    i++;
                    if (i == max)
                    {
                        break;
                    }

                    //dr functions
                    DrillWidgetsInfo drillWidgetsInfo = TryExtractDrFunctions(widgetsInFile, cell, app);

                    // A widget found through fn-name takes precedence; the data-function matches
                    // computed above are then not added.
                    WidgetWrap widgetWrapDr = TryGetDRFnName(widgetsInFile, cell);
                    if (widgetWrapDr != null)
                    {
                        result.WidgetsWrap.Add(widgetWrapDr);
                    }
                    else if (drillWidgetsInfo.WidgetsWrap.Any())
                    {
                        drillWidgetsInfo.WidgetsWrap.ForEach(a => result.WidgetsWrap.Add(a));
                    }
                    else
                    {
                        // Cells inside a table use the table's name as the key source; when that
                        // key exists but has no widget, continue skips the range-name fallback for
                        // the cell.
                        if (cell.ListObject != null)
                        {
                            string listNameKey = WidgetBaseInfo.TryGetKeyFromListName(cell.ListObject.Name);
                            if (!listNameKey.IsNullOrWhiteSpace())
                            {
                                Widget widget = WP.Widgets.For(file).GetWidgetByKey(listNameKey);
                                if (widget == null)
                                {
                                    continue;
                                }
                                result.WidgetsWrap.Add(new WidgetWrap { Widget = widget, Cell = cell });
                                continue;
                            }
                        }

                        // The last fallback, reached by cells outside a table or in a table whose
                        // name yields no key, reads the widget key from the cell's own range name.
                        Widget oldReportWidget = TryGetOldReportWidget(widgetsInFile, cell);
                        if (oldReportWidget != null)
                        {
                            result.WidgetsWrap.Add(new WidgetWrap { Widget = oldReportWidget, Cell = cell });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the widgets gathered for earlier cells are still
                // returned.
                ExceptionUtils.LogExceptionError(ex, nameof(GetCurrentWidgets));
            }

            return result;
        }

        /// <summary>
        /// The old reports (old style template) contains only cellname range without param.
        /// The function search for the namedrange in the template and generate the widgetid
        /// </summary>
        private Widget TryGetOldReportWidget(Widgets widgetsForFile, Range cell)
        {
            // A null name means the cell carries no range name, so there is no key to try.
            string safeRangeName = cell.GetSafeRangeName();
            if (safeRangeName != null)
            {
                string key = WidgetBaseInfo.TryGetKeyFromNamedRange(safeRangeName);
                if (!key.IsNullOrWhiteSpace())
                {
                    return widgetsForFile.GetWidgetByKey(key);
                }
            }
            return null;
        }

        /// <summary>
        /// Writes a two-argument filter formula, for example filterFunction "F", controlNameRange
        /// "Ctl" and Id 7 give "=F(Ctl, 7)". The cell is named with the filter's NameNamedRange.
        /// </summary>
        public Range CreateAndFormatFilterNameCell(FilterBase filter, string filterFunction, string controlNameRange, Color fontColor, Range cell)
        {
            return CreateAndFormatCell(string.Format("={0}({1}, {2})", filterFunction, controlNameRange, filter.Id),
                                        null, null, filter.NameNamedRange, fontColor, cell, true);
        }

        /// <summary>
        /// Writes the four-argument form with the filter key in quotes and name passed through
        /// AddQuotes, for example "=F(\"k\", Ctl, 7, …)", then formats and names the cell as in the
        /// other overload.
        /// </summary>
        public Range CreateAndFormatFilterNameCell(FilterBase filter, string filterFunction, string controlNameRange, Color fontColor, string name, Range cell)
        {
            return CreateAndFormatCell(string.Format("={0}(\"{1}\", {2}, {3}, {4})", filterFunction, filter.KeyForFilterFunction, controlNameRange, filter.Id, name.AddQuotes()),
                                        null, null, filter.NameNamedRange, fontColor, cell, true);
        }

        /// <summary>
        /// Writes the formula and, when given, a value and a number format. The cell is then made
        /// bold, coloured and unlocked, and it receives the optional name. The same Range is
        /// returned so calls can be chained.
        /// </summary>
        public Range CreateAndFormatCell(string formula, string value, string format, string namedRange, Color fontColor, Range cell, bool isBold)
        {
            Range currentCell = cell;
            currentCell.TrySetFormula(formula);
            if (value != null)
            {
                // The value is written after the formula, so when both are given the value is the
                // last write to the cell.
                currentCell.TrySetValue(value);
            }
            if (format != null)
            {
                currentCell.NumberFormat = format;
            }

            // Bold is set to true on every call.
            currentCell.Font.Bold = true;
            currentCell.TrySetFontColor(fontColor);

            currentCell.TryLock(false);
            if (namedRange != null)
            {
                currentCell.TrySetName(namedRange);
            }

            return currentCell;
        }

        /// <summary>
        /// The cell is cleared before the four-argument formula is written. It then receives the
        /// filter's ValueNamedRange, which is distinct from the NameNamedRange used by the name
        /// cells.
        /// </summary>
        public Range CreateAndFormatFilterValueCell(FilterBase filter, string filterFunction, string controlNameRange, string name, Range cell)
        {
            cell.TryClear();
            cell.TrySetFormula(string.Format("={0}(\"{1}\", {2}, {3}, {4})", filterFunction, filter.KeyForFilterFunction, controlNameRange, filter.Id, name.AddQuotes()));
            cell.TryLock(false);
            cell.TrySetName(filter.ValueNamedRange);
            return cell;
        }

        /// <summary>
        /// Same steps as the overload above, with the two-argument formula "=fn(control, id)".
        /// </summary>
        public Range CreateAndFormatFilterValueCell(FilterBase filter, string filterFunction, string controlNameRange, Range cell)
        {
            cell.TryClear();
            cell.TrySetFormula(string.Format("={0}({1}, {2})", filterFunction, controlNameRange, filter.Id));
            cell.TryLock(false);
            cell.TrySetName(filter.ValueNamedRange);
            return cell;
        }

        public List<string> GetTalveZoFunctionsList(Range cell, string functionName)
        {
            return GetTalveZoFunctionsList(cell.TryGetFormula(), functionName);
        }


        /// <summary>
        /// Finds each case-insensitive occurrence of functionName and cuts it out up to the
        /// position ParenthesesValidator reports. The next search starts at i + 1, so calls nested
        /// inside earlier matches are found too. For example, if the first match is at 5 and the
        /// reported position is 15, the piece is characters 5 through 15. A reported -1 skips that
        /// occurrence.
        /// </summary>
        public List<string> GetTalveZoFunctionsList(string formulas, string functionName)
        {
            List<string> functions = new List<string>();
            for (int i = formulas.IndexNoCase(functionName); i > -1; i = formulas.IndexNoCase(functionName, i + 1))
            {

                int deepPosition = ParenthesesValidator.GetFirstBalancedPosition(formulas, i);
                if (deepPosition != -1)
                {
                    functions.Add(formulas.Substring(i, deepPosition - i + 1));
                }
            }
            return functions;
        }

        /// <summary>
        /// The stored last return value is cleared before the run so a value left by an earlier run
        /// is not returned; the result is read from that store, not from Evaluate's return value.
        /// </summary>
        public List<object> RunNewDrFunctionAsObjectList(Range cell, Application app, string oldFunction, string newFunction)
        {
            CustomFunctionsInterface.ClearLastReturnValue();
            RunNewDrFunction(cell, app, oldFunction, newFunction);
            return CustomFunctionsInterface.GetLastReturnValue();
        }

        public List<object> RunNewDrFunctionAsObjectList(string formula, Application app, string oldFunction, string newFunction)
        {
            CustomFunctionsInterface.ClearLastReturnValue();
            RunNewDrFunction(formula, app, oldFunction, newFunction);
            return CustomFunctionsInterface.GetLastReturnValue();
        }

        /// <summary>
        /// Swaps the old function name for the new one, ignoring case, and evaluates the text with
        /// Application.Evaluate. For example, "=DR(x)" with old "DR" and new "DREVAL" becomes
        /// "=DREVAL(x)". A null rewrite is logged and returns null without evaluating.
        /// </summary>
        public object RunNewDrFunction(string formula, Application app, string oldFunction, string newFunction)
        {
            LogHelper.Info("Try to replace the datafunction with eval function");
            string newFormula = formula.ReplaceCaseInsensitive(oldFunction, newFunction);
            if (newFormula == null)
            {
                LogHelper.Error("Error evaluating function");
                return null;
            }
            LogHelper.Info("Evaluating the new formula " + newFormula);
            return app.Evaluate(newFormula);
        }

        public object RunNewDrFunction(Range cell, Application app, string oldFunction, string newFunction)
        {
            return RunNewDrFunction(cell.TryGetFormula(), app, oldFunction, newFunction);
        }

        /// <summary>
        /// Traces formula precedents from the selection and returns every widget cell it reaches.
        /// Screen updating is turned off while tracer arrows are drawn and navigated, and is turned
        /// back on in the finally block even if tracing throws.
        /// </summary>
        public CellSelections GetRelevantCellsAcrossSheets(ICallContext context, Application app, Range range, int iteration = 1, bool lookInPrecedents = true)
        {
            LogHelper.Info("GetRelevantCellsAcrossSheets");

            CellSelections cellsResult = new CellSelections();

            Dictionary<string, long> cellsDictionary = new Dictionary<string, long>();
            HashSet<string> checkedCells = new HashSet<string>();

            // A null range returns before screen updating is changed, so nothing needs restoring.
            if (range == null)
            {
                return cellsResult;
            }

            // Disable screen updating to improve performance
            app.ScreenUpdating = false;

            LogHelper.Info($"Initial range to check is {range.TryGetAddress()}");

            List<Range> selectionPrecedents = new List<Range>();
            // Each single cell is kept; a multi-cell item is kept only when it contains merged
            // cells, and then only as selected[0].
            foreach (Range selected in range)
            {
                if (selected.CountLarge == 1)
                {
                    selectionPrecedents.Add(selected);
                }
                else if (selected.HasMergedCells())
                {
                    selectionPrecedents.Add(selected[0]);
                }
            }

            try
            {
                // Tracing starts at level 1 with an iteration count of 0.
                GetPrecedents(context, selectionPrecedents, checkedCells, cellsResult, cellsDictionary, 1, 0);
            }
            finally
            {
                // Process the selection, then restore the default state for screen updating.
                app.SafeEnableScreenUpdatingAsync(true);
            }

            return cellsResult;
        }

        /// <summary>
        /// Handles each range in the list. A multi-cell range is narrowed to its formula cells, a
        /// merged area to its first cell, and a single cell is kept only if it has a formula. Each
        /// unvisited formula cell is marked by its address, checked for widgets, and passed to
        /// GetCellPrecedents one level deeper.
        /// </summary>
        private void GetPrecedents(ICallContext context, List<Range> rangesList, HashSet<string> checkedCells, CellSelections cellsResult, Dictionary<string, long> cellsDictionary, long lngLevel, int totalIters)
        {
            // Check all the relevant precedents of selection.
            foreach (Range targetRange in rangesList)
            {
                Range rngCell = null;
                Range targetCell = targetRange;

                // The return leaves the whole method, so the ranges after a protected one in the
                // list are not examined.
                if (targetCell.Worksheet.ProtectContents)
                {
                    return;
                }

                // totalIters is passed by value, so this count stays local to the call and feeds
                // the DoEvents pacing further down.
                totalIters++;

                // That means only 1 cell was selected, it's wasteful to do another loop
                bool skipLoop = true;
                if (targetRange.Cells.CountLarge > 1)
                {
                    if (targetRange.HasMergedCells())
                    {
                        LogHelper.Info($"Merged cells for {targetCell.TryGetAddress()}");
                        // Range indexer 1 is the first cell of the merged area.
                        targetCell = targetCell[1]; // For merged activate first cell only
                        LogHelper.Info($"New for {targetCell.TryGetAddress()}");
                    }
                    else
                    {
                        // SpecialCells throws when the range has no formula cells. Such a range
                        // has nothing to trace, so it is skipped.
                        try
                        {
                            rngCell = targetCell.SpecialCells(XlCellType.xlCellTypeFormulas);
                        }
                        catch (COMException)
                        {
                            rngCell = null;
                        }
                        skipLoop = false;
                    }
                }

                if (skipLoop)
                {
                    if (targetCell.HasFormula)
                    {
                        rngCell = targetCell;
                    }
                }

                if (rngCell != null)
                {
                    LogHelper.Info($"GetPrecedents -> start iteration for {rngCell.Count} count.");
                    foreach (Range cell in rngCell.Cells)
                    {
                        string cellAddress = cell.TryGetAddress();
                        LogHelper.Debug($"GetPrecedents -> check address {cellAddress}");
                        // The visited set stops cycles; for example, when A1 refers to B1 and B1
                        // refers to A1, B1's trace does not return to A1.
                        if (!checkedCells.Contains(cellAddress))
                        {
                            checkedCells.Add(cellAddress);
                            TryAddWidget(context.FilePath, cell, cellsResult);

                            GetCellPrecedents(context,
                                cell,
                                checkedCells,
                                cellsResult,
                                cellsDictionary,
                                lngLevel + 1,
                                totalIters);
                        }
                    }
                    try
                    {
                        // Removes the arrows drawn during tracing; a failure here is logged and
                        // does not stop the remaining ranges.
                        rngCell.Worksheet.ClearArrows();
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, "Error ClearArrows");
                    }
                }
            }
        }

        /// <summary>
        /// Walks the cell's precedent arrows with NavigateArrow: the outer loop moves through arrow
        /// numbers and the inner loop through link numbers. A new precedent address is checked for
        /// widgets and then traced through GetPrecedents. Levels grow by one per call in each
        /// direction, starting at 2, so this method runs at levels 2, 4, 6 and 8 and returns at
        /// once at 10.
        /// </summary>
        private void GetCellPrecedents(ICallContext context, Range rngCell, HashSet<string> checkedCells, CellSelections cellsResult, Dictionary<string, long> cellsDictionary, long lngLevel, int totalIters)
        {
            if (lngLevel >= 10)
            {
                return;
            }

            long precedentLevel = 0;
            bool foundOwnAddress;
            string processedAddresses = null;
            string filePath = context.FilePath;
            // The outer loop moves to the next arrow only when the current one gave a new
            // precedent. When the first navigation of an arrow fails or returns the cell itself,
            // foundOwnAddress stays true and tracing of this cell ends.
            do
            {
                if (context.Cts.IsCancellationRequested)
                {
                    return;
                }

                precedentLevel++;
                foundOwnAddress = true;
                long count = 0;

                while (true)
                {
                    totalIters++;

                    if (context.Cts.IsCancellationRequested)
                    {
                        return;
                    }

                    count++;
                    // Arrows are drawn again before each navigation because a deeper GetPrecedents
                    // call can clear the arrows on this sheet.
                    rngCell.ShowPrecedents();
                    try
                    {
                        Range precedent;
                        try
                        {
                            precedent = rngCell.NavigateArrow(true, precedentLevel, count);
                        }
                        catch
                        {
                            // A failed navigation ends this arrow's links; whether the next arrow
                            // is tried depends on foundOwnAddress.
                            break;
                        }

                        // Both addresses are built with the same arguments so the comparison with
                        // the cell's own address is consistent.
                        string address = precedent.TryGetAddress(false, false, XlReferenceStyle.xlA1, true);
                        if (address == rngCell.TryGetAddress(false, false, XlReferenceStyle.xlA1, true))
                        {
                            break;
                        }
                        else if (!string.IsNullOrWhiteSpace(processedAddresses) && processedAddresses == address)
                        {
                            foundOwnAddress = true;
                            break;
                        }

                        processedAddresses = address;
                        TryAddWidget(filePath, precedent.Cells, cellsResult);

                        foundOwnAddress = false;
                        // Only an address not yet in the dictionary is traced deeper; the
                        // dictionary stores the level at which the address was first reached.
                        if (!cellsDictionary.ContainsKey(address))
                        {
                            cellsDictionary.Add(address, lngLevel);
                            GetPrecedents(context, new List<Range> { precedent }, checkedCells, cellsResult, cellsDictionary, lngLevel + 1, totalIters);
                        }

                        // Every tenth local iteration yields to the UI so the host stays
                        // responsive during long traces.
                        if (totalIters % 10 == 0)
                        {
                            context.UI.DoEvents();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged and ends the trace of this cell.
                        ExceptionUtils.LogExceptionError(ex, "");
                        foundOwnAddress = true;
                        break;
                    }
                }
            }
            while (!foundOwnAddress);
        }

        /// <summary>
        /// Adds the widgets found in the range to the result, keyed by widget key, cell address and
        /// sheet name, so a repeated key is skipped. Entries with a blank address or sheet name are
        /// dropped. It returns true whenever any widget was found, even if every one was skipped as
        /// a duplicate.
        /// </summary>
        private bool TryAddWidget(string file, Range range, CellSelections cellsResult)
        {
            List<WidgetWrap> widgetsList = GetCurrentWidgets(file, range.Cells).WidgetsWrap;
            if (widgetsList.IsNullOrEmpty())
            {
                return false;
            }
            foreach (WidgetWrap widgetWrap in widgetsList)
            {
                string address = widgetWrap.Cell.TryGetAddress();
                string sheetName = widgetWrap.Cell.TryGetParentSheetName();
                if (!address.IsNullOrWhiteSpace() && !sheetName.IsNullOrWhiteSpace())
                {
                    string newKey = CellSelection.BuildKey(widgetWrap.Widget.Key, address, sheetName);
                    if (!cellsResult.HasKey(newKey))
                    {
                        LogHelper.Info($"TryAddWidget widget={widgetWrap.Widget.Key} address={widgetWrap.Cell.TryGetAddress()}");
                        cellsResult.Add(new CellSelection { Widget = widgetWrap.Widget, Cell = widgetWrap.Cell, Key = newKey, AggFunction = widgetWrap.AggName, });
                    }
                }

            }
            return true;
        }

        /// <summary>
        /// Checks each cell for widgets. A formula cell with none is searched through its
        /// DirectPrecedents recursively, and MissingFunctionNames from each lookup are merged into
        /// the result. A cancellation request returns what has been gathered so far.
        /// </summary>
        public CellSelections GetRelevantCells(ICallContext context, Range range, int iteration = 1, bool lookInPrecedents = true)
        {
            CellSelections result = new CellSelections();
            LogHelper.Info($"GetRelevantCells iteration {iteration}");
            string file = context.FilePath;
            foreach (Range cell in range)
            {
                if (context.Cts.IsCancellationRequested)
                {
                    return result;
                }

                DrillWidgetsInfo drillWidgetsInfo = GetCurrentWidgets(file, cell.Cells);
                List<WidgetWrap> currentWidgets = drillWidgetsInfo.WidgetsWrap;
                result.MissingFunctionNamedRanges.UnionWith(drillWidgetsInfo.MissingFunctionNames);

                if (!currentWidgets.IsNullOrEmpty())
                {
                    foreach (WidgetWrap widgetWrap in currentWidgets)
                    {
                        // Entries here carry only the widget and the outer cell, with no Key or
                        // AggFunction.
                        result.Add(new CellSelection { Widget = widgetWrap.Widget, Cell = cell });
                    }
                }
                else if (lookInPrecedents)
                {
                    string formula = cell.TryGetFormula();
                    // Only text starting with "=" is traced, so constants and empty cells end the
                    // search.
                    if (!formula.IsNullOrWhiteSpace() && formula.StartsWith("="))
                    {
                        try
                        {
                            // Each level passes iteration < 10 as lookInPrecedents, so iterations
                            // 1 through 10 can expand their cells while iteration 11 checks its
                            // cells without going deeper. A failure, such as a cell with no direct
                            // precedents, is logged and the loop continues with the next cell.
                            result.AddRange(GetRelevantCells(context, cell.DirectPrecedents, iteration + 1, iteration < 10));
                        }
                        catch (Exception ex)
                        {
                            ExceptionUtils.LogExceptionError(ex, $"Failed to add formula {formula}");
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Removes conditional formats in the sheet's used range whose Type is 2 and whose Formula1
        /// contains the given text, ignoring case. Failures at the sheet, cell and condition levels
        /// are logged as warnings, and the scan continues wherever it can.
        /// </summary>
        public void ClearConditionalFormatting(_Worksheet sh, string formulaContained)
        {
            try
            {
                // SpecialCells throws when the sheet has no conditional formats; the outer catch
                // logs that case as a warning.
                Range rng = sh.UsedRange.SpecialCells(XlCellType.xlCellTypeAllFormatConditions);

                if (rng == null)
                {
                    return;
                }

                foreach (Range item in rng)
                {
                    try
                    {
                        if (item.FormatConditions == null)
                        {
                            continue;
                        }

                        // The loop counts down from Count because deleting condition i does not
                        // change the indices below it. For example, with 3 conditions the order 3,
                        // 2, 1 visits each one once even if some are deleted.
                        for (int i = item.FormatConditions.Count; i > 0; i--)
                        {
                            try
                            {
                                dynamic con = item.FormatConditions[i];

                                if (con.Type == 2 && StringUtils.ContainsNoCase(con.Formula1, formulaContained))
                                {
                                    LogHelper.Info("Remove address " + item.Address + " for conditional format deletion");
                                    ConditionalFormattingExtensions.TryDelete(con);
                                }
                            }
                            catch (Exception ex)
                            {
                                ExceptionUtils.LogExceptionWarn(ex, "ClearConditionalFormatting iteration formats " + formulaContained + ".");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionWarn(ex, "ClearConditionalFormatting iteration cells " + formulaContained + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, "ClearConditionalFormatting " + formulaContained + ".");
            }
        }
    }
}
