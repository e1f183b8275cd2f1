/*
 * Collects the arguments of one add-in function call into 32 fixed name/value slots, finds the
 * widget the call refers to, and exposes the calling cell, sheet and file, which are fetched
 * lazily and cached until the next Clear. Init serves calls from a worksheet and consults the
 * caller-info provider and the settings held in ControlObjects; InitDetached serves calls with no
 * cell and presets those caches instead. Both paths clear the previous state first, record a call
 * error from the raw values, let the widget schema normalise the parameters, then pass both arrays
 * to Sort2ArraysIgnoreEmpty.
 */
using System;
using System.Collections.Generic;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;

namespace AddinInterfaces
{
    public class FunctionCallParams
    {
        /// <summary>
        /// Slot i of ParamNames pairs with slot i of ParamValues and Errors; the length of 32
        /// matches the 32 pairs Init accepts and caps how many pairs InitDetached copies.
        /// </summary>
        public string[] ParamNames = new string[32];
        public object[] ParamValues = new object[32];
        public string[] Errors = new string[32];
        /// <summary>
        /// These are initial capacities only; both lists grow past them, and Clear empties them
        /// without shrinking them.
        /// </summary>
        public List<int> IndexWithErrors = new List<int>(8);
        public List<KeyValuePair<string, object>> StructuresQueryParams = new List<KeyValuePair<string, object>>(32);
        private ControlObjects _controlObjects;
        private string _cell;
        private string _sheetName;
        private string _fileName;
        /// <summary>
        /// Null means the setting has not been looked up yet; the getter fills it on first read.
        /// </summary>
        private bool? _showEmptyCellsDataErrors;

        public string QueryId { get; private set; }
        public string AggType { get; private set; }

        /// <summary>
        /// Computed once per Init from the cached-values settings; InitDetached always sets it to
        /// false.
        /// </summary>
        public bool ShouldReturnCachedValue { get; private set; }
        /// <summary>
        /// Each of these three getters asks the provider only while its field is null, so a
        /// provider that returns null is asked again on the next read. They need _controlObjects,
        /// which Init sets and InitDetached makes unnecessary by presetting the fields.
        /// </summary>
        public string Cell
        {
            get
            {
                return _cell ?? (_cell = _controlObjects.CallerInfoProvider.TryGetCallingCell());
            }
        }

        public string SheetName
        {
            get
            {
                return _sheetName ?? (_sheetName = _controlObjects.CallerInfoProvider.TryGetCallingSheetName());
            }
        }

        public string FileName
        {
            get
            {
                return _fileName ?? (_fileName = _controlObjects.CallerInfoProvider.TryGetCallingFileName());
            }
        }
       
        /// <summary>
        /// Read once per call from the data storage for the calling file, and reading it may itself
        /// trigger the FileName lookup.
        /// </summary>
        public bool ShowEmptyCellsDataErrors
        {
            get
            {
                if (!_showEmptyCellsDataErrors.HasValue)
                    _showEmptyCellsDataErrors = _controlObjects.DataStorage.IsShowEmptyCellsErrors(FileName);

                return _showEmptyCellsDataErrors.Value;
            }
        }
        public Widget Widget { get; private set; }
        /// <summary>The kind of the widget the call resolved to; null when it resolved to none.</summary>
        public Talvezo.DotNet.ServerModels.WidgetKind? Kind => Widget?.Kind;
        /// <summary>What makes the call itself wrong (a placeholder left in a parameter ...), found by Init.</summary>
        public Models.Functions.FunctionCallError CallError { get; private set; }
        public bool ExtendedLogs { get; set; }
        public string WidgetKey { get; set; }

