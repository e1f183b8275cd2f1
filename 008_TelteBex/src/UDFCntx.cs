using AddinInterfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using DotNetUtils;
using ExcelDna.Integration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

namespace TelteBex
{
    public partial class UDFCntx
    {
        /// <summary>
        /// Marker appended to _paramsIndex to identify whether a parameter value is a Range.
        /// Format: "@_Range_" followed by the range reference.
        /// </summary>
        public const string RangeKeyMarker = "@_Range_";

        /// <summary>
        /// Marker appended to _paramsIndex to identify whether a parameter value is a Scenario.
        /// Format: "@_Scenario_" followed by the scenario name.
        /// </summary>
        public const string ScenarioKeyMarker = "@_Scenario_";

        /// <summary>
        /// Parameter key for the current call; every AppendParam adds "name" then Sep, and
        /// EndBuildParams strips the trailing separator. Cleared only by ClearCallParams, so each
        /// cell evaluation must clear it first.
        /// </summary>
        public static StringBuilder _paramsIndex = new StringBuilder(255);

        public static StringBuilderList _valuesIndex = new StringBuilderList();
        /// <summary>
        /// One inner list per non-aggregation parameter that produced values; appended by
        /// AppendParam and never cleared in ClearCallParams.
        /// </summary>
        public static List<List<string>> _splittedListBuilder = new List<List<string>>(32);
        public static int _totalSplittedIndex = 0;

        public static string _aggType;

        /// <summary>
        /// The widget of the call being evaluated (set from the call's params before its values are read).
        /// </summary>
        public static AddinInterfaces.Models.Widgets.Widget _widget;

        /// <summary>
        /// When using totals, the logic is that each total value interection call will have a generated address and name
        /// for the left/top header totals columns. 
        /// </summary>
        public static string _targetDrillDownAddress;

        /// <summary>
        /// Per-cell error code captured by GetNewFunctionValueOrAddMissingV2 from the widget's
        /// metric row errors. Null if the last call's row had no error.
        /// </summary>
        public static string _rowErrorCode;

        public static bool _reportBulkFunctionErrors = true;

        public static List<object> _lastDREvalReturnValue = new List<object>();


        /// <summary>
        /// Store a widget call from each worksheet. The purpose of this variable
        /// is so that data will be queried and represented per worksheet
        /// </summary>
        public static Dictionary<string, WidgetResultList> _effectedWidgetCalls = new Dictionary<string, WidgetResultList>();
        public static List<object> _validReturnObjects = new List<object>(16);

        public static HashSet<string> _activeWidgetKeys = new HashSet<string>();

        public static Dictionary<int, FilterValues> _horizontalFilterValues = null;

        /// <summary>
        /// In Evaluate mode the params are parsed, missing fields/queries added. 
        /// This dramatically improves performance during loading large amount of widgets that will be visible on the screen.
        /// Turn off during debugging to avoid confusion
        /// </summary>
        public static bool _evaluateMode = false;


        /// <summary>
        /// Will log widget calls
        /// </summary>
        public static bool _enableWidgetLogging = false;

        /// <summary>
        /// Will return 0 on any missing fields and not fetch the queries again. This is for calculating the loader calls.
        /// </summary>
        public static bool _returnZeroOnMissingField = false;

        /// <summary>
        /// Stores contents of cell addresses with evaluate action
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, string>> _capturedDeletedCells = new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>();

        /// <summary>
        /// Set by DetectCalcValue when a parameter value is one of the widget's calculated values;
        /// EndBuildParams then adds a calc-value suffix to the key.
        /// </summary>
        private static bool _hasCalculatedValues = false;
        private static object _theCalculatedValue = null;

        /// <summary>
        /// Will return empty data on all missing fields regardless if the query has been fetched or not
        /// </summary>
        public static bool _returnEmptyData = false;

        /// <summary>
        /// Fixed 32 slots indexed by schema axis position; ClearCallParams resets every slot to
        /// null between calls.
        /// </summary>
        public static readonly string[] _callParams = new string[32];

