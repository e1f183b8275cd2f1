/*
 * Declares worksheet helpers on Excel interop ranges: finding the widgets whose formulas sit in
 * given cells, writing and formatting filter name and value cells, listing or re-running function
 * calls found in formulas, collecting relevant cells on one sheet or across sheets, and clearing
 * conditional formatting. Several members come in pairs that take either a Range or the formula
 * text itself.
 */
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace AddinInterfaces.Interfaces
{
    public interface IAddinTasks
    {
        IWidgetDataProvider WP { get; set; }
        /// <summary>
        /// The widgets whose formulas stand in the cells (at most max); metric calls only with includeMetrics.
        /// </summary>
        DrillWidgetsInfo GetCurrentWidgets(string file, Range cells, int max = 100, bool includeMetrics = false);

        /// <summary>
        /// The two overloads differ only by the extra name argument. The formatted cell is
        /// returned, so callers can keep working on it.
        /// </summary>
        Range CreateAndFormatFilterNameCell(FilterBase filter, string filterFunction,string controlNameRange, Color fontColor, string name, Range cell);
        Range CreateAndFormatFilterNameCell(FilterBase filter, string filterFunction, string controlNameRange,Color fontColor, Range cell);
        

        Range CreateAndFormatFilterValueCell(FilterBase filter, string filterFunction, string controlNameRange, string name, Range cell);
        Range CreateAndFormatFilterValueCell(FilterBase filter, string filterFunction,string controlNameRange, Range cell);

        /// <summary>
        /// Takes a cell or the formula text, plus a function name, and returns a
        /// List&lt;string&gt;.
        /// </summary>
        List<string> GetTalveZoFunctionsList(Range cell, string functionName);

        List<string> GetTalveZoFunctionsList(string formulas, string functionName);
        /// <summary>
        /// Takes a cell or formula text, the Application, and the old and new function names, and
        /// returns the results as a List&lt;object&gt;.
        /// </summary>
        List<object> RunNewDrFunctionAsObjectList(Range cell, Application app, string oldFunction, string newFunction);
        List<object> RunNewDrFunctionAsObjectList(string formula, Application app, string oldFunction, string newFunction);

        /// <summary>
        /// Defaults are iteration 1 and lookInPrecedents true. The cross-sheet form also needs the
        /// Application and adds includeDrillIntoMetricsInRange, which is false by default.
        /// </summary>
        CellSelections GetRelevantCells(ICallContext context, Range range, int iteration = 1, bool lookInPrecedents = true);
        CellSelections GetRelevantCellsAcrossSheets(ICallContext context, Application app, Range range, int iteration = 1, bool lookInPrecedents = true, bool includeDrillIntoMetricsInRange = false);

        void ClearConditionalFormatting(_Worksheet sh, string formulaContained);

        /// <summary>
        /// isBold defaults to false. Formula, value, format and named range are all plain strings,
        /// so none of them is checked at compile time.
        /// </summary>
        Range CreateAndFormatCell(string formula, string value, string format, string namedRange, Color fontColor, Range cell, bool isBold = false);

    }
}