        /// <summary>
        /// Resets the slots, the error lists, the widget, the call error and the lazy caller caches
        /// so that one instance can take another call. QueryId, AggType, WidgetKey,
        /// ShouldReturnCachedValue and ExtendedLogs are left for Init or InitDetached to overwrite.
        /// </summary>
        public void Clear()
        {
            Array.Clear(ParamNames, 0, ParamNames.Length);
            Array.Clear(ParamValues, 0, ParamValues.Length);
            Array.Clear(Errors, 0, Errors.Length);
            IndexWithErrors.Clear();
            StructuresQueryParams.Clear();
            Widget = null;
            CallError = Models.Functions.FunctionCallError.NONE;

            _cell = null;
            _sheetName = null;
            _fileName = null;
            _showEmptyCellsDataErrors = null;
        }

        /// <summary>
        /// The 32 name/value pairs land in slots 0 to 31 in argument order, so pair N goes to index
        /// N-1.
        /// </summary>
        public void Init(
            string queryId,
            string aggType,
            ControlObjects controlObjects,
            string p1Name,
            object p1Value,
            string p2Name,
            object p2Value,
            string p3Name,
            object p3Value,
            string p4Name,
            object p4Value,
            string p5Name,
            object p5Value,
            string p6Name,
            object p6Value,
            string p7Name,
            object p7Value,
            string p8Name,
            object p8Value,
            string p9Name,
            object p9Value,
            string p10Name,
            object p10Value,
            string p11Name,
            object p11Value,
            string p12Name,
            object p12Value,
            string p13Name,
            object p13Value,
            string p14Name,
            object p14Value,
            string p15Name,
            object p15Value,
            string p16Name,
            object p16Value,
            string p17Name,
            object p17Value,
            string p18Name,
            object p18Value,
            string p19Name,
            object p19Value,
            string p20Name,
            object p20Value,
            string p21Name,
            object p21Value,
            string p22Name,
            object p22Value,
            string p23Name,
            object p23Value,
            string p24Name,
            object p24Value,
            string p25Name,
            object p25Value,
            string p26Name,
            object p26Value,
            string p27Name,
            object p27Value,
            string p28Name,
            object p28Value,
            string p29Name,
            object p29Value,
            string p30Name,
            object p30Value,
            string p31Name,
            object p31Value,
            string p32Name,
            object p32Value)
        {
            // Only the first four pairs are logged, and only as passed, before any clearing or
            // normalisation.
            if (ExtendedLogs)
            {
                DotNetUtils.LogHelper.Info(
                    $"Before Init->id={queryId} agg={aggType} p1={p1Name} v1={p1Value} p2={p2Name} v2={p2Value} p3={p3Name} v3={p3Value} p4={p4Name} v4={p4Value}");
            }

            // Clear must run before _controlObjects is set and before any caller property is read;
            // otherwise the cell, sheet and file cached from the previous call would be reused.
            Clear();
            _controlObjects = controlObjects;
            QueryId = queryId;
            // A null aggregation falls back to the shared default, so AggType is never null after
            // Init.
            AggType = aggType ?? DataProcessingExtensions.DefaultAgg;
            QueryId = queryId;

            // This runs before the slots are filled; it reads FileName and SheetName, which go
            // through the provider set just above.
            ShouldReturnCachedValue = CalculateShouldReturnCachedValue();

            ParamNames[0] = p1Name;
            ParamNames[1] = p2Name;
            ParamNames[2] = p3Name;
            ParamNames[3] = p4Name;
            ParamNames[4] = p5Name;
            ParamNames[5] = p6Name;
            ParamNames[6] = p7Name;
            ParamNames[7] = p8Name;
            ParamNames[8] = p9Name;
            ParamNames[9] = p10Name;
            ParamNames[10] = p11Name;
            ParamNames[11] = p12Name;
            ParamNames[12] = p13Name;
            ParamNames[13] = p14Name;
            ParamNames[14] = p15Name;
            ParamNames[15] = p16Name;
            ParamNames[16] = p17Name;
            ParamNames[17] = p18Name;
            ParamNames[18] = p19Name;
            ParamNames[19] = p20Name;
            ParamNames[20] = p21Name;
            ParamNames[21] = p22Name;
            ParamNames[22] = p23Name;
            ParamNames[23] = p24Name;
            ParamNames[24] = p25Name;
            ParamNames[25] = p26Name;
            ParamNames[26] = p27Name;
            ParamNames[27] = p28Name;
            ParamNames[28] = p29Name;
            ParamNames[29] = p30Name;
            ParamNames[30] = p31Name;
            ParamNames[31] = p32Name;