        public static readonly StringBuilder _callIndex = new StringBuilder(100);

        public static bool _hasLastParam = false;

        public static bool _isTotal = false;

        public static bool ValueIsInCache = false;


        /// <summary>
        /// Append a new param. Tracks Range/Scenario param values by writing a marker into _paramsIndex:
        /// Format: "@_Range_" followed by the range reference.
        /// </summary>
        public static void AppendParam(string pName, object pVal)
        {
            // A blank parameter name adds nothing to either index, so it does not shift the key.
            if (string.IsNullOrWhiteSpace(pName)) return;

            Axis paramSchema = null;
            WidgetSchema schema = _widget?.Schema;
            if (schema != null)
            {
                paramSchema = schema.GetFunctionFieldByName(pName);
            }

            // The name goes in before any marker or value, so the key reads name, optional
            // Range/Scenario marker, then aggregation values.
            _paramsIndex.AppendTwo(pName, NewFunctionHelpers.Sep);

            // Range and Scenario markers are written only for NativeSpresd widgets, so other
            // widget kinds build identical keys for the same arguments.
            bool isNativeSpresd = _widget != null && _widget.Kind == Talvezo.DotNet.ServerModels.WidgetKind.NativeSpresd;

            if (isNativeSpresd)
            {
                // Range params: stamp with the range marker followed by the range reference.
                if (AddinInterfaces.Models.Functions.FunctionParamRules.TryGetDateRange(pName, pVal, out string refersTo))
                {
                    _paramsIndex.Append(RangeKeyMarker).Append(refersTo).Append(NewFunctionHelpers.Sep);
                }
                // Scenario params: append the scenario marker for each scenario name.
                else if (AddinInterfaces.Models.Functions.FunctionParamRules.IsScenarioParam(pName))
                {
                    AppendScenarioMarkers(pVal);
                }
            }

            bool isAggregation = NewFunctionHelpers.IsAggregationParam(pName);
            List<string> splittedListBuilder = null;
            // A scalar always gets a list; an array gets one only once an element is seen, so an
            // empty array adds no entry to _splittedListBuilder.
            if (!(pVal is Array array))
            {
                splittedListBuilder = new List<string>();
                ProcessVal(paramSchema, pVal, isAggregation, splittedListBuilder);
            }
            else
            {
                foreach (var val in array)
                {
                    if (splittedListBuilder == null) splittedListBuilder = new List<string>();

                    ProcessVal(paramSchema, val, isAggregation, splittedListBuilder);
                }
            }

            // A list stays empty when every value is a blank aggregation value, and empty lists
            // are not stored.
            if (splittedListBuilder != null && splittedListBuilder.Count > 0)
            {
                _splittedListBuilder.Add(splittedListBuilder);
            }
        }

        /// <summary>
        /// Appends the scenario marker and the scenario name for each scenario value.
        /// </summary>
        private static void AppendScenarioMarkers(object pVal)
        {
            if (!(pVal is Array array))
            {
                AppendScenarioMarker(pVal);
            }
            else
            {
                foreach (var val in array)
                {
                    AppendScenarioMarker(val);
                }
            }
        }

        private static void AppendScenarioMarker(object scenario)
        {
            // Excel empty and missing arguments count as no scenario, rather than their ToString
            // text.
            var str = scenario as string
                ?? (scenario is ExcelEmpty || scenario is ExcelMissing ? null : scenario?.ToString());
            // Blank values and the Null token (any case, trimmed) add no marker.
            if (string.IsNullOrWhiteSpace(str) || string.Equals(str.Trim(), DataProcessingExtensions.Null, StringComparison.OrdinalIgnoreCase)) return;

            _paramsIndex.Append(ScenarioKeyMarker).Append(str).Append(NewFunctionHelpers.Sep);
        }

