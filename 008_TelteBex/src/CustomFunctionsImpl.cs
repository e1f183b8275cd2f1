/*
 * Gives the rest of the add-in the worksheet functions through ICustomFunctions. Most string
 * members return a name or pattern from NewCustomFunctions. The other members read or write static
 * fields of UDFCntx or NewCustomFunctions, so every instance sees and changes the same call state.
 * Turning EvaluateMode on empties the recorded widget calls, and Clear resets calls, active keys,
 * last values and call parameters together. AllFunctionNames is built once per instance, by
 * reflection over NewCustomFunctions' ExcelFunction attributes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Functions;
using ExcelDna.Integration;

namespace TelteBex
{
    /// <summary>
    /// The worksheet functions as the rest of the add-in sees them (ICustomFunctions): their names
    /// (NewCustomFunctions' constants) and the shared call state the functions keep in UDFCntx.
    /// </summary>
    public class CustomFunctionsImpl : ICustomFunctions
    {
        /// <summary>
        /// The time-window variants of the data function. DrGetNewFunctionRecognizer puts these
        /// first and then MetricDataFunctions, in this order.
        /// </summary>
        private static readonly string[] DataFunctions =
        {
            NewCustomFunctions.DataFunctionNew, NewCustomFunctions.YTDFunction, NewCustomFunctions.QTDFunction,
            NewCustomFunctions.RollingMonthsFunction, NewCustomFunctions.CumulativeFunction, NewCustomFunctions.YTGFunction,
            NewCustomFunctions.QTGFunction, NewCustomFunctions.MTDFunction, NewCustomFunctions.MTGFunction
        };

        /// <summary>
        /// The metric counterparts, appended after DataFunctions in DrGetNewFunctionRecognizer.
        /// </summary>
        private static readonly string[] MetricDataFunctions =
        {
            NewCustomFunctions.MetricFunction, NewCustomFunctions.MetricMTDFunction, NewCustomFunctions.MetricQTDFunction,
            NewCustomFunctions.MetricYTDFunction, NewCustomFunctions.MetricRollingMonthsFunction, NewCustomFunctions.MetricMTGFunction,
            NewCustomFunctions.MetricQTGFunction, NewCustomFunctions.MetricYTGFunction
        };

        /// <summary>
        /// Cache for AllFunctionNames: null until the first read, then kept for the life of this
        /// instance.
        /// </summary>
        private List<string> _allFunctionNames;

        /// <summary>
        /// Empties the shared list in place, so a list obtained earlier from GetLastReturnValue
        /// also becomes empty.
        /// </summary>
        public void ClearLastReturnValue() => UDFCntx._lastDREvalReturnValue.Clear();

        /// <summary>
        /// Returns the live shared list, not a copy: later UDF calls and ClearLastReturnValue
        /// change what the caller holds.
        /// </summary>
        public List<object> GetLastReturnValue() => UDFCntx._lastDREvalReturnValue;

        /// <summary>
        /// Passes straight through to the static flag on NewCustomFunctions, so it is global to
        /// every instance.
        /// </summary>
        public bool ExtendedLogs
        {
            get => NewCustomFunctions.ExtendedLogs;
            set => NewCustomFunctions.ExtendedLogs = value;
        }

        public string DataFunction => NewCustomFunctions.DataFunctionNew;
        public string FilterFunction => NewCustomFunctions.FunctionFilterFunctionNew;
        /// <summary>
        /// Gives the same name as FilterFunction and FunctionFilterFunction.
        /// </summary>
        public string FilterFunctionGetParams => NewCustomFunctions.FunctionFilterFunctionNew;
        public string FilterNameFunction => NewCustomFunctions.FunctionFilterNameFunctionNew;
        public string RangeFunction => NewCustomFunctions.DrRange;
        public string IncludeFunction => NewCustomFunctions.DrInclude;
        public string GlobalFilterFunction => NewCustomFunctions.GlobalFilterFunction;
        public string GlobalFilterNameFunction => NewCustomFunctions.GlobalFilterNameFunction;
        public string GlobalFilterFunctionOLD => NewCustomFunctions.GlobalFilterFunctionOLD;
        public string GlobalFilterNameFunctionOLD => NewCustomFunctions.GlobalFilterNameFunctionOLD;
        public string TableFilterFunction => NewCustomFunctions.TableFilterFunctionNew;
        public string TableFilterNameFunction => NewCustomFunctions.TableFilterNameFunctionNew;
        public string TableListFunction => NewCustomFunctions.TableListFunctionNew;
        public string TableListNameFunction => NewCustomFunctions.TableListNameFunctionNew;
        public string TableListDateFunction => NewCustomFunctions.TableListDateFunctionNew;
        public string FunctionFilterFunction => NewCustomFunctions.FunctionFilterFunctionNew;
        public string FunctionFilterNameFunction => NewCustomFunctions.FunctionFilterNameFunctionNew;
        public string FunctionListFunction => NewCustomFunctions.FunctionListFunctionNew;
        public string FunctionListNameFunction => NewCustomFunctions.FunctionListNameFunctionNew;
        public string FunctionListDateFunction => NewCustomFunctions.FunctionListDateFunctionNew;

        public string IsGraphicalHighlightFunction => NewCustomFunctions.IsGraphicalHighlightFunction;
        /// <summary>This add-in registers no format worksheet function: none.</summary>
        public string GetFormatFunction => null;

        public string DataFormulaNew => NewCustomFunctions.DataFunctionNew;
        public string DateConvertFunction => NewCustomFunctions.DateConvertFunctionNew;
        public string FnNameFunction => NewCustomFunctions.FnGetName;

        /// <summary>The data and metric functions whose calls carry a widget key (a metric's through its control name).</summary>
        public string[] DrNewDataFunctions => DrGetNewFunctionRecognizer;

        /// <summary>The data and metric functions a formula may call a widget through.</summary>
        public string[] DrGetNewFunctionRecognizer => DataFunctions.Concat(MetricDataFunctions).ToArray();
        public string DrGetNewFunctionRecognizerRegEx => NewCustomFunctions.DrGetFunctionRecognizeRegEx;

        /// <summary>A data call with a widget key ("12_0"), whose group 1 is the schema id.</summary>
        public string DrGetOldFunctionRecognizer => NewCustomFunctions.DataFunctionNew;
        /// <summary>
        /// Matches "DR.GET(" then optional whitespace, then a double-quoted key made of two digit
        /// runs joined by an underscore. For DR.GET( "12_0", ...) the match ends after the closing
        /// quote and group 1 holds "12". A key such as "12" without the underscore part does not
        /// match.
        /// </summary>
        public string DrGetOldFunctionRecognizerRegEx => "DR\\.GET\\(\\s*\"(\\d+)_\\d+\"";
        public string DrGetWithDrIncludeRecognizerRegEx => NewCustomFunctions.DrGetWithDrIncludeRecognizeRegEx;

        public string MTGFunction => NewCustomFunctions.MTGFunction;
        public string MTDFunction => NewCustomFunctions.MTDFunction;
        public string YTDFunction => NewCustomFunctions.YTDFunction;
        public string QTDFunction => NewCustomFunctions.QTDFunction;
        public string RollingMonthsFunction => NewCustomFunctions.RollingMonthsFunction;
        public string CumulativeFunction => NewCustomFunctions.CumulativeFunction;
        public string YTGFunction => NewCustomFunctions.YTGFunction;
        public string QTGFunction => NewCustomFunctions.QTGFunction;

        /// <summary>
        /// Only writes the static flag; there is no getter here.
        /// </summary>
        public void EnableWidgetLogging(bool enable) => UDFCntx._enableWidgetLogging = enable;

        public HashSet<string> ActiveWidgetKeys
        {
            get => UDFCntx._activeWidgetKeys;
            // A null assignment is replaced by an empty set, so Clear never meets null. A non-null
            // set is stored by reference, so the caller's later edits to it are seen by the
            // functions.
            set => UDFCntx._activeWidgetKeys = value ?? new HashSet<string>();
        }

        /// <summary>
        /// The live shared dictionary, emptied by Clear and whenever EvaluateMode is switched on.
        /// </summary>
        public Dictionary<string, WidgetResultList> EffectedWidgetCalls => UDFCntx._effectedWidgetCalls;

        /// <summary>Forgets the calls recorded so far (drill-down results, active widgets, last values).</summary>
        public void Clear()
        {
            UDFCntx._effectedWidgetCalls.Clear();
            UDFCntx._activeWidgetKeys.Clear();
            UDFCntx._lastDREvalReturnValue.Clear();
            UDFCntx.ClearCallParams();
        }

        /// <summary>Turned on, a new evaluation starts: it records only the calls made during it.</summary>
        public bool EvaluateMode
        {
            get => UDFCntx._evaluateMode;
            // Only a switch to true clears the recorded calls, and it does so before the flag is
            // set. Setting false leaves them in place to be read afterwards.
            set { if (value) UDFCntx._effectedWidgetCalls.Clear(); UDFCntx._evaluateMode = value; }
        }

        public string TargetDrillDownAddress
        {
            get => UDFCntx._targetDrillDownAddress;
            // A static field, so one drill-down target is shared by all instances.
            set => UDFCntx._targetDrillDownAddress = value;
        }

        /// <summary>The names of every worksheet function the add-in registers.</summary>
        public List<string> AllFunctionNames => _allFunctionNames ??= typeof(NewCustomFunctions)
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Select(m => m.GetCustomAttribute<ExcelFunctionAttribute>()?.Name)
            .Where(n => !string.IsNullOrEmpty(n))
            .Distinct()
            .ToList();

        /// <summary>
        /// Only sets the static flag; there is no getter here.
        /// </summary>
        public void ReturnZeroWhenMissingMode(bool mode) => UDFCntx._returnZeroOnMissingField = mode;

        public bool ReturnEmptyData
        {
            get => UDFCntx._returnEmptyData;
            set => UDFCntx._returnEmptyData = value;
        }

        public bool ReportMissingBulkFunctions
        {
            get => UDFCntx._reportBulkFunctionErrors;
            set => UDFCntx._reportBulkFunctionErrors = value;
        }

        /// <summary>
        /// Read from a static field of NewCustomFunctions; this class never writes it.
        /// </summary>
        public string LastFnName => NewCustomFunctions._lastFnNameResult;

        /// <summary>
        /// Fixed to a comma, whatever separator Excel's regional settings use.
        /// </summary>
        public string FunctionParamSeparator => ",";
        public string FunctionOpen => "(";
        public string FunctionClose => ")";
        /// <summary>
        /// OpenFunction("DR.GET") gives "DR.GET(". CloseFunction ignores its argument and always
        /// gives ")".
        /// </summary>
        public string OpenFunction(string name) => name + FunctionOpen;
        public string CloseFunction(string name) => FunctionClose;
    }

    /// <summary>
    /// What the worksheet functions reach the add-in through: the widget data provider and the
    /// graphic highlight, set once the add-in manager starts.
    /// </summary>
    public static class CustomFunctions
    {
        /// <summary>
        /// A plain static property without synchronisation: null until assigned, and an assignment
        /// replaces it for every function.
        /// </summary>
        public static IWidgetDataProvider WidgetProvider { get; set; }
        public static IGraphicHighlight GraphicHighlight { get; set; }
    }
}
