/*
 * Declares the spreadsheet function registry. Read-only strings give the names of the data,
 * filter, list, date and period functions and their recognizer patterns. State shared across calls
 * sits beside them: the last return value, active widget keys, a dictionary of widget results
 * keyed by string, evaluate mode and how missing data is returned. OpenFunction, CloseFunction,
 * FunctionParamSeparator, FunctionOpen and FunctionClose let callers build formula text from the
 * same names.
 */
using AddinInterfaces.Models;
using System.Collections.Generic;

namespace AddinInterfaces.Interfaces
{
    public interface ICustomFunctions
    {
        void ClearLastReturnValue();
        /// <summary>
        /// Returns a List&lt;object&gt;; ClearLastReturnValue is its reset.
        /// </summary>
        List<object> GetLastReturnValue();

        bool ExtendedLogs { get; set; }

        string DataFunction { get; }

        string FilterFunction { get; }
        string FilterFunctionGetParams { get; }
        string FilterNameFunction { get; }

        string RangeFunction { get; }
        string IncludeFunction { get; }

        string GlobalFilterFunction { get; }
        string GlobalFilterNameFunction { get; }
        string GlobalFilterFunctionOLD { get; }
        string GlobalFilterNameFunctionOLD { get; }

        string TableFilterFunction { get; }
        string TableFilterNameFunction { get; }

        string TableListFunction { get; }
        string TableListNameFunction { get; }
        string TableListDateFunction { get; }

        string FunctionFilterFunction { get; }
        string FunctionFilterNameFunction { get; }

        string FunctionListFunction { get; }
        string FunctionListNameFunction { get; }
        string FunctionListDateFunction { get; }

        string IsGraphicalHighlightFunction { get; }

        string DataFormulaNew { get; }

        string GetFormatFunction { get; }

        string DateConvertFunction { get; }
        string FnNameFunction { get; }

        /// <summary>
        /// The recognizer members with a RegEx suffix are single strings, while DrNewDataFunctions
        /// and DrGetNewFunctionRecognizer are arrays.
        /// </summary>
        string[] DrNewDataFunctions { get; }
        string[] DrGetNewFunctionRecognizer { get; }
        string DrGetNewFunctionRecognizerRegEx { get; }
        string DrGetOldFunctionRecognizer { get; }
        string DrGetOldFunctionRecognizerRegEx { get; }
        string DrGetWithDrIncludeRecognizerRegEx { get; }

        string MTGFunction { get; }
        string MTDFunction { get; }
        string YTDFunction { get; }
        string QTDFunction { get; }
        string RollingMonthsFunction { get; }
        string CumulativeFunction { get; }

        string YTGFunction { get; }
        string QTGFunction { get; }

        void EnableWidgetLogging(bool enable);
        /// <summary>
        /// ActiveWidgetKeys has a setter, so a caller can replace the whole set.
        /// EffectedWidgetCalls has only a getter, so callers can change it only through the
        /// returned dictionary.
        /// </summary>
        HashSet<string> ActiveWidgetKeys { get; set; }
        Dictionary<string, WidgetResultList> EffectedWidgetCalls { get; }
        void Clear();

        bool EvaluateMode { get; set; }


        string TargetDrillDownAddress { get; set; }

        List<string> AllFunctionNames { get; }

        /// <summary>
        /// This is set through a method, unlike ReturnEmptyData and ReportMissingBulkFunctions
        /// below, which are properties.
        /// </summary>
        void ReturnZeroWhenMissingMode(bool mode);

        bool ReturnEmptyData { get; set; }
        bool ReportMissingBulkFunctions { get; set; }

        string LastFnName { get; }
        string FunctionParamSeparator { get; }
        string FunctionOpen { get; }
        string FunctionClose { get; }
        /// <summary>
        /// Takes a function name and returns a string; pairs with CloseFunction and with the
        /// FunctionOpen and FunctionClose properties above.
        /// </summary>
        string OpenFunction(string name);
        string CloseFunction(string name);
    }
}