            ParamValues[0] = p1Value;
            ParamValues[1] = p2Value;
            ParamValues[2] = p3Value;
            ParamValues[3] = p4Value;
            ParamValues[4] = p5Value;
            ParamValues[5] = p6Value;
            ParamValues[6] = p7Value;
            ParamValues[7] = p8Value;
            ParamValues[8] = p9Value;
            ParamValues[9] = p10Value;
            ParamValues[10] = p11Value;
            ParamValues[11] = p12Value;
            ParamValues[12] = p13Value;
            ParamValues[13] = p14Value;
            ParamValues[14] = p15Value;
            ParamValues[15] = p16Value;
            ParamValues[16] = p17Value;
            ParamValues[17] = p18Value;
            ParamValues[18] = p19Value;
            ParamValues[19] = p20Value;
            ParamValues[20] = p21Value;
            ParamValues[21] = p22Value;
            ParamValues[22] = p23Value;
            ParamValues[23] = p24Value;
            ParamValues[24] = p25Value;
            ParamValues[25] = p26Value;
            ParamValues[26] = p27Value;
            ParamValues[27] = p28Value;
            ParamValues[28] = p29Value;
            ParamValues[29] = p30Value;
            ParamValues[30] = p31Value;
            ParamValues[31] = p32Value;
            // The call error is found on the values as passed, before schema normalisation or
            // sorting changes them.
            CallError = Models.Functions.FunctionParamRules.FindCallError(ParamValues);

            // The widget key comes from QueryId; a blank key leaves Widget null, and the schema
            // normalisation below is skipped.
            // A metric's control value ("widget_metric_{key}_tt_{tick}") names a metric widget.
            var metric = WidgetBaseInfo.ParseNameRangeValue(QueryId, out var metricKey) == Talvezo.DotNet.ServerModels.WidgetKind.Metric;
            WidgetKey = metric ? metricKey : WidgetBaseInfo.GetWidgetKeyFromNameRangeFunctionValue(QueryId);

            // Both lookups use null-conditional access, so a missing ControlObjects or WP leaves
            // Widget null without FileName being read.
            if (!DotNetUtils.StringUtils.IsNullOrWhiteSpace(WidgetKey))
            {
                Widget = metric ? _controlObjects?.WP?.Widgets.For(FileName).GetWidgetByKey(WidgetKey, Talvezo.DotNet.ServerModels.WidgetKind.Metric)
                    : _controlObjects?.WP?.Widgets.For(FileName).GetWidgetByKey(WidgetKey);
            }

            // Normalisation needs the schema, so a call whose widget was not found keeps its
            // parameters exactly as passed.
            if (Widget?.Schema != null)
            {
                NewFunctionHelpers.NormalizeParams(this, Widget.Schema);
            }

            if (ExtendedLogs)
            {
                DotNetUtils.LogHelper.Info(
                    $"Before Sort->id={WidgetKey} agg={aggType} p1={ParamNames[0]} v1={ParamValues[0]} p2={ParamNames[1]} v2={ParamValues[1]} p3={ParamNames[2]} v3={ParamValues[2]} p4={ParamNames[3]} v4={ParamValues[3]}");
            }

            // Sorting comes after normalisation, so the schema sees the parameters in call order;
            // the next log shows the first four slots after sorting.
            DotNetUtils.CollectionUtils.Sort2ArraysIgnoreEmpty(ParamNames, ParamValues);

            if (ExtendedLogs)
            {
                DotNetUtils.LogHelper.Info(
                    $"After Init->id={WidgetKey} agg={aggType} p1={ParamNames[0]} v1={ParamValues[0]} p2={ParamNames[1]} v2={ParamValues[1]} p3={ParamNames[2]} v3={ParamValues[2]} p4={ParamNames[3]} v4={ParamValues[3]}");
            }
        }