        private static void ProcessVal(Axis paramSchema, object val, bool isAggregation, List<string> splittedListBuilder)
        {
            // Aggregation values go into the params key; other values go into the per-parameter
            // list instead.
            var valStr = val as string ?? val?.ToString();
            if (isAggregation)
            {
                // A blank aggregation value is dropped, unlike non-aggregation values, which
                // become the Null token.
                if (string.IsNullOrWhiteSpace(valStr)) return; // skip null if aggregation param
                else if (paramSchema != null)
                {
                    /* There is a bug when user use short version of value for 
                     * the aggregation param, so in the dataset the name should be appear full.
                     * when filtering the aggregations should be use the value as is so we need
                     * to handle this and prevent changing the param index without change the aggregation index.
                     */
                    valStr = paramSchema.NormalizeValue(valStr);
                }
                DetectCalcValue(valStr);

                _paramsIndex.AppendTwo(valStr, NewFunctionHelpers.Sep);
            }
            else
            {

                if (string.IsNullOrWhiteSpace(valStr))
                {
                    // Blank non-aggregation values map to the Null token so the list keeps one
                    // entry per argument and positions stay aligned.
                    valStr = DataProcessingExtensions.Null;
                }
                else if (paramSchema != null)
                {
                    valStr = paramSchema.NormalizeValue(valStr);
                }

                DetectCalcValue(valStr);
                splittedListBuilder.Add(valStr);
            }
        }

        /// <summary>
        /// If several values match, the last one seen wins; only one calculated value is kept per
        /// call.
        /// </summary>
        private static void DetectCalcValue(string v)
        {
            var calcVals = _widget?.SchemaCalculatedValues;
            if (calcVals != null && calcVals.Contains(v))
            {
                _hasCalculatedValues = true;
                _theCalculatedValue = v;
            }
        }

        public static void ClearCallParams()
        {
            System.Array.Clear(_callParams, 0, _callParams.Length);
            _paramsIndex.Clear();
            // EmptyStrings empties the value builders; _splittedListBuilder, _aggType and
            // _targetDrillDownAddress are not reset here.
            _valuesIndex.EmptyStrings();
            _isTotal = false;
            _hasLastParam = false;
            _hasCalculatedValues = false;
            _theCalculatedValue = null;
            _rowErrorCode = null;
        }

        /// <summary>
        /// Truncate the last comma at the param index and finish appending values
        /// </summary>
        public static void EndBuildParams()
        {
            //when there are no prarms index it should be treated as * and the first value in the matrix should by multiplier for fix null measure values.
            if (_paramsIndex.Length == 0)
            {
                // With no params the key and the first value key both become AllValues, so
                // all-argument calls share one cache entry.
                _paramsIndex.Append(NewFunctionHelpers.AllValues);
                _valuesIndex[0].Append(NewFunctionHelpers.AllValues);
                return;
            }

            // Drops the trailing Sep written by the last AppendTwo; this is only reached when the
            // length is non-zero.
            _paramsIndex.RemoveLastChar();

            if (_hasCalculatedValues)
            {
                // Goes after the separator strip so the calc-value suffix is not cut off.
                _paramsIndex.Append(string.Format("{0}_@_CalcVal_{1}{2}", DataProcessingExtensions.ParamsJoin, DataProcessingExtensions.ParamsJoin, _theCalculatedValue));
            }

            if (!_aggType.IsNullOrWhiteSpace())
            {
                _paramsIndex.Append(DataProcessingExtensions.ParamsJoin + _aggType);
            }
        }
        public static void TryNormalizeParameterOld(string s, int index)
        {
            // Assumes _widget and its Schema are set; a null widget throws here.
            Axis paramSchema = _widget.Schema.GetAxisByIndex(index);
            if (s.IsNullOrWhiteSpace())
            {
                _callParams[index] = s;
                return;
            }

            // A total marker sets _isTotal and is stored as DrAllValues instead of its own text.
            if (s.IsDrTotalStr())
            {
                _isTotal = true;
                _callParams[index] = DataProcessingExtensions.DrAllValues;
                return;
            }

            if (paramSchema != null && paramSchema.DataType == AddinInterfaces.Models.DataType.String)
            {
                _callParams[index] = paramSchema.NormalizeValueOld(s);
                return;
            }

            _callParams[index] = s;
        }