        /// <summary>
        /// Sets up a call that no worksheet cell makes (an agent's evaluation): the widget is given
        /// instead of resolved from a workbook name, and the parameters come as name/value pairs.
        /// They are normalised and sorted as Init does, and the query parameters are built from them.
        /// </summary>
        public void InitDetached(string aggType, Widget widget, IList<KeyValuePair<string, object>> pairs)
        {
            Clear();
            // Leaving no ControlObjects works only because every caller property is preset below;
            // a lazy getter reached with a null field would need a provider.
            _controlObjects = null;
            // No calling cell: the lazy caller lookups are answered here so they never ask a provider.
            _cell = string.Empty;
            _sheetName = string.Empty;
            _fileName = widget?.FilePath ?? string.Empty;
            _showEmptyCellsDataErrors = false;
            ShouldReturnCachedValue = false;
            AggType = aggType ?? DataProcessingExtensions.DefaultAgg;
            Widget = widget;
            WidgetKey = widget?.Key;
            QueryId = WidgetKey;

            // A null list gives zero pairs, and pairs past the 32nd are dropped; for example, 40
            // pairs copy only the first 32.
            int count = Math.Min(pairs?.Count ?? 0, ParamNames.Length);
            for (int i = 0; i < count; i++)
            {
                ParamNames[i] = pairs[i].Key;
                ParamValues[i] = pairs[i].Value;
            }
            CallError = Models.Functions.FunctionParamRules.FindCallError(ParamValues);

            if (Widget?.Schema != null)
            {
                NewFunctionHelpers.NormalizeParams(this, Widget.Schema);
            }
            DotNetUtils.CollectionUtils.Sort2ArraysIgnoreEmpty(ParamNames, ParamValues);
            // The query parameters are built last, from the normalised and sorted slots.
            Models.Functions.FunctionDataQueries.BuildFromParameters(this);
        }

        /// <summary>
        /// Returns true when the cached-values setting for the calling file is missing or on. When
        /// it is off, the result depends on the configured sheet name compared with the caller's
        /// sheet. Any exception makes it return false.
        /// </summary>
        private bool CalculateShouldReturnCachedValue()
        {
            try
            {
                var shouldUsedCachedValueBase = _controlObjects.CachedSettingsManager.IsUsingCachedValuesForDrFunctions(FileName);

                // A missing setting counts as using cached values, as does an explicit true; only
                // an explicit false goes on to the sheet check.
                if (shouldUsedCachedValueBase == null || shouldUsedCachedValueBase.Value) return true;

                // With caching off, the configured sheet name decides; if none is configured, the
                // result is false.
                var useCachedValueForSheetName = _controlObjects.CachedSettingsManager.GetSheetNameForCalculateValue(FileName);

                //If not set, return false the function calculated values
                if (useCachedValueForSheetName.IsNullOrEmpty()) return false;

                //Resolve the sheet sent from the function
                var sheetNameResolved = DotNetUtils.StringUtils.IsNullOrWhiteSpace(SheetName)
                    ? SheetName
                    :  "[" + System.IO.Path.GetFileName(FileName) + "]" + useCachedValueForSheetName;


                // Worked case: the file is "C:\d\Book.xlsx" and the configured sheet is "Calc". A
                // caller whose SheetName is "[Book.xlsx]Calc" resolves to the same string and gets
                // false, while one on "[Book.xlsx]Other" gets true. A blank caller sheet resolves
                // to SheetName itself and so gives false.
                return sheetNameResolved != SheetName && useCachedValueForSheetName != sheetNameResolved;
            }
            catch (Exception e)
            {
                // Any failure, including a missing ControlObjects, is logged and treated as not
                // returning the cached value.
                e.LogExceptionError("ShouldReturnCachedValue - returning false;");
                return false;
            }
        }
    }
}