        /// <summary>
        /// True when no non-total value follows a total in [startIndex, endIndex). For example,
        /// value,total,total gives true and total,value gives false. An empty range gives true.
        /// </summary>
        public static bool IsValidTotal(int startIndex, int endIndex)
        {
            bool hasTotalOccured = false;
            for (int i = startIndex; i < endIndex; i++)
            {
                if (_callParams[i].IsDrTotalStr())
                {
                    hasTotalOccured = true;
                }
                else if (hasTotalOccured)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Slot 0 is always written even when null, and later blank slots are skipped, so a blank
        /// slot does not add an empty segment. Returns the shared builder, which the next call
        /// overwrites.
        /// </summary>
        public static StringBuilder GetKey()
        {
            _callIndex.Clear();
            _callIndex.Append(_callParams[0]);
            for (int i = 1; i < _callParams.Length; i++)
            {
                string val = _callParams[i];
                if (!val.IsNullOrWhiteSpace())
                {
                    _callIndex.AppendTwo(NewFunctionHelpers.Sep, val);
                }
            }

            return _callIndex;
        }


        /// <summary>
        /// Lookup order: cached data, failed query, row error, missing-data default, function
        /// error, then "Missing". Every path that does not set findCacheValue queues the key in the
        /// finally block.
        /// </summary>
        public static object GetNewFunctionValueOrAddMissingV2(int i, out bool returnedDefaultValue)
        {
            returnedDefaultValue = false;
            bool findCacheValue = false;

            string paramsId = _paramsIndex.ToString();
            string valueKey = _valuesIndex.GetOrCreateAt(i).ToString();

            try
            {

                //check for no errors in the missing offset call
                if (_widget != null && _widget.AccumulatedServerFlatData.ContainsKey(paramsId))
                {
                    var list = _widget.AccumulatedServerFlatData[paramsId];
                    if (list.ContainsKey(valueKey))
                    {
                        var val = list[valueKey];
                        if (val is DBNull)
                        {
                            findCacheValue = true;
                            // A DBNull cached value is reported as 0 and counts as found.
                            return 0L;
                        }
                        else
                        {
                            findCacheValue = true;
                            return val;
                        }
                    }
                }

                if (_widget != null && _widget.FailedQueries.TryGetValue(paramsId, out var failure))
                {
                    // A failure not flagged AskAgainThisRefresh counts as found, so it is not
                    // queued again. A flagged one returns #N/A and is queued in the finally block.
                    findCacheValue = failure?.AskAgainThisRefresh != true;
                    if (!findCacheValue)
                    {
                        _hasLastParam = false;
                    }
                    return ExcelError.ExcelErrorNA;
                }

                // Per-row error: keep the row's error code and return #N/A for this cell.
                if (_widget != null
                    && _widget.MetricRowErrors.TryGetValue(paramsId, out var rowErrors)
                    && rowErrors.TryGetValue(valueKey, out var rowErrCode))
                {
                    findCacheValue = true;
                    _rowErrorCode = rowErrCode;
                    return ExcelError.ExcelErrorNA;
                }

                if (_widget != null && _widget.AccumulatedServerMissingData.ContainsKey(paramsId))
                {
                    var list = _widget.AccumulatedServerMissingData[paramsId];
                    if (list.ContainsKey(valueKey))
                    {
                        // The stored default is returned with returnedDefaultValue set; it still
                        // counts as found, so it is not queued again.
                        returnedDefaultValue = true;
                        var val = list[valueKey];
                        findCacheValue = true;
                        return val;
                    }
                }

                // Function errors leave findCacheValue false, so the key is queued for fetching as
                // well.
                if (_widget != null && _widget.NewFunctionServerErrors.ContainsKey(paramsId))
                {
                    _hasLastParam = false;
                    return "Function error";
                }

                returnedDefaultValue = true;
                _hasLastParam = false;
                return _returnZeroOnMissingField ? (object)0L : "Missing";
            }
            finally
            {
                // Add a missing query request if one doesn't exist
                if (!findCacheValue && _widget != null)
                {
                    // AccumulatedMissingKeys dedups across calls, so ClientKeyToMissingValues
                    // receives each key only once, even after it has been sent.
                    bool isNewMissingKey = true;
                    if (_widget.AccumulatedMissingKeys.ContainsKey(paramsId))
                    {
                        isNewMissingKey = !_widget.AccumulatedMissingKeys[paramsId].Contains(valueKey);
                    }

                    if (isNewMissingKey)
                    {
                        TryInitMissingDictionary(_widget.ClientKeyToMissingValues, paramsId);
                        _widget.ClientKeyToMissingValues[paramsId].AddIfNotExists(valueKey);
                        TryInitMissingDictionary(_widget.AccumulatedMissingKeys, paramsId);
                        _widget.AccumulatedMissingKeys[paramsId].AddIfNotExists(valueKey);
                    }
                }
            }
        }


        /// <summary>
        /// Older lookup against FlatDataNew. returnedDefaultValue is forced true in the finally
        /// block whenever nothing was found, whatever the RawServerFlatData check set.
        /// </summary>
        public static object GetNewFunctionValueOrAddMissing(int i, bool useRawServerFlatData, out bool returnedDefaultValue)
        {
            returnedDefaultValue = false;
            bool findCacheValue = false;

            string paramsId = _paramsIndex.ToString();
            string valueKey = _valuesIndex.GetOrCreateAt(i).ToString();

            try
            {
                // Only sets the default flag; it never returns early, so the lookups below still
                // run.
                if (useRawServerFlatData && _widget != null)
                {
                    if (!_widget.RawServerFlatData.ContainsKey(paramsId))
                    {
                        returnedDefaultValue = true;
                    }
                    else if (!_widget.RawServerFlatData[paramsId].ContainsKey(valueKey) && useRawServerFlatData)
                    {
                        returnedDefaultValue = true;
                    }
                }

                if (_widget != null && _widget.NewFunctionServerErrors.ContainsKey(paramsId))
                {
                    _hasLastParam = false;
                    return "Function error";
                }

                if (_widget != null && _widget.FlatDataNew.ContainsKey(paramsId))
                {
                    var list = _widget.FlatDataNew[paramsId];
                    if (!list.ContainsKey(valueKey))
                    {
                        _hasLastParam = false;
                        return _returnZeroOnMissingField ? (object)0L : "Missing";
                    }

                    var val = list[valueKey];
                    if (val is DBNull)
                    {
                        findCacheValue = true;
                        return 0L;
                    }
                    else
                    {
                        findCacheValue = true;
                        return val;
                    }
                }

                _hasLastParam = false;
                return _returnZeroOnMissingField ? (object)0L : "Missing";
            }
            finally
            {
                if (!findCacheValue)
                {
                    returnedDefaultValue = true;
                }

                // Add a missing query request if one doesn't exist
                if (!findCacheValue && _widget != null)
                {
                    bool isNewMissingKey = true;
                    if (_widget.AccumulatedMissingKeys.ContainsKey(paramsId))
                    {
                        isNewMissingKey = !_widget.AccumulatedMissingKeys[paramsId].Contains(valueKey);
                    }

                    if (isNewMissingKey)
                    {
                        TryInitMissingDictionary(_widget.ClientKeyToMissingValues, paramsId);
                        _widget.ClientKeyToMissingValues[paramsId].AddIfNotExists(valueKey);
                        TryInitMissingDictionary(_widget.AccumulatedMissingKeys, paramsId);
                        _widget.AccumulatedMissingKeys[paramsId].AddIfNotExists(valueKey);
                    }
                }
            }
        }

        private static void TryInitMissingDictionary(Dictionary<string, HashSet<string>> dic, string strIndex)
        {
            if (!dic.ContainsKey(strIndex))
            {
                dic[strIndex] = new HashSet<string>();
            }
        }
    }
}
