using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using TelteBex;
using TelteBex.Models;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Metrics;
using AddinInterfaces.Models.Performance;
using AddinInterfaces.Models.Widgets;
using Talvezo.DotNet.ServerModels;
using DotNetUtils;
using ExcelDna.Integration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelteBex
{
    /// <summary>
    /// Every member is static, so the feature-flag caches, the shared _fcp and _lastFnNameResult
    /// are process-wide and shared by every open workbook. ControlObjects must be assigned before
    /// Excel calls any function, because several paths dereference it without a null check.
    /// </summary>
    public static class NewCustomFunctions
    {
        //MAIN FUNCTIONS
        public const string DataFunctionNew = "DR.GET";
        /// <summary>
        /// Registered name of DrDateConvert, which returns an Excel date serial as a double, or 0
        /// when nothing parses.
        /// </summary>
        public const string DateConvertFunctionNew = "DR.DATE";
        /// <summary>
        /// Text shown in a data cell instead of a value when its widget reports
        /// HasCurrencyMissingError. DrFnInternal returns it ahead of every fetch or missing check,
        /// so a currency setup problem hides any other error on that cell.
        /// </summary>
        public const string CurrencyMissingCellToken = "#UNSUPPORTED_CURRENCY";

        //HELPER FUNCTIONS
        public const string ForecastHelperFunction = "DR.FORECAST";

        //DYNAMIC RANGE + INCLUDE FUNCTION
        public const string TableFilterFunctionNew = "DR.TABLEFILTER";
        /// <summary>
        /// Each filter or list family is exposed three ways: the selected value as text, the same
        /// value rendered as an Excel date serial and converted to an int, and the filter's display
        /// name.
        /// </summary>
        public const string TableFilterNameFunctionNew = "DR.TABLEFILTERNAME";
        public const string TableFilterDateFunctionNew = "DR.TABLEFILTERDATE";

        /// <summary>
        /// Function filters and lists are read from a widget located by the key embedded in the
        /// first argument. Table filters are read from per-file table filter storage by filter id
        /// alone.
        /// </summary>
        public const string FunctionFilterFunctionNew = "DR.FUNCTIONFILTER";
        public const string FunctionFilterNameFunctionNew = "DR.FUNCTIONFILTERNAME";
        public const string FunctionFilterDateFunctionNew = "DR.FUNCTIONFILTERDATE";

        /// <summary>
        /// Table lists share table filter storage and the lookup by id with table filters; only the
        /// failure text differs.
        /// </summary>
        public const string TableListFunctionNew = "DR.TABLELIST";
        public const string TableListNameFunctionNew = "DR.TABLELISTNAME";
        public const string TableListDateFunctionNew = "DR.TABLELISTDATE";

        /// <summary>
        /// Function lists reuse the function filter lookup and differ only in the word used in the
        /// failure text.
        /// </summary>
        public const string FunctionListFunctionNew = "DR.FUNCTIONLIST";
        public const string FunctionListNameFunctionNew = "DR.FUNCTIONLISTNAME";
        public const string FunctionListDateFunctionNew = "DR.FUNCTIONLISTDATE";

        /// <summary>
        /// DR.FNNAME echoes its argument and leaves a copy in _lastFnNameResult.
        /// </summary>
        public const string FnGetName = "DR.FNNAME";
        /// <summary>
        /// DR.ISGRAPHICALHIGHLIGHT returns a bool from CustomFunctions.GraphicHighlight for a file,
        /// sheet and address triple.
        /// </summary>
        public const string IsGraphicalHighlightFunction = "DR.ISGRAPHICALHIGHLIGHT";

        //DATA FUNCTIONS
        private const string FunctionFamilyAlternation = "GET|YTD|QTD|ROLLINGMONTHS|CUMULATIVE|QTG|YTG|MTD|MTG";
        /// <summary>
        /// Matches a DR. data or metric call and captures its first argument lazily, up to but not
        /// including the next comma or closing parenthesis, which the lookahead leaves unconsumed.
        /// In DR.YTD("Key1","Region","East") the capture is "Key1" with its quotes, and in
        /// DR.GET(Key1) it is Key1.
        /// </summary>
        public static readonly string DrGetFunctionRecognizeRegEx = $"DR\\.(?:{FunctionFamilyAlternation}|{MetricFunctions.RecognizerAlternation})\\((.*?)(?=,|\\))";
        /// <summary>
        /// Matches only calls whose first argument is a plain word followed by a comma or
        /// semicolon, with a DR.INCLUDE(...) somewhere before a later closing parenthesis; group 1
        /// is that word. DR.GET(Key1,"Region",DR.INCLUDE("East","West")) yields Key1. A quoted
        /// first argument such as "Key1" makes that call fail to match, because \w+ cannot start at
        /// the quote.
        /// </summary>
        public static readonly string DrGetWithDrIncludeRecognizeRegEx = $"DR\\.(?:{FunctionFamilyAlternation}|{MetricFunctions.RecognizerAlternation})\\((\\w+)[;,].*?DR\\.INCLUDE\\(.*?\\).*?\\)";

        /// <summary>
        /// Window variants of the data function. Each entry point below passes its AGG_* code to
        /// _fcp.Init and otherwise behaves like DR.GET.
        /// </summary>
        public const string YTDFunction = "DR.YTD";
        public const string QTDFunction = "DR.QTD";
        public const string RollingMonthsFunction = "DR.ROLLINGMONTHS";
        public const string CumulativeFunction = "DR.CUMULATIVE";
        public const string YTGFunction = "DR.YTG";
        public const string QTGFunction = "DR.QTG";
        public const string MTDFunction = "DR.MTD";
        public const string MTGFunction = "DR.MTG";

        /// <summary>
        /// Metric variants take the query id as an object and run through DrMetricInternal, which
        /// adds metric-only error reporting around DrFnInternal.
        /// </summary>
        public const string MetricFunction = "DR.METRIC";
        public const string MetricMTDFunction = "DR.METRIC.MTD";
        public const string MetricQTDFunction = "DR.METRIC.QTD";
        public const string MetricYTDFunction = "DR.METRIC.YTD";
        public const string MetricRollingMonthsFunction = "DR.METRIC.ROLLINGMONTHS";
        public const string MetricMTGFunction = "DR.METRIC.MTG";
        public const string MetricQTGFunction = "DR.METRIC.QTG";
        public const string MetricYTGFunction = "DR.METRIC.YTG";

        //AGG TYPE
        public const string AGG_YTD = "YTD";
        public const string AGG_QTD = "QTD";
        /// <summary>
        /// Rolling months and cumulative use the short codes RM and SA rather than their
        /// function-name suffixes. The code becomes fcp.AggType, which is stored on performance
        /// entries, used as the drill-down list key and appended to RANGE_NOT_SUPPORTED_IN_WINDOW
        /// error keys, so renaming a code changes those keys.
        /// </summary>
        public const string AGG_ROLLINGMONTH = "RM";
        public const string AGG_CUMULATIVE = "SA";
        public const string AGG_QTG = "QTG";
        public const string AGG_YTG = "YTG";
        public const string AGG_MTD = "MTD";
        public const string AGG_MTG = "MTG";

        //DR.INCLUDE
        public const string DrInclude = "DR.INCLUDE";
        /// <summary>
        /// DR.RANGE joins two values with NewFunctionHelpers.RangeSeparator; DR.MONTH, DR.QUARTER
        /// and DR.YEAR produce text of the same shape.
        /// </summary>
        public const string DrRange = "DR.RANGE";

        /// <summary>
        /// DR.TEXTSPLIT returns the pieces of one cell, split on commas, as an array.
        /// </summary>
        public const string DrTextSplit = "DR.TEXTSPLIT";

        //GLOBAL FILTER
        public const string GlobalFilterFunction = "DR.GLOBALFILTER";
        /// <summary>
        /// Global filters are looked up in per-file global filter storage by filter id only.
        /// </summary>
        public const string GlobalFilterDateFunction = "DR.GLOBALFILTERDATE";
        public const string GlobalFilterNameFunction = "DR.GLOBALFILTERNAME";

        //DR.MONTH, DR.QUARTER, DR.YEAR
        public const string DrMonthFunction = "DR.MONTH";
        /// <summary>
        /// Each returns the begin and end serials of the month, quarter or year containing a parsed
        /// date, joined like a DR.RANGE result.
        /// </summary>
        public const string DrQuarterFunction = "DR.QUARTER";
        public const string DrYearFunction = "DR.YEAR";

        //AI
        public const string DrAIFunction = "DR.AI";
        /// <summary>
        /// The AI functions only record a request and return a status text or a stored result; they
        /// return an error text while the addin_ai_features flag is off.
        /// </summary>
        public const string DrAIForecastFunction = "DR.AIFORECAST";

        //OLD GLOBAL FILTER
        public const string GlobalFilterFunctionOLD = "TALVEZO.GlobalFilter";
        /// <summary>
        /// These names stay registered and forward to the DR.GLOBALFILTER family, so formulas
        /// written with them keep calculating the same way.
        /// </summary>
        public const string GlobalFilterDateFunctionOLD = "TALVEZO.GlobalFilterDate";
        public const string GlobalFilterNameFunctionOLD = "TALVEZO.GlobalFilterName";

        //FIND THE CALLER FILE NAME
        public static string _lastFnNameResult;

        //DATE FUNCTIONS
        public const string DefaultDateValue = "0";

        /// <summary>
        /// Month-first formats with one- or two-digit month and day and a four-digit year, parsed
        /// with the invariant culture. A day-first text whose first number is 12 or less therefore
        /// parses with day and month swapped rather than failing.
        /// </summary>
        public static string[] _dateFormats =
        {
            "M/d/yyyy",
            "MM/dd/yyyy",
        };

        /// <summary>
        /// Month-name formats, full or abbreviated, with a space or hyphen and a four- or two-digit
        /// year. With no day in the format, a match yields day 1 of that month, and the invariant
        /// culture means only English month names match.
        /// </summary>
        public static string[] _monthYearFormats =
        {
            "MMMM yyyy",
            "MMMM-yyyy",
            "MMM yyyy",
            "MMM-yyyy",
            "MMMM yy",
            "MMMM-yy",
            "MMM yy",
            "MMM-yy",
        };

        /// <summary>
        /// Used only when a time string is supplied. The date and time are joined with one space,
        /// hours may have one or two digits and seconds are required, so a time like 9:05 without
        /// seconds does not parse and the result is 0.
        /// </summary>
        public static string[] _dateFormatsTimeFormats =
        {
            "M/d/yyyy HH:mm:ss",
            "MM/dd/yyyy HH:mm:ss",
            "M/d/yyyy H:mm:ss",
            "MM/dd/yyyy H:mm:ss",
        };

        /// <summary>
        /// Quarter-year text: Q, digits, at most one space, comma or hyphen, then digits, anchored
        /// at both ends and case-insensitive. 'q3 24' gives groups 3 and 24. With no separator the
        /// first group backtracks to leave one digit for the year, so 'Q324' gives quarter 32 and
        /// year 4.
        /// </summary>
        public static Regex _parseQuarterYearRegEx = new Regex("^Q(\\d+)[\\s,\\-]?(\\d+)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Built once when the type initializes. Static field initializers run in text order, so
        /// this line must stay below the two arrays it reads, or Concat would receive null and the
        /// type initializer would throw.
        /// </summary>
        public static string[] _allDateFormats = _dateFormats.Concat(_monthYearFormats).ToArray();

        /// <summary>
        /// Entry point for every service used here; the getter is private, so only this class reads
        /// it. SuppressZeros, DrFnInternal's performance lookup and the global filter functions
        /// dereference it without ?., so it must be set before Excel calls them.
        /// </summary>
        public static ControlObjects ControlObjects { private get; set; }
        /// <summary>
        /// Resets both lazily read feature flags so the next read asks AddinManager again. It also
        /// empties CartesianValueKeyCache, which CalculateKey consults on every data call.
        /// </summary>
        public static void ClearCache()
        {
            _useAIFeaturesFF = _suppressZerosFF = null;
            CartesianValueKeyCache.Clear();
        }
        /// <summary>
        /// One instance reused by every data and metric entry point: each call overwrites it with
        /// Init and passes the same object on. Anything holding a reference, such as
        /// LastCallParams, sees only the latest call. The IsThreadSafe = false registration keeps
        /// these calls from running at the same time, which this sharing requires.
        /// </summary>
        private static readonly FunctionCallParams _fcp = new FunctionCallParams();

        private static bool? _suppressZerosFF;
        /// <summary>
        /// Null means not yet read. The first access stores the flag result through the assignment
        /// inside ??, later accesses return the stored value, and ClearCache sets it back to null.
        /// </summary>
        public static bool SuppressZeros => _suppressZerosFF ?? (_suppressZerosFF = ControlObjects.AddinManager.HasFeatureFlag("dynamic_range_suppress_zeros")).Value;

        private static bool? _useAIFeaturesFF;
        /// <summary>
        /// Same lazy pattern as SuppressZeros; DrAI and DrAIForcast return an error text while this
        /// is false.
        /// </summary>
        public static bool UseAIFeatures => _useAIFeaturesFF ?? (_useAIFeaturesFF = ControlObjects.AddinManager.HasFeatureFlag("addin_ai_features")).Value;

        /// <summary>
        /// Kept on the shared _fcp rather than in a field of its own, so the value travels with the
        /// call parameters object.
        /// </summary>
        public static bool ExtendedLogs
        {
            get => _fcp.ExtendedLogs;
            set => _fcp.ExtendedLogs = value;
        }
        /// <summary>
        /// Returns the shared instance, not a copy, so it reflects the most recent Init.
        /// </summary>
        internal static FunctionCallParams LastCallParams => _fcp;

        /// <summary>
        /// Value of list listId on the function widget named by functionKey, as display text. The
        /// last argument of the internal call only changes the failure text.
        /// </summary>
        [ExcelFunction(Name = FunctionListFunctionNew, Description = "Get value of the function list.", IsMacroType = true, IsHidden = true)]
        public static string FunctionList(string functionKey, int listId)
        {
            return GetFunctionFilterInternal(functionKey, listId, false, "List");
        }

        /// <summary>
        /// Same lookup asking for the date rendering. ToIntOrZero then turns the text into an int
        /// for Excel, and failure texts go through the same conversion.
        /// </summary>
        [ExcelFunction(Name = FunctionListDateFunctionNew, IsMacroType = true, Description = "Get value of the function list date.", IsHidden = true)]
        public static int FunctionListDate(string functionKey, int listId)
        {
            return GetFunctionFilterInternal(functionKey, listId, true, "List").ToIntOrZero();
        }

        /// <summary>
        /// Display name of list listId; queryId is also handed to the caller lookup so the file
        /// name is resolved with it.
        /// </summary>
        [ExcelFunction(Name = FunctionListNameFunctionNew, IsMacroType = true, Description = "Get name of the function list.", IsHidden = true)]
        public static string DrFunctionListName(string queryId, int listId)
        {
            return DrFunctionListNameInternal(queryId, listId, "List");
        }

        [ExcelFunction(Name = FunctionFilterDateFunctionNew, IsMacroType = true, Description = "Get value of the function date filter.", IsHidden = true)]
        public static int DrFunctionFilterDate(string functionKey, int filterId)
        {
            return GetFunctionFilterInternal(functionKey, filterId, true, "Function").ToIntOrZero();
        }

        /// <summary>
        /// Function filters and function lists both go through GetFunctionFilterInternal; typeName
        /// appears only in the failure text.
        /// </summary>
        [ExcelFunction(Name = FunctionFilterFunctionNew, IsMacroType = true, Description = "Get value of the function filter.", IsHidden = true)]
        public static string FunctionFilter(string functionKey, int filterId)
        {
            return GetFunctionFilterInternal(functionKey, filterId, false, "Function");
        }

        [ExcelFunction(Name = FunctionFilterNameFunctionNew, IsMacroType = true, Description = "Get name of the function filter.", IsHidden = true)]
        public static string DrFunctionFilterName(string queryId, int filterId)
        {
            return DrFunctionListNameInternal(queryId, filterId, "Function");
        }

        /// <summary>
        /// Resolves the calling file, then either returns the cell's cached value or looks the
        /// widget up by the key parsed from queryId and returns the filter's display name. A
        /// missing key or widget gives '{typeName} not found'. A filter id missing on a found
        /// widget gives the longer 'Function {typeName} not found.' text.
        /// </summary>
        private static string DrFunctionListNameInternal(string queryId, int listId, string typeName)
        {
            string failed = $"{typeName} not found";
            // Resolved before the cache check, as in every lookup here that has a cache branch.
            var fileName = TryGetCallingFileName(queryId);

            if (_fcp.ShouldReturnCachedValue)
            {
                // The failure text is passed as the default, and a null from a missing
                // ControlObjects or CallerInfoProvider also ends in the failure text.
                return TryGetCachedValue(failed)?.ToString() ?? failed;
            }

            // The widget key is derived from the name-range value in the first argument; a blank
            // or whitespace key means the argument was not recognised.
            var widgetKey = WidgetBaseInfo.GetWidgetKeyFromNameRangeFunctionValue(queryId);
            if (widgetKey.IsNullOrWhiteSpace())
            {
                return failed;
            }

            // The null-conditionals cover a missing ControlObjects or WP; the per-file widget set
            // comes from For(fileName).
            var widget = ControlObjects?.WP?.Widgets.For(fileName).GetFunctionByKey(widgetKey);
            if (widget == null)
            {
                return failed;
            }

            var filterValue = widget.CustomWidgetFilters.FindById(listId);
            // The display name is returned even when every value of the filter is selected.
            return filterValue != null ? filterValue.Filter.DisplayName : $"Function {typeName} not found.";
        }

        /// <summary>
        /// Value counterpart of the name lookup above, with the same cache, key and widget checks.
        /// After them, a horizontal filter value held in UDFCntx for this filter id wins. Otherwise
        /// the widget's own filter is rendered, unless it is all-selected or absent, and both of
        /// those cases return Filter.FILTER_ALL.
        /// </summary>
        private static string GetFunctionFilterInternal(string functionKey, int filterId, bool isExcelDate, string typeName)
        {
            string failed = $"{typeName} not found";
            // Unlike the name lookup, this uses the overload without a query id.
            var fileName = TryGetCallingFileName();
            if (_fcp.ShouldReturnCachedValue)
            {
                return TryGetCachedValue(failed)?.ToString() ?? failed;
            }

            var widgetKey = WidgetBaseInfo.GetWidgetKeyFromNameRangeFunctionValue(functionKey);
            if (widgetKey.IsNullOrWhiteSpace())
            {
                return failed;
            }

            var widget = ControlObjects?.WP?.Widgets.For(fileName).GetFunctionByKey(widgetKey);
            if (widget == null)
            {
                return failed;
            }

            // The override is consulted only after the widget was found, so a missing widget still
            // returns the failure text. It is always rendered with false, so even the Date
            // variants get plain display text from it.
            if (UDFCntx._horizontalFilterValues != null
                && UDFCntx._horizontalFilterValues.ContainsKey(filterId))
            {
                return UDFCntx._horizontalFilterValues[filterId].CreateDisplayString(false);
            }

            var filterValue = widget.CustomWidgetFilters.FindById(filterId);
            // A filter id the widget doesn't have falls through to FILTER_ALL, not to the failure
            // text.
            if (filterValue != null && !filterValue.IsAllSelected)
            {
                return filterValue.CreateDisplayString(isExcelDate);
            }

            return Filter.FILTER_ALL;
        }

        //DYNAMIC RANGE
        [ExcelFunction(Name = DateConvertFunctionNew, Description = "Convert string date to Excel date.", IsHidden = true)]
        public static object DrDateConvert(string str, string timeStr = null, string format = null)
        {
            // With a placeholder argument and the metric Excel-functions flag on, the cell shows a
            // prompt text; otherwise the text is parsed to a serial.
            if (HandsOnPlaceholder(str))
            {
                return "[Choose from Excel]";
            }
            return DrDateConvertFunction(str, timeStr, format);
        }

        /// <summary>
        /// Both conditions must hold; with the flag off a placeholder value goes on to normal
        /// parsing.
        /// </summary>
        private static bool HandsOnPlaceholder(string value) =>
            FunctionParamRules.IsPlaceholder(value) && ExcelExtensions.FeatureFlags.MetricFeatureFlags.IsExcelFunctionsEnabled;

        /// <summary>
        /// Has three parse paths: an explicit format (optionally with a time), a time string with
        /// the fixed date-time formats, or neither, which tries the date and month-year formats and
        /// then quarter text. Each success returns an Excel serial whose integer part is the day
        /// and whose fraction is the time of day. Every failure returns 0, including the exception
        /// from a null str.
        /// </summary>
        [ExcelFunction(IsHidden = true)]
        public static double DrDateConvertFunction(string str, string timeStr = null, string format = null)
        {
            try
            {
                // When UDFCntx asks for empty data the parse is skipped and 0 is returned, which
                // looks the same as a failed parse.
                if (UDFCntx._returnEmptyData)
                    return 0;

                // With a format given, str and timeStr are joined by a space and trimmed. A null
                // timeStr leaves a trailing space that the outer Trim removes, so a date-only
                // format still matches. A failed match returns 0 without trying the built-in
                // formats.
                if (!format.IsNullOrWhiteSpace())
                {
                    // AdjustToUniversal leaves the parsed clock value unchanged when the text
                    // carries no offset or zone.
                    if (DateTime.TryParseExact((str.Trim() + " " + timeStr).Trim(), format, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime excelDateTimeResultByFormat))
                    {
                        return excelDateTimeResultByFormat.ToOADate();
                    }
                }
                else
                {
                    // With no time, the combined date and month-year list is tried first, then
                    // quarter text.
                    if (timeStr.IsNullOrWhiteSpace())
                    {
                        if (DateTime.TryParseExact(str, _allDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime excelDateTimeResult))
                        {
                            return excelDateTimeResult.ToOADate();
                        }

                        // The pattern is anchored, so there is at most one match, and three groups
                        // means group 0 plus quarter and year.
                        var matches = _parseQuarterYearRegEx.Matches(str.Trim());
                        if (matches.Count == 1 && matches[0].Groups.Count == 3)
                        {
                            var year = NumberUtils.ToIntOrZero(matches[0].Groups[2].Value);
                            if (year < 100) year += 2000; // Talvezo convention: 2-digit year -> 20xx
                            // 'Q2-24' gives year 24, raised to 2024, and returns QuarterEndUtc(2,
                            // 2024) as a serial; ToOADateLong's result widens to the double return
                            // type.
                            return DateUtils.QuarterEndUtc(NumberUtils.ToIntOrZero(matches[0].Groups[1].Value), year).ToOADateLong();
                        }
                    }
                    else
                    {
                        // A time string restricts parsing to _dateFormatsTimeFormats, so
                        // month-year or quarter text combined with a time returns 0.
                        if (DateTime.TryParseExact((str.Trim() + " " + timeStr).Trim(), _dateFormatsTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime excelDateTimeResult))
                        {
                            return excelDateTimeResult.ToOADate();
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }

            return 0;
        }

        /// <summary>
        /// Visible to users. Parses value with DrFunctionsHelper.GetDateValues, then returns the
        /// serials of the month's begin and end joined by RangeSeparator, the same shape as a
        /// DR.RANGE result. It returns '0' when no date results or anything throws.
        /// </summary>
        [ExcelFunction(Name = DrMonthFunction, Description = "Convert string date to month", IsHidden = false)]
        public static string DrMonthConvertFunction(string value, string format = null)
        {
            // Missing-cell placeholder for the hands-on UI — see DrDateConvert.
            if (HandsOnPlaceholder(value))
            {
                return "[Choose from Excel]";
            }
            try
            {
                // A null result means value could not be read as a date with the given format.
                var dt = DrFunctionsHelper.GetDateValues(value, format);
                if (!dt.HasValue)
                {
                    return "0";
                }

                var month = dt.Value.Month;
                // Both bounds come from the parsed date's year and month.
                var y1 = DateUtils.MonthBeginUtc(month, dt.Value.Year).ToOADateLong();
                var y2 = DateUtils.MonthEndUtc(month, dt.Value.Year).ToOADateLong();

                // The two bounds are added in order, begin first, then joined into one string.
                var paramsBuilder = new ExcelParamsBuilder();
                paramsBuilder.AddIfNotMissing(y1);
                paramsBuilder.AddIfNotMissing(y2);

                return string.Join(NewFunctionHelpers.RangeSeparator, paramsBuilder.Values.ToArray());
            }
            catch
            {
                // ignored
            }

            return "0";
        }

        /// <summary>
        /// Same flow as DR.MONTH, with the quarter derived from the month by DateUtils.GetQuarter.
        /// </summary>
        [ExcelFunction(Name = DrQuarterFunction, Description = "Convert string date to quarter", IsHidden = false)]
        public static string DrQuarterConvertFunction(string value, string format = null)
        {
            // Missing-cell placeholder for the hands-on UI — see DrDateConvert.
            if (HandsOnPlaceholder(value))
            {
                return "[Choose from Excel]";
            }
            try
            {
                var dt = DrFunctionsHelper.GetDateValues(value, format);
                if (!dt.HasValue)
                {
                    return "0";
                }

                // Quarter bounds use the calendar year of the parsed date.
                var quarter = DateUtils.GetQuarter(dt.Value.Month);
                var y1 = DateUtils.QuarterBeginUtc(quarter, dt.Value.Year).ToOADateLong();
                var y2 = DateUtils.QuarterEndUtc(quarter, dt.Value.Year).ToOADateLong();

                var paramsBuilder = new ExcelParamsBuilder();
                paramsBuilder.AddIfNotMissing(y1);
                paramsBuilder.AddIfNotMissing(y2);

                return string.Join(NewFunctionHelpers.RangeSeparator, paramsBuilder.Values.ToArray());
            }
            catch
            {
                // ignored
            }

            return "0";
        }

        /// <summary>
        /// Same flow again, with the bounds of the parsed date's whole year.
        /// </summary>
        [ExcelFunction(Name = DrYearFunction, Description = "Convert string date to year", IsHidden = false)]
        public static string DrYearConvertFunction(string value, string format = null)
        {
            // Missing-cell placeholder for the hands-on UI — see DrDateConvert.
            if (HandsOnPlaceholder(value))
            {
                return "[Choose from Excel]";
            }
            try
            {
                var dt = DrFunctionsHelper.GetDateValues(value, format);
                if (!dt.HasValue)
                {
                    return "0";
                }

                var y1 = DateUtils.YearBeginUtc(dt.Value.Year).ToOADateLong();
                var y2 = DateUtils.YearEndUtc(dt.Value.Year).ToOADateLong();

                var paramsBuilder = new ExcelParamsBuilder();
                paramsBuilder.AddIfNotMissing(y1);
                paramsBuilder.AddIfNotMissing(y2);

                return string.Join(NewFunctionHelpers.RangeSeparator, paramsBuilder.Values.ToArray());
            }
            catch
            {
                // ignored
            }

            return "0";
        }
        
        //TABLE FILTER
        [ExcelFunction(Name = TableFilterDateFunctionNew, IsMacroType = true, Description = "Get value of the table date filter.", IsHidden = true)]
        public static int DrTableFilterDate(string tableName, int filterId)
        {
            // tableName is not passed on; the lookup is by filterId within the calling file's
            // table filter storage.
            return DrTableFilterInternal(filterId, true, "Table").ToIntOrZero();
        }

        [ExcelFunction(Name = TableFilterFunctionNew, IsMacroType = true, Description = "Get value of the table filter.", IsHidden = true)]
        public static string DrTableFilter(string tableName, int filterId)
        {
            return DrTableFilterInternal(filterId, false, "Table");
        }

        /// <summary>
        /// Both table filters and table lists land here: cache first, then the calling file's table
        /// filter storage by id. A missing entry returns the failure text, a partial selection
        /// returns its display text (a serial when isExcelDate is true), and an all-selected filter
        /// returns Filter.FILTER_ALL. No UDFCntx horizontal override is checked on this path.
        /// </summary>
        private static string DrTableFilterInternal(int filterId, bool isExcelDate, string typeName)
        {
            string failed = $"Table {typeName} not found";
            var fileName = TryGetCallingFileName();
            if (_fcp.ShouldReturnCachedValue)
            {
                return TryGetCachedValue(failed)?.ToString() ?? failed;
            }

            // The null-conditionals let a missing ControlObjects or WP end in the failure text.
            var filterValue = ControlObjects?.WP?.TableFilterStorage.For(fileName).FindById(filterId);
            if (filterValue == null)
            {
                return failed;
            }

            if (!filterValue.IsAllSelected)
            {
                return filterValue.CreateDisplayString(isExcelDate);
            }

            return Filter.FILTER_ALL;
        }

        /// <summary>
        /// Display name of a table filter; a found entry without a Filter object is treated as not
        /// found.
        /// </summary>
        [ExcelFunction(Name = TableFilterNameFunctionNew, IsMacroType = true, Description = "Get name of the table filter.", IsHidden = true)]
        public static string DrTableFilterName(string tableName, int filterId)
        {
            string failed = $"Table filter not found";
            var fileName = TryGetCallingFileName();
            if (_fcp.ShouldReturnCachedValue)
            {
                return TryGetCachedValue(failed)?.ToString() ?? failed;
            }

            var filterValue = ControlObjects?.WP?.TableFilterStorage.For(fileName).FindById(filterId);
            if (filterValue?.Filter != null)
            {
                return filterValue.Filter.DisplayName;
            }

            return failed;
        }

        /// <summary>
        /// Same storage and id lookup as DrTableFilterName; only the failure text differs.
        /// </summary>
        [ExcelFunction(Name = TableListNameFunctionNew, IsMacroType = true, Description = "Get name of the table list.", IsHidden = true)]
        public static string DrTableListName(string tableName, int filterId)
        {
            string failed = "Table list not found";
            var fileName = TryGetCallingFileName();
            if (_fcp.ShouldReturnCachedValue)
            {
                return TryGetCachedValue(failed)?.ToString() ?? failed;
            }

            var filter = ControlObjects?.WP?.TableFilterStorage.For(fileName).FindById(filterId);
            if (filter?.Filter != null)
            {
                return filter.Filter.DisplayName;
            }

            return failed;
        }

        [ExcelFunction(Name = TableListDateFunctionNew, IsMacroType = true, Description = "Get value of the table date list.", IsHidden = true)]
        public static int DrTableListDate(string tableName, int filterId)
        {
            // Date form of a table list value: the text from DrTableFilterInternal goes through
            // ToIntOrZero.
            return DrTableFilterInternal(filterId, true, "List").ToIntOrZero();
        }

        [ExcelFunction(Name = TableListFunctionNew, IsMacroType = true, Description = "Get value of the table list.", IsHidden = true)]
        public static string DrTableList(string tableName, int filterId)
        {
            return DrTableFilterInternal(filterId, false, "List");
        }

        //DR.INCLUDE
        [ExcelFunction(Name = DrRange, IsHidden = false, IsMacroType = true)]
        public static string DrRangeFun(object v1, object v2)
        {
            // An empty or missing arg, or a range arg (2D array), would otherwise be dropped
            // and yield an opaque "0". Publish the specific gap instead.
            if (HasMissingOrRangeArg(v1) || HasMissingOrRangeArg(v2))
            {
                // Publishes one DrRangeMissingDate error for the calling cell when an argument is
                // empty, missing or a multi-cell range. The else branch clears that cell's error
                // once both arguments are plain values, so correcting the formula removes its
                // error on the next calculation.
                TryAddDrRangeMissingDateError();
            }
            else
            {
                TryRemoveDrRangeMissingDateError();
            }

            // Arguments are added in order, first bound then second, and joined with
            // RangeSeparator.
            var paramsBuilder = new ExcelParamsBuilder();
            paramsBuilder.AddIfNotMissing(v1);
            paramsBuilder.AddIfNotMissing(v2);

            return string.Join(NewFunctionHelpers.RangeSeparator, paramsBuilder.Values.ToArray());
        }

        /// <summary>
        /// A multi-cell reference reaches an object parameter as object[,], and an omitted or blank
        /// argument arrives as ExcelMissing or ExcelEmpty.
        /// </summary>
        private static bool HasMissingOrRangeArg(object v) =>
            v is ExcelEmpty || v is ExcelMissing || v is object[,];

        /// <summary>
        /// Splits the calling cell text at its first '!'. The part before is the sheet, with
        /// anything up to ']' removed, and the part after is the address, so [Book.xlsx]Data!B6
        /// gives sheet Data and address B6. No file name, or no '!' in the text, gives three nulls.
        /// </summary>
        private static (string fileName, string sheet, string address) TryGetCallerInfo()
        {
            var fileName = TryGetCallingFileName();
            if (fileName == null) return (null, null, null);

            var callerCell = ControlObjects?.CallerInfoProvider?.TryGetCallingCell();
            var bangIndex = callerCell?.IndexOf('!') ?? -1;
            if (bangIndex < 0) return (null, null, null);

            var sheetRef = callerCell.Substring(0, bangIndex);
            var address = callerCell.Substring(bangIndex + 1);       // "B6"
            var rawSheet = sheetRef.Contains(']') ? sheetRef.Substring(sheetRef.IndexOf(']') + 1) : sheetRef;
            return (fileName, rawSheet, address);
        }

        /// <summary>
        /// Builds a DrRangeMissingDate error for the calling cell and adds it unless the file's
        /// error set already holds one with the same Key, so a recalculation does not publish a
        /// duplicate. Exceptions are logged and swallowed, so DR.RANGE still returns its joined
        /// string.
        /// </summary>
        private static void TryAddDrRangeMissingDateError()
        {
            try
            {
                var (fileName, sheet, address) = TryGetCallerInfo();
                if (fileName == null) return;

                // Sheet is the path-free sheet name, as the error key is "file|sheetName".
                var resolver = ControlObjects?.DataErrorsTester?.GetByName("DrRangeMissingDate");
                // A missing resolver only logs a warning; the error is still published without
                // one.
                if (resolver == null)
                {
                    LogHelper.Warn($"DrRangeMissingDate: error handler resolver not found");
                }
                var err = new DataError(DataErrorType.DrRangeMissingDate, fileName, DrRange, sheet, address, null) { Resolver = resolver };

                var existing = ControlObjects?.DataErrorsAPI?.Get(fileName);
                // The new error's Key is compared against the keys of the file's existing errors.
                if (existing != null && existing.ContainsKey(err.Key)) return;   // already published

                ControlObjects?.DataErrorsAPI?.Add(err);
            }
            catch (Exception ex) { ExceptionUtils.LogExceptionError(ex, nameof(TryAddDrRangeMissingDateError)); }
        }

        /// <summary>
        /// Clears DrRangeMissingDate errors for the caller's sheet and address, compared
        /// case-insensitively, by collecting their TicketIds and passing them to ClearForIds. Other
        /// error types on the same cell are left alone, and any exception is logged and swallowed.
        /// </summary>
        private static void TryRemoveDrRangeMissingDateError()
        {
            try
            {
                var (fileName, sheet, address) = TryGetCallerInfo();
                if (fileName == null) return;

                var existing = ControlObjects?.DataErrorsAPI?.Get(fileName);
                if (existing == null) return;

                var idsToClear = existing.Values
                    .Where(e => e.DataErrorType == DataErrorType.DrRangeMissingDate
                             && string.Equals(e.Sheet, sheet, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(e.Address, address, StringComparison.OrdinalIgnoreCase))
                    .Select(e => e.TicketId)
                    .ToList();

                if (idsToClear.Count > 0)
                {
                    // Reaching this line means Get returned a set, so ControlObjects and
                    // DataErrorsAPI are known to be non-null here, which is why no ?. is used.
                    ControlObjects.DataErrorsAPI.ClearForIds(fileName, idsToClear);
                }
            }
            catch (Exception ex) { ExceptionUtils.LogExceptionError(ex, nameof(TryRemoveDrRangeMissingDateError)); }
        }

        /// <summary>
        /// Packs up to 64 arguments into one array, in argument order, skipping those that
        /// AddIfNotMissing treats as missing; Excel-DNA returns a one-dimensional array as a single
        /// row. DrGetWithDrIncludeRecognizeRegEx finds data calls that take this result as an
        /// argument.
        /// </summary>
        [ExcelFunction(Name = DrInclude, IsHidden = false)]
        public static object[] DrIncludeFun(object v1, object v2, object v3, object v4, object v5, object v6, object v7, object v8, object v9, object v10, object v11, object v12, object v13, object v14, object v15, object v16, object v17, object v18, object v19, object v20, object v21, object v22, object v23, object v24, object v25, object v26, object v27, object v28, object v29, object v30, object v31, object v32, object v33, object v34, object v35, object v36, object v37, object v38, object v39, object v40, object v41, object v42, object v43, object v44, object v45, object v46, object v47, object v48, object v49, object v50, object v51, object v52, object v53, object v54, object v55, object v56, object v57, object v58, object v59, object v60, object v61, object v62, object v63, object v64)
        {
            var paramsBuilder = new ExcelParamsBuilder();
            paramsBuilder.AddIfNotMissing(v1);
            paramsBuilder.AddIfNotMissing(v2);
            paramsBuilder.AddIfNotMissing(v3);
            paramsBuilder.AddIfNotMissing(v4);
            paramsBuilder.AddIfNotMissing(v5);
            paramsBuilder.AddIfNotMissing(v6);
            paramsBuilder.AddIfNotMissing(v7);
            paramsBuilder.AddIfNotMissing(v8);
            paramsBuilder.AddIfNotMissing(v9);
            paramsBuilder.AddIfNotMissing(v10);
            paramsBuilder.AddIfNotMissing(v11);
            paramsBuilder.AddIfNotMissing(v12);
            paramsBuilder.AddIfNotMissing(v13);
            paramsBuilder.AddIfNotMissing(v14);
            paramsBuilder.AddIfNotMissing(v15);
            paramsBuilder.AddIfNotMissing(v16);
            paramsBuilder.AddIfNotMissing(v17);
            paramsBuilder.AddIfNotMissing(v18);
            paramsBuilder.AddIfNotMissing(v19);
            paramsBuilder.AddIfNotMissing(v20);
            paramsBuilder.AddIfNotMissing(v21);
            paramsBuilder.AddIfNotMissing(v22);
            paramsBuilder.AddIfNotMissing(v23);
            paramsBuilder.AddIfNotMissing(v24);
            paramsBuilder.AddIfNotMissing(v25);
            paramsBuilder.AddIfNotMissing(v26);
            paramsBuilder.AddIfNotMissing(v27);
            paramsBuilder.AddIfNotMissing(v28);
            paramsBuilder.AddIfNotMissing(v29);
            paramsBuilder.AddIfNotMissing(v30);
            paramsBuilder.AddIfNotMissing(v31);
            paramsBuilder.AddIfNotMissing(v32);
            paramsBuilder.AddIfNotMissing(v33);
            paramsBuilder.AddIfNotMissing(v34);
            paramsBuilder.AddIfNotMissing(v35);
            paramsBuilder.AddIfNotMissing(v36);
            paramsBuilder.AddIfNotMissing(v37);
            paramsBuilder.AddIfNotMissing(v38);
            paramsBuilder.AddIfNotMissing(v39);
            paramsBuilder.AddIfNotMissing(v40);
            paramsBuilder.AddIfNotMissing(v41);
            paramsBuilder.AddIfNotMissing(v42);
            paramsBuilder.AddIfNotMissing(v43);
            paramsBuilder.AddIfNotMissing(v44);
            paramsBuilder.AddIfNotMissing(v45);
            paramsBuilder.AddIfNotMissing(v46);
            paramsBuilder.AddIfNotMissing(v47);
            paramsBuilder.AddIfNotMissing(v48);
            paramsBuilder.AddIfNotMissing(v49);
            paramsBuilder.AddIfNotMissing(v50);
            paramsBuilder.AddIfNotMissing(v51);
            paramsBuilder.AddIfNotMissing(v52);
            paramsBuilder.AddIfNotMissing(v53);
            paramsBuilder.AddIfNotMissing(v54);
            paramsBuilder.AddIfNotMissing(v55);
            paramsBuilder.AddIfNotMissing(v56);
            paramsBuilder.AddIfNotMissing(v57);
            paramsBuilder.AddIfNotMissing(v58);
            paramsBuilder.AddIfNotMissing(v59);
            paramsBuilder.AddIfNotMissing(v60);
            paramsBuilder.AddIfNotMissing(v61);
            paramsBuilder.AddIfNotMissing(v62);
            paramsBuilder.AddIfNotMissing(v63);
            paramsBuilder.AddIfNotMissing(v64);

            return paramsBuilder.Values.ToArray();
        }

        [ExcelFunction(Name = DrTextSplit, Description = "Get values from a cell with a separator ','", IsHidden = false)]
        public static object[] DrTextSplitFun(object v1)
        {
            var paramsBuilder = new ExcelParamsBuilder();
            // The only separator passed is ','; every other character, semicolons included, stays
            // inside the pieces.
            paramsBuilder.AddIfNotMissingArray(v1, new[] { ',' });

            return paramsBuilder.Values.ToArray();
        }

        /// <summary>
        /// Returns DataProcessingExtensions.Null when param1 equals one of four actuals labels
        /// under CmpNoCase, and returns param2 unchanged for any other label.
        /// </summary>
        [ExcelFunction(Name = ForecastHelperFunction, Description = "Get value of the forecast tag", IsHidden = true)]
        public static string DrForecast(string param1, string param2)
        {
            var nullString = DataProcessingExtensions.Null;

            if (param1.CmpNoCase("Actuals")
                || param1.CmpNoCase("Actual")
                || param1.CmpNoCase("ACT")
                || param1.CmpNoCase("Act."))
            {
                return nullString;
            }

            return param2;
        }

        /// <summary>
        /// Returns its argument and overwrites _lastFnNameResult with it, so the field holds
        /// whichever DR.FNNAME call Excel evaluated last.
        /// </summary>
        [ExcelFunction(Name = FnGetName, Description = "Return the Talvezo function name in the call chain", IsHidden = true)]
        public static string DrFnName(string param1)
        {
            _lastFnNameResult = param1;
            return param1;
        }

        /// <summary>
        /// Passes the three arguments unchanged to
        /// CustomFunctions.GraphicHighlight.IsForGraphicalHighlight.
        /// </summary>
        [ExcelFunction(Name = IsGraphicalHighlightFunction, Description = "Is the cell among the drilled cells of its file and sheet", IsHidden = true)]
        public static bool DrIsGraphicalHighlight(string file, string sheet, string address) =>
            CustomFunctions.GraphicHighlight.IsForGraphicalHighlight(file, sheet, address);

        /// <summary>
        /// These three wrappers return null when ControlObjects or CallerInfoProvider is null.
        /// Their callers here turn that null into a default with ?? or a null check.
        /// </summary>
        public static object TryGetCachedValue(object defaultValue) => ControlObjects?.CallerInfoProvider?.TryGetCachedValue(defaultValue);
        public static string TryGetCallingFileName() => ControlObjects?.CallerInfoProvider?.TryGetCallingFileName();
        public static string TryGetCallingFileName(string queryId) => ControlObjects?.CallerInfoProvider?.TryGetCallingFileName(queryId);

        /// <summary>
        /// The token for the cell's setup error, or null when the cell isn't in currency-missing
        /// state.
        /// </summary>
        public static string CurrencyMissingCellValueOrNull(Widget widget)
        {
            // A null widget is treated as not in error.
            if (widget == null || !widget.HasCurrencyMissingError) return null;
            return CurrencyMissingCellToken;
        }

        /// <summary>
        /// The #N/A sentinel for a load-failed widget's body cell, or null. Metric calls,
        /// metric widgets and recovered queries are excluded.
        /// </summary>
        internal static object FetchFailedCellValueOrNull(Widget widget, bool isMetricCall = false, string loadedCellClientKey = null)
        {
            // Returns null, meaning no override, for metric calls, a null widget, a widget without
            // a fetch error, a metric widget, or when loadedCellClientKey names a query in
            // RecoveredQueries. DrFnInternal passes the UDFCntx params key here, so a cell whose
            // own query came back keeps its value while the rest of the failed widget shows #N/A.
            if (isMetricCall || widget == null || !widget.HasFetchError || widget.Kind == WidgetKind.Metric
                || (loadedCellClientKey != null && widget.RecoveredQueries.ContainsKey(loadedCellClientKey)))
            {
                return null;
            }
            return ExcelError.ExcelErrorNA;
        }

        /// <summary>
        /// Shared body of every data and window function and, with isMetricCall true, of the metric
        /// ones. It checks the cache and the call's validity, resets the UDFCntx call state, builds
        /// the key slots with CalculateKey, reads one value per slot, and records queries,
        /// drill-down data and reference errors. It then picks the result in a fixed order:
        /// currency token, fetch-failure #N/A, #N/A from any slot, the widget's CalcValue, the last
        /// server error, and finally the missing value or 0.
        /// </summary>
        private static object DrFnInternal(FunctionCallParams fcp, bool isMetricCall = false)
        {
            // The default result is a boxed int 0, used by the early exits below.
            int failed = 0;
            // Evaluate mode skips the cache so a drill-down evaluation runs the full path and
            // reaches ProcessEvaluateMode.
            if (fcp.ShouldReturnCachedValue && !UDFCntx._evaluateMode)
            {
                return TryGetCachedValue(failed) ?? failed;
            }

            // No widget key, as with an unrecognised first argument, gives 0.
            if (fcp.WidgetKey.IsNullOrWhiteSpace())
            {
                return failed;
            }

            // DR.GET and the window functions return 0 for metric widgets; only DrMetricInternal
            // passes isMetricCall true.
            if (fcp.Kind == WidgetKind.Metric && !isMetricCall)
            {
                return failed;
            }

            // Placeholder cells short-circuit to #N/A before any lookup.
            if (fcp.CallError == FunctionCallError.PLACEHOLDER_NOT_REPLACED)
            {
                // Reported with the PLACEHOLDER_NOT_REPLACED code, which ReportCellError maps to a
                // MetricPlaceholderSlot error keyed on widget key and code.
                ReportCellError(fcp, "PLACEHOLDER_NOT_REPLACED");
                return ExcelError.ExcelErrorNA;
            }

            // Counts this calculation against the widget's schema id in the file's last refresh
            // summary, and records the aggregation only when TryAddCalculationCount accepts the
            // count. ControlObjects and PerformanceManager are dereferenced directly here.
            var summaryData = ControlObjects.PerformanceManager.GetLastSummary(fcp.FileName)?.Refresh?.FunctionRefreshSummary;
            if (summaryData != null && fcp.Widget != null)
            {
                var funcPerf = summaryData.GetById(fcp.Widget.SchemaId);
                if (funcPerf != null && funcPerf.TryAddCalculationCount())
                {
                    funcPerf.AggType = fcp.AggType;
                }
            }

            // Clears the previous call's parameters before this call's widget and aggregation are
            // stored in UDFCntx.
            UDFCntx.ClearCallParams();
            if (UDFCntx._enableWidgetLogging)
            {
                // Keys are added once each, giving the set of widgets touched while logging is on.
                UDFCntx._activeWidgetKeys.AddIfNotExists(fcp.WidgetKey);
            }

            // Set before the empty-data exit, so even a call that returns 0 there leaves its
            // widget and aggregation in UDFCntx.
            UDFCntx._widget = fcp.Widget;
            UDFCntx._aggType = fcp.AggType;
            UDFCntx._validReturnObjects.Clear();
            if (UDFCntx._returnEmptyData)
                return 0;

            // Any parameter value equal to 'No data available' ends the call with 0 before key
            // building and fetching.
            if (HasNoDataAvailableParam(fcp))
            {
                return 0;
            }

            // Fills UDFCntx._valuesIndex and _totalSplittedIndex, which the loop below iterates.
            CalculateKey(fcp);

            // Set here and read again after the lookup loop; the query-building and drill-down
            // branches below run only when it is false at that point.
            UDFCntx._hasLastParam = true;

            // Result flags: isMissing and isError keep the last missing or server-error slot
            // value, isMissingFetchError marks any #N/A slot, and isMissingFetchResult records
            // whether every slot reported its fetch as done.
            var functionResult = (object)0;
            object functionError = "Function error";
            var isMissing = false;
            var isError = false;
            var isMissingFetchError = false;
            var isMissingFetchResult = false;
            var fetchDone = new List<bool>();

            // One lookup per key slot; each slot's value is classified by the checks below, and
            // each slot also reports whether its fetch is done.
            for (int i = 0; i < UDFCntx._totalSplittedIndex; i++)
            {
                var newFunctionValue = UDFCntx.GetNewFunctionValueOrAddMissingV2(i, out var doneFetch);

                // A single #N/A slot makes the whole cell #N/A later, unless the currency or
                // fetch-failure override returns first.
                if (newFunctionValue is ExcelError && (ExcelError)newFunctionValue == ExcelError.ExcelErrorNA)
                    isMissingFetchError = true;

                // If several slots fail, the last server error seen wins.
                if (DrFunctionsHelper.IsServerError(newFunctionValue))
                {
                    isError = true;
                    functionError = newFunctionValue;
                }

                // With _returnZeroOnMissingField set, missing slots are not flagged, so the
                // widget's CalcValue still runs over them.
                if (!UDFCntx._returnZeroOnMissingField && DrFunctionsHelper.IsMissing(newFunctionValue))
                {
                    isMissing = true;
                    functionResult = newFunctionValue;
                }

                // Every slot value, errors included, is kept for CalcValue in slot order.
                UDFCntx._validReturnObjects.Add(newFunctionValue);
                fetchDone.Add(doneFetch);
            }

            // All over an empty list is true, so a call with no key slots counts as fully fetched.
            isMissingFetchResult = fetchDone.All(v => v);

            // Query definitions are rebuilt from the parameters when no last parameter is set, or
            // in evaluate mode.
            if (!UDFCntx._hasLastParam || UDFCntx._evaluateMode)
                FunctionDataQueries.BuildFromParameters(fcp);

            // Drill-down parameters, or a missing-function error when there is no widget, are
            // recorded only in the no-last-parameter case.
            if (!UDFCntx._hasLastParam)
                AddDrillDownParams(fcp);

            // Reference errors and evaluate-mode capture run on every path that gets this far,
            // before the result is chosen.
            AddReferencesErrors(fcp);
            ProcessEvaluateMode(fcp);

            // Reports the calling cell to the dynamic-range data along with whether all its slots
            // were fetched.
            ControlObjects.DynamicRangesData.UpdateDrFunctionCellsData(fcp.Cell, isMissingFetchResult);
            var unsupportedCurrency = CurrencyMissingCellValueOrNull(UDFCntx._widget);
            if (unsupportedCurrency != null)
            {
                return unsupportedCurrency;
            }

            // The params key is passed only when a last parameter exists, so RecoveredQueries can
            // match this cell's own query.
            var fetchFailedValue = FetchFailedCellValueOrNull(UDFCntx._widget, isMetricCall,
                UDFCntx._hasLastParam ? UDFCntx._paramsIndex.ToString() : null);
            if (fetchFailedValue != null)
            {
                return fetchFailedValue;
            }

            if (isMissingFetchError)
            {
                return ExcelError.ExcelErrorNA;
            }

            // CalcValue combines all slot values only when a widget is present and no slot was
            // missing or a server error.
            if (UDFCntx._hasLastParam && UDFCntx._widget != null && !isMissing && !isError)
            {
                return UDFCntx._widget.CalcValue(UDFCntx._validReturnObjects);
            }

            if (isError)
            {
                return functionError;
            }

            // Either the last missing slot value or the boxed 0 set at the start.
            return functionResult;
        }

        /// <summary>
        /// Walks parameter pairs until the first null name, comparing each string value with 'No
        /// data available' ignoring case; non-string values never match. With names Region, Year,
        /// null and a first value of 'NO DATA AVAILABLE', it returns true at index 0.
        /// </summary>
        private static bool HasNoDataAvailableParam(FunctionCallParams fcp)
        {
            for (var i = 0; i < fcp.ParamValues.Length; i++)
            {
                if (fcp.ParamNames[i] == null) break;
                if (string.Equals(fcp.ParamValues[i] as string, "No data available",
                        StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Acts only in evaluate mode and only for the cell equal to
        /// UDFCntx._targetDrillDownAddress, compared with plain string ==, so case matters. It
        /// records this call's structured query parameters under the widget's KeyAndType and the
        /// call's aggregation, creating both dictionary levels on first use. It then adds a test
        /// data query keyed by the current params index.
        /// </summary>
        private static void ProcessEvaluateMode(FunctionCallParams fcp)
        {
            if (!UDFCntx._evaluateMode) return;

            if (UDFCntx._widget != null)
            {
                var cellRef = fcp.Cell;
                if (cellRef == UDFCntx._targetDrillDownAddress)
                {
                    LogHelper.Info($"Drill down - Add cell - {cellRef}");
                    var uniqueKey = UDFCntx._widget.KeyAndType;
                    if (!UDFCntx._effectedWidgetCalls.ContainsKey(uniqueKey))
                    {
                        UDFCntx._effectedWidgetCalls[uniqueKey] = new WidgetResultList(uniqueKey);
                    }
                    if (!UDFCntx._effectedWidgetCalls[uniqueKey].ParamsLists.ContainsKey(fcp.AggType))
                    {
                        UDFCntx._effectedWidgetCalls[uniqueKey].ParamsLists.Add(fcp.AggType, new WidgetResultList(uniqueKey));
                    }
                    UDFCntx._effectedWidgetCalls[uniqueKey].ParamsLists[fcp.AggType].Add(new WidgetResult(fcp.StructuresQueryParams));
                    UDFCntx._widget.TestDataQueries.AddFromParams(UDFCntx._paramsIndex.ToString(), fcp.StructuresQueryParams, cellRef, fcp.AggType);
                }
            }
            else
            {
                // Logs a warning and records nothing when the widget is missing.
                LogHelper.Warn($"Widget {fcp.WidgetKey} not found for drill down.");
            }
        }

        /// <summary>
        /// Publishes one InvalidReference error per index in IndexWithErrors, all on the calling
        /// cell, with severity None and that index's error text. Nothing is published when there
        /// are no such indexes, no widget, or ShowEmptyCellsDataErrors is off. DataErrorsTester is
        /// read without ?. here.
        /// </summary>
        private static void AddReferencesErrors(FunctionCallParams fcp)
        {
            if (fcp.IndexWithErrors.Count <= 0) return;
            if (UDFCntx._widget == null) return;
            if (!fcp.ShowEmptyCellsDataErrors) return;

            var allRefErrorsCell = fcp.Cell;
            foreach (var key in fcp.IndexWithErrors)
            {
                ControlObjects?.DataErrorsAPI?.Add(new DataError(DataErrorType.InvalidReference, fcp.FileName, fcp.WidgetKey, "", allRefErrorsCell, fcp.Errors[key])
                {
                    Severity = DataErrorSeverity.None,
                    Resolver = ControlObjects.DataErrorsTester.GetByName("InvalidExcelReference"),
                });
            }
        }

        /// <summary>
        /// With a widget, adds a request data query for the current params key unless that key
        /// already has a client error. Without one, the two guards below decide whether the cell is
        /// captured for recovery and whether a MissingFunction error is published.
        /// </summary>
        private static void AddDrillDownParams(FunctionCallParams functionCallParams)
        {
            if (UDFCntx._widget != null)
            {
                var key = UDFCntx._paramsIndex.ToString();
                if (!UDFCntx._widget.NewFunctionClientErrors.ContainsKey(key))
                {
                    UDFCntx._widget.RequestDataQueries.AddFromParams(UDFCntx._paramsIndex.ToString(), functionCallParams.StructuresQueryParams, functionCallParams.Cell, functionCallParams.AggType);
                }
            }
            else
            {
                // Capture for recovery only in modes that will retry via _returnZeroOnMissingField (back-edge or widget-not-found)
                if (UDFCntx._returnZeroOnMissingField
                    && !string.IsNullOrEmpty(functionCallParams.WidgetKey)
                    && !string.IsNullOrEmpty(functionCallParams.Cell))
                {
                    // GetOrAdd makes the per-file map on first use. TryAdd keeps the first cell
                    // seen for a widget key and ignores later cells with the same key.
                    UDFCntx._capturedDeletedCells
                        .GetOrAdd(functionCallParams.FileName, _ => new ConcurrentDictionary<string, string>())
                        .TryAdd(functionCallParams.WidgetKey, functionCallParams.Cell);
                }

                // Don't report an error on the bulk-read probe; the retry will catch it on real cells.
                if (UDFCntx._reportBulkFunctionErrors && !UDFCntx._returnZeroOnMissingField)
                {
                    // Published only when bulk-function errors are reported and the
                    // zero-on-missing probe mode is off.
                    ControlObjects?.DataErrorsAPI?.Add(new DataError(DataErrorType.MissingFunction, functionCallParams.FileName, functionCallParams.WidgetKey, "", functionCallParams.Cell)
                    {
                        Resolver = ControlObjects.DataErrorsTester.GetByName("MissingFunction"),
                    });
                }
            }
        }

        //window functions
        [ExcelFunction(Name = YTDFunction, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFnYTD(
            string queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name, object p32Value)
        {
            // Every window entry point does the same two steps. Init fills the shared _fcp with
            // the query id, its AGG_* code, ControlObjects and all 32 name/value pairs, then
            // DrFnInternal computes the cell. IsThreadSafe = false keeps these calls off parallel
            // threads, which the shared _fcp and UDFCntx state require.
            _fcp.Init(queryId, AGG_YTD, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrFnInternal(_fcp);
        }

        [ExcelFunction(Name = MTDFunction, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFnMTD(
            string queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name,
            object p32Value)
        {
            // From here to DR.CUMULATIVE the entry points differ only in the AGG_* code handed to
            // Init.
            _fcp.Init(queryId, AGG_MTD, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrFnInternal(_fcp);
        }

        [ExcelFunction(Name = MTGFunction, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFnMTG(
            string queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name, object p32Value)
        {
            _fcp.Init(queryId, AGG_MTG, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrFnInternal(_fcp);
        }

        [ExcelFunction(Name = YTGFunction, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFnYTG(
            string queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name,
            object p32Value)
        {
            _fcp.Init(queryId, AGG_YTG, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrFnInternal(_fcp);
        }

        [ExcelFunction(Name = QTGFunction, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFnQTG(
            string queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name, object p32Value)
        {
            _fcp.Init(queryId, AGG_QTG, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrFnInternal(_fcp);
        }

        [ExcelFunction(Name = QTDFunction, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFnQTD(
            string queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name, object p32Value)
        {
            _fcp.Init(queryId, AGG_QTD, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrFnInternal(_fcp);
        }

        [ExcelFunction(Name = RollingMonthsFunction, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFnRollingMonths(
            string queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name,
            object p32Value)
        {
            // The rolling-months code is RM, not the function suffix.
            _fcp.Init(queryId, AGG_ROLLINGMONTH, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrFnInternal(_fcp);
        }

        [ExcelFunction(Name = CumulativeFunction, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFnCumulative(
            string queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name,
            object p32Value)
        {
            // The cumulative code is SA.
            _fcp.Init(queryId, AGG_CUMULATIVE, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrFnInternal(_fcp);
        }

        //DYNAMIC RANGE
        [ExcelFunction(Name = DataFunctionNew, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFn(
            string queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name,
            object p32Value)
        {
            // DR.GET uses DataProcessingExtensions.DefaultAgg instead of one of the AGG_* codes.
            _fcp.Init(queryId, DataProcessingExtensions.DefaultAgg, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrFnInternal(_fcp);
        }

        //METRIC
        [ExcelFunction(Name = MetricFunction, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFnMetric(
            object queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name, object p32Value)
        {
            // queryId is an object so a number, bool or error in the first argument reaches the
            // function. MetricQuery turns it into text for Init, and the cast as ExcelError? hands
            // an error value on separately, giving null for anything else.
            _fcp.Init(MetricQuery(queryId), DataProcessingExtensions.DefaultAgg, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrMetricInternal(_fcp, queryId as ExcelError?);
        }

        [ExcelFunction(Name = MetricMTDFunction, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFnMetricMTD(
            object queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name, object p32Value)
        {
            // The metric window entry points from here on differ only in the AGG_* code; each
            // passes any first-argument error to DrMetricInternal.
            _fcp.Init(MetricQuery(queryId), AGG_MTD, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrMetricInternal(_fcp, queryId as ExcelError?);
        }

        [ExcelFunction(Name = MetricQTDFunction, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFnMetricQTD(
            object queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name, object p32Value)
        {
            _fcp.Init(MetricQuery(queryId), AGG_QTD, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrMetricInternal(_fcp, queryId as ExcelError?);
        }

        [ExcelFunction(Name = MetricYTDFunction, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFnMetricYTD(
            object queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name, object p32Value)
        {
            _fcp.Init(MetricQuery(queryId), AGG_YTD, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrMetricInternal(_fcp, queryId as ExcelError?);
        }

        [ExcelFunction(Name = MetricRollingMonthsFunction, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFnMetricRollingMonths(
            object queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name, object p32Value)
        {
            _fcp.Init(MetricQuery(queryId), AGG_ROLLINGMONTH, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrMetricInternal(_fcp, queryId as ExcelError?);
        }

        [ExcelFunction(Name = MetricMTGFunction, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFnMetricMTG(
            object queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name, object p32Value)
        {
            _fcp.Init(MetricQuery(queryId), AGG_MTG, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrMetricInternal(_fcp, queryId as ExcelError?);
        }

        [ExcelFunction(Name = MetricQTGFunction, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFnMetricQTG(
            object queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name, object p32Value)
        {
            _fcp.Init(MetricQuery(queryId), AGG_QTG, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrMetricInternal(_fcp, queryId as ExcelError?);
        }

        [ExcelFunction(Name = MetricYTGFunction, IsMacroType = true, IsThreadSafe = false)]
        public static object DRFnMetricYTG(
            object queryId,
            string p1Name, object p1Value,
            string p2Name, object p2Value,
            string p3Name, object p3Value,
            string p4Name, object p4Value,
            string p5Name, object p5Value,
            string p6Name, object p6Value,
            string p7Name, object p7Value,
            string p8Name, object p8Value,
            string p9Name, object p9Value,
            string p10Name, object p10Value,
            string p11Name, object p11Value,
            string p12Name, object p12Value,
            string p13Name, object p13Value,
            string p14Name, object p14Value,
            string p15Name, object p15Value,
            string p16Name, object p16Value,
            string p17Name, object p17Value,
            string p18Name, object p18Value,
            string p19Name, object p19Value,
            string p20Name, object p20Value,
            string p21Name, object p21Value,
            string p22Name, object p22Value,
            string p23Name, object p23Value,
            string p24Name, object p24Value,
            string p25Name, object p25Value,
            string p26Name, object p26Value,
            string p27Name, object p27Value,
            string p28Name, object p28Value,
            string p29Name, object p29Value,
            string p30Name, object p30Value,
            string p31Name, object p31Value,
            string p32Name, object p32Value)
        {
            _fcp.Init(MetricQuery(queryId), AGG_YTG, ControlObjects, p1Name, p1Value, p2Name, p2Value, p3Name, p3Value, p4Name, p4Value, p5Name, p5Value, p6Name, p6Value, p7Name, p7Value, p8Name, p8Value, p9Name, p9Value, p10Name, p10Value, p11Name, p11Value, p12Name, p12Value, p13Name, p13Value, p14Name, p14Value, p15Name, p15Value, p16Name, p16Value, p17Name, p17Value, p18Name, p18Value, p19Name, p19Value, p20Name, p20Value, p21Name, p21Value, p22Name, p22Value, p23Name, p23Value, p24Name, p24Value, p25Name, p25Value, p26Name, p26Value, p27Name, p27Value, p28Name, p28Value, p29Name, p29Value, p30Name, p30Value, p31Name, p31Value, p32Name, p32Value);
            return DrMetricInternal(_fcp, queryId as ExcelError?);
        }

        /// <summary>
        /// Overload for callers without a first-argument error.
        /// </summary>
        internal static object DrMetricInternal(FunctionCallParams fcp)
        {
            return DrMetricInternal(fcp, null);
        }

        /// <summary>
        /// Metric calls pass through a fixed ladder of checks before DrFnInternal: feature flag and
        /// cache, first-argument errors, a non-metric name, a call or widget error code, and a
        /// missing widget. Each exit also updates the widgetless-cell record and the
        /// unreached-filter map so they match what the cell shows. After DrFnInternal, text results
        /// map to #N/A and a row error code is reported.
        /// </summary>
        internal static object DrMetricInternal(FunctionCallParams fcp, ExcelError? firstArgumentError)
        {
            if (firstArgumentError.HasValue && !ExcelExtensions.FeatureFlags.MetricFeatureFlags.IsExcelFunctionsEnabled)
            {
                // An error in the first argument with the flag off gives #VALUE!, before the cache
                // is consulted.
                return ExcelError.ExcelErrorValue;
            }

            if (fcp.ShouldReturnCachedValue && !UDFCntx._evaluateMode)
            {
                // The cache default here is #N/A rather than 0.
                return TryGetCachedValue(ExcelError.ExcelErrorNA) ?? ExcelError.ExcelErrorNA;
            }

            if (!ExcelExtensions.FeatureFlags.MetricFeatureFlags.IsExcelFunctionsEnabled)
            {
                // With the flag off the cell keeps its cached value when one exists, and shows
                // #NAME? otherwise.
                return TryGetCachedValue(ExcelError.ExcelErrorName) ?? ExcelError.ExcelErrorName;
            }

            // Any first-argument error except #NAME? is returned as is (#REF! stays #REF!), after
            // forgetting the cell's widgetless and unreached-filter records. #NAME? goes on to the
            // kind check and, if it fails there, is returned at the end of that branch.
            if (firstArgumentError.HasValue && firstArgumentError != ExcelError.ExcelErrorName)
            {
                ControlObjects?.WidgetlessMetricCells?.Forget(fcp.FileName, fcp.Cell);
                ForgetUnreachedFilters(fcp);
                return firstArgumentError.Value;
            }

            // A name that does not resolve to a metric is reported as NOT_A_METRIC, and the cell
            // is recorded in WidgetlessMetricCells.
            if (fcp.Kind != WidgetKind.Metric)
            {
                ReportCellError(fcp, "NOT_A_METRIC");
                ForgetUnreachedFilters(fcp);
                ControlObjects?.WidgetlessMetricCells?.Record(fcp.FileName, fcp.Cell);
                return firstArgumentError ?? ExcelError.ExcelErrorNA;
            }

            ControlObjects?.WidgetlessMetricCells?.Forget(fcp.FileName, fcp.Cell); // the name resolved now; stop looping

            // The call's own error code takes priority. Only without it is the widget's
            // MetricErrorCode used, and that error is then reported per metric, with no cell.
            var callErrorCode = MetricErrorCodeOf(fcp.CallError);
            var code = callErrorCode ?? fcp.Widget?.MetricErrorCode;
            if (code != null)
            {
                ReportCellError(fcp, code, callErrorCode == null);
                ForgetUnreachedFilters(fcp); // skip-rule 4: no FunctionDataQueries follows, so no BuildFromParameters prune
                return ExcelError.ExcelErrorNA;
            }
            // Kind is Metric but no widget was found: the cached value or #N/A.
            if (fcp.Widget == null)
            {
                ForgetUnreachedFilters(fcp);
                return TryGetCachedValue(ExcelError.ExcelErrorNA) ?? ExcelError.ExcelErrorNA;
            }

            // Clears the params key and row error code first, so the values read after
            // DrFnInternal belong to this call.
            UDFCntx._paramsIndex.Clear();
            UDFCntx._rowErrorCode = null;
            var result = DrFnInternal(fcp, true);

            // 'Function error' is DrFnInternal's default error text; it and 'Missing' become #N/A
            // for metric cells.
            if (result is string s && (s == "Missing" || s == "Function error"))
            {
                result = ExcelError.ExcelErrorNA;
            }
            // A #N/A result with a row error code set during DrFnInternal is reported under
            // RowEntryCode of that code.
            if (result is ExcelError el && el == ExcelError.ExcelErrorNA && UDFCntx._rowErrorCode != null)
            {
                ReportCellError(fcp, MetricErrorCatalog.RowEntryCode(UDFCntx._rowErrorCode));
            }

            // Recorded for every result that reaches here, errors included; only the pruned list
            // depends on the result.
            RecordUnreachedFilters(fcp, result);
            return result;
        }

        /// <summary>
        /// Converts the first argument to text. When that text does not parse as a metric name and
        /// the metric flag is on, the calling file is cached for that text through AddFileToCache.
        /// A non-null fn implies ControlObjects and CallerInfoProvider are non-null for the second
        /// call.
        /// </summary>
        private static string MetricQuery(object queryId)
        {
            var text = MetricQueryText(queryId);
            if (WidgetBaseInfo.ParseNameRangeValue(text, out _) != WidgetKind.Metric
                && ExcelExtensions.FeatureFlags.MetricFeatureFlags.IsExcelFunctionsEnabled)
            {
                var fn = ControlObjects?.CallerInfoProvider?.TryGetCallingFileName();
                if (fn != null) ControlObjects.CallerInfoProvider.AddFileToCache(text, fn);
            }
            return text;
        }

        /// <summary>
        /// Maps the raw argument to query text: strings as they are, doubles in the invariant
        /// culture (12.5 gives '12.5', 3 gives '3'), and bools as TRUE or FALSE. Anything else,
        /// errors and missing values included, becomes an empty string.
        /// </summary>
        internal static string MetricQueryText(object queryId) => queryId switch
        {
            string s => s,
            double d => d.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "TRUE" : "FALSE",
            _ => string.Empty,
        };

        // delete-detection: forget what the re-entrant path recorded
        private static void ForgetUnreachedFilters(FunctionCallParams fcp)
        {
            // Removes the cell's entry from the file's map; each ?. link lets a missing service or
            // map pass silently.
            ControlObjects?.UnreachedFilters?.For(fcp.FileName)?.Remove(fcp.Cell);
        }

        // the pruned filters are only looked up for a non-error result
        private static void RecordUnreachedFilters(FunctionCallParams fcp, object shown)
        {
            // Records the cell under the widget's KeyAndType and schema name, with the global
            // filters pruned for this call's params key. The pruned list is looked up only for a
            // non-error result and a non-empty key and stays null otherwise, but Record is still
            // called. Nothing is recorded without a widget or map.
            var widget = fcp.Widget;
            var map = ControlObjects?.UnreachedFilters?.For(fcp.FileName);
            if (widget == null || map == null) return;
            List<string> pruned = null;
            if (shown is not ExcelError && UDFCntx._paramsIndex.Length > 0)
            {
                widget.UnreachedGlobalFilters.TryGetValue(UDFCntx._paramsIndex.ToString(), out pruned);
            }
            map.Record(widget.KeyAndType, widget.SchemaName, fcp.Cell, pruned);
        }

        // the CallError is the structured truth; the widget's code is the fallback
        private static string MetricErrorCodeOf(FunctionCallError callError)
        {
            // Delegates to FunctionParamRules.MetricErrorCode.
            return FunctionParamRules.MetricErrorCode(callError);
        }

        // skip-rule 3: per-metric faults key on the widget alone
        private static void ReportCellError(FunctionCallParams fcp, string errorCode, bool perMetric = false)
        {
            // Looks the code up in MetricErrorCatalog and publishes one error keyed by widget key
            // plus code, such as W1_NOT_A_METRIC. For RANGE_NOT_SUPPORTED_IN_WINDOW the
            // aggregation is appended, such as W1_RANGE_NOT_SUPPORTED_IN_WINDOW_YTD, so each
            // window gets its own entry. A per-metric error carries no cell and uses the schema
            // name as subject; the window error uses the window's display name.
            var info = MetricErrorCatalog.Get(errorCode);
            var type = info.Code == "PLACEHOLDER_NOT_REPLACED"
                ? DataErrorType.MetricPlaceholderSlot : DataErrorType.UnresolvedMetric;
            var key = info.Code == "RANGE_NOT_SUPPORTED_IN_WINDOW"
                ? fcp.WidgetKey + "_" + info.Code + "_" + fcp.AggType
                : fcp.WidgetKey + "_" + info.Code;
            ControlObjects?.DataErrorsAPI?.Add(new DataError(type, fcp.FileName, key, "", perMetric ? null : fcp.Cell, info.Code)
            {
                Resolver = ControlObjects.DataErrorsTester?.GetByName(info.ResolverName),
                Subject = perMetric ? fcp.Widget?.SchemaName
                    : info.Code == "RANGE_NOT_SUPPORTED_IN_WINDOW" ? MetricErrorCatalog.WindowDisplayName(fcp.AggType) : null,
            });
        }

        /// <summary>
        /// Runs the data path with isMetricCall false.
        /// </summary>
        internal static object DrFnInternalForTests(FunctionCallParams fcp)
        {
            return DrFnInternal(fcp);
        }

        //KEY HELPERS
        private static void CalculateKey(FunctionCallParams functionCallParams)
        {
            // Rebuilds the key slots for one call. It clears the UDFCntx buffers, passes every
            // parameter pair to AppendParam (null names included), asks CartesianValueKeyCache for
            // the key strings split on NewFunctionHelpers.Sep, and copies one string into each
            // slot. EndBuildParams runs last, after every slot is filled.
            UDFCntx._valuesIndex.EmptyStrings();
            UDFCntx._paramsIndex.Clear();
            UDFCntx._splittedListBuilder.Clear();
            UDFCntx._totalSplittedIndex = 0;

            for (var i = 0; i < functionCallParams.ParamNames.Length; i++)
            {
                UDFCntx.AppendParam(functionCallParams.ParamNames[i], functionCallParams.ParamValues[i]);
            }
            // Cached entries survive across calls until ClearCache empties the cache.
            var splittedStrings = CartesianValueKeyCache.GetOrAddValueKeys(UDFCntx._splittedListBuilder, NewFunctionHelpers.Sep);

            // _totalSplittedIndex is the sole count; each slot up to it is created and filled
            // so reads there see this call's values.
            UDFCntx._totalSplittedIndex = splittedStrings.Length;
            for (int i = 0; i < splittedStrings.Length; i++)
            {
                UDFCntx._valuesIndex.GetOrCreateAt(i).Append(splittedStrings[i]);
            }

            UDFCntx.EndBuildParams();
        }

        //GLOBAL FILTER
        [ExcelFunction(Name = GlobalFilterFunctionOLD, IsMacroType = true, Description = "OLD -> use DR.GLOBALFILTER instead", IsHidden = true)]
        public static string DrGlobalFilterOLD(string widgetKey, string tableName, int filterId, string customName)
        {
            // Forwards unchanged to DrGlobalFilter.
            return DrGlobalFilter(widgetKey, tableName, filterId, customName);
        }

        [ExcelFunction(Name = GlobalFilterDateFunctionOLD, IsMacroType = true, Description = "OLD -> use DR.GLOBALFILTERDATE instead", IsHidden = true)]
        public static int DrGlobalFilterDateOLD(string widgetKey, string tableName, int filterId, string customName)
        {
            return DrGlobalFilterDate(widgetKey, tableName, filterId, customName);
        }

        [ExcelFunction(Name = GlobalFilterNameFunctionOLD, IsMacroType = true, Description = "OLD -> use DR.GLOBALFILTERNAME instead", IsHidden = true)]
        public static string DrGlobalFilterNameOLD(string widgetKey, string tableName, int filterId, string customName)
        {
            return DrGlobalFilterName(widgetKey, tableName, filterId, customName);
        }

        [ExcelFunction(Name = GlobalFilterFunction, IsMacroType = true, Description = "Get value of the global filter.", IsHidden = true)]
        public static string DrGlobalFilter(string widgetKey, string tableName, int filterId, string customName)
        {
            // Only filterId reaches the lookup.
            return DrGlobalFilterInternal(filterId, false);
        }

        [ExcelFunction(Name = GlobalFilterDateFunction, IsMacroType = true, Description = "Get value of the global date filter.", IsHidden = true)]
        public static int DrGlobalFilterDate(string widgetKey, string tableName, int filterId, string customName)
        {
            return DrGlobalFilterInternal(filterId, true).ToIntOrZero();
        }

        /// <summary>
        /// Looks the filter up in the calling file's global filter storage, with no cache branch. A
        /// missing filter gives 'Global filter not found', a partial selection its display text (a
        /// serial when isExcelDate is true), and an all-selected filter Filter.FILTER_ALL.
        /// ControlObjects and WP are dereferenced directly.
        /// </summary>
        private static string DrGlobalFilterInternal(int filterId, bool isExcelDate)
        {
            var fileName = TryGetCallingFileName();
            var filterValues = ControlObjects.WP.GlobalFilterStorage.For(fileName).FindById(filterId);
            if (filterValues == null)
            {
                return "Global filter not found";
            }

            if (!filterValues.IsAllSelected)
            {
                return filterValues.CreateDisplayString(isExcelDate);
            }

            return Filter.FILTER_ALL;
        }

        [ExcelFunction(Name = GlobalFilterNameFunction, IsMacroType = true, Description = "Get name value of the global filter.", IsHidden = true)]
        public static string DrGlobalFilterName(string widgetKey, string tableName, int filterId, string customName)
        {
            // Display name from the same storage; an entry without a Filter object counts as
            // missing.
            var fileName = TryGetCallingFileName();
            var filterValues = ControlObjects.WP.GlobalFilterStorage.For(fileName).FindById(filterId);
            if (filterValues?.Filter != null)
            {
                return filterValues.Filter.DisplayName;
            }

            return "Global filter not found";
        }

        //AI
        [ExcelFunction(Name = DrAIFunction, Description = "Execute AI analysis on data using natural language prompts. Processes the query and returns AI-generated insights based on the provided data ranges.", IsMacroType = true)]
        public static string DrAI(
            [ExcelArgument(Name = "[aiNamedRange]", Description = "Named range to store the AI query result (default: AI_PROMPT)")] string aiNamedRange,
            [ExcelArgument(Name = "prompt", Description = "AI prompt or question to process")] string prompt,
            [ExcelArgument(Name = "[data1]", Description = "Optional data range or value for analysis")] object data1 = null,
            [ExcelArgument(Name = "[data2]", Description = "Optional data range or value for analysis")] object data2 = null,
            [ExcelArgument(Name = "[data3]", Description = "Optional data range or value for analysis")] object data3 = null,
            [ExcelArgument(Name = "[data4]", Description = "Optional data range or value for analysis")] object data4 = null,
            [ExcelArgument(Name = "[data5]", Description = "Optional data range or value for analysis")] object data5 = null,
            [ExcelArgument(Name = "[data6]", Description = "Optional data range or value for analysis")] object data6 = null,
            [ExcelArgument(Name = "[data7]", Description = "Optional data range or value for analysis")] object data7 = null,
            [ExcelArgument(Name = "[data8]", Description = "Optional data range or value for analysis")] object data8 = null,
            [ExcelArgument(Name = "[data9]", Description = "Optional data range or value for analysis")] object data9 = null,
            [ExcelArgument(Name = "[data10]", Description = "Optional data range or value for analysis")] object data10 = null,
            [ExcelArgument(Name = "[data11]", Description = "Optional data range or value for analysis")] object data11 = null,
            [ExcelArgument(Name = "[data12]", Description = "Optional data range or value for analysis")] object data12 = null,
            [ExcelArgument(Name = "[data13]", Description = "Optional data range or value for analysis")] object data13 = null,
            [ExcelArgument(Name = "[data14]", Description = "Optional data range or value for analysis")] object data14 = null,
            [ExcelArgument(Name = "[data15]", Description = "Optional data range or value for analysis")] object data15 = null,
            [ExcelArgument(Name = "[data16]", Description = "Optional data range or value for analysis")] object data16 = null)
        {
            // No answer is computed here. The method validates its input and hashes the prompt
            // with its non-empty data into a query id. It then returns the stored answer for that
            // id, or stores a new AIQueryData with no answer and returns 'Need refresh.'. Any
            // exception is returned as 'Error: ' plus its message.
            try
            {
                // Check feature flag
                if (!UseAIFeatures)
                {
                    return "Error: DR.AI is not available in this version of the add-in.";
                }

                if (aiNamedRange.IsNullOrWhiteSpace())
                {
                    return "Error: Named range cannot be empty";
                }

                if (prompt.IsNullOrWhiteSpace())
                {
                    return "Error: Prompt cannot be empty";
                }

                // Convert data parameters to table strings
                var dataArray = new System.Collections.Generic.List<string>();
                // The 16 optional arguments in order; omitted ones arrive as ExcelMissing.
                var dataParams = new object[] { data1, data2, data3, data4, data5, data6, data7, data8,
                                               data9, data10, data11, data12, data13, data14, data15, data16 };

                foreach (var dataParam in dataParams)
                {
                    // Omitted and blank arguments, and those whose text is blank, are skipped, so
                    // adding an empty argument does not change the query id.
                    if (dataParam != null && dataParam != ExcelMissing.Value && dataParam != ExcelEmpty.Value)
                    {
                        var tableString = ConvertDataToTableString(dataParam);
                        if (!tableString.IsNullOrWhiteSpace())
                        {
                            dataArray.Add(tableString);
                        }
                    }
                }

                // Generate surrogate queryId from prompt and data hash
                var combinedStringForHash = prompt + "|" + string.Join("|", dataArray);
                // The hash input is the prompt followed by each table string, joined by '|'.
                // Prompt 'Sum' with tables 'a' and 'b' gives 'Sum|a|b', and 'Sum' with no data
                // gives 'Sum|', so an identical prompt and data map to the same id and reuse its
                // stored answer.
                var queryId = AIQueryData.GenerateQueryId(combinedStringForHash);

                // Get server data for storing the AI query
                var fileName = ControlObjects?.CallerInfoProvider?.TryGetCallingFileName();
                var cellAddress = ControlObjects?.CallerInfoProvider?.TryGetCallingCell();

                // Without a calling file there is nowhere to store the query.
                if (fileName.IsNullOrWhiteSpace())
                {
                    return "Error: Unable to determine file name";
                }

                var serverData = ControlObjects?.WP?.GetOrCreateServerData(fileName);
                if (serverData == null)
                {
                    return "Error: Unable to access server data";
                }

                // Check if query already exists
                if (serverData.AIQueries.ContainsKey(queryId))
                {
                    // An entry of another type is ignored here and overwritten by the new query
                    // below.
                    var existingQuery = serverData.AIQueries[queryId] as AIQueryData;
                    if (existingQuery != null)
                    {
                        // An answered query returns its answer; an unanswered one keeps waiting
                        // and is not stored again.
                        if (!existingQuery.Answer.IsNullOrWhiteSpace())
                        {
                            LogHelper.Info($"DR.AI returning cached answer for prompt hash={queryId.Substring(0, 8)}...");
                            return existingQuery.Answer;
                        }

                        LogHelper.Info($"DR.AI query exists but no answer yet for prompt hash={queryId.Substring(0, 8)}...");
                        return "Need refresh.";
                    }
                }

                // Store new query for async processing
                var aiQuery = new AIQueryData(combinedStringForHash)
                {
                    Prompt = prompt,
                    DataArray = dataArray.ToArray(),
                    CellAddress = cellAddress,
                    FileName = fileName,
                    Answer = null
                };

                // Stored under the id, replacing any entry already there.
                serverData.AIQueries[queryId] = aiQuery;

                var dataDescription = dataArray.Count == 0 ? "no data" : $"data objects={dataArray.Count}";
                // The log shows at most the first 50 characters of the prompt.
                LogHelper.Info($"DR.AI stored new query: Hash={queryId.Substring(0, 8)}..., Prompt={prompt.Substring(0, System.Math.Min(50, prompt.Length))}..., {dataDescription}, Timestamp={aiQuery.Timestamp:yyyy-MM-dd HH:mm:ss}");

                // Return processing indicator to the user - client should evaluate function
                return "Need refresh.";
            }
            catch (System.Exception ex)
            {
                LogHelper.Error($"DR.AI error: {ex.Message}", ex);
                // The message text becomes the cell value.
                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Converts various Excel data types to a tab-delimited table string
        /// </summary>
        /// <param name="data">Array, Range, or single value</param>
        /// <returns>TAB-separated representation of the data</returns>
        private static string ConvertDataToTableString(object data)
        {
            // Turns one argument into text. A 2D range becomes rows joined by line breaks with
            // cells separated by tabs, a 1D array one value per line, and anything else a single
            // value. A 2x2 range of 1, 2, 3, 4 gives 1 tab 2, a line break, then 3 tab 4. TrimEnd
            // drops the last line break and also trailing tabs from empty cells at the end of the
            // last row.
            if (data == null || data == ExcelMissing.Value || data == ExcelEmpty.Value)
            {
                return "";
            }

            try
            {
                // Handle 2D array (typical Excel range)
                if (data is object[,] array2D)
                {
                    var rows = array2D.GetLength(0);
                    var cols = array2D.GetLength(1);
                    var sb = new System.Text.StringBuilder();

                    for (int i = 0; i < rows; i++)
                    {
                        var rowValues = new string[cols];
                        for (int j = 0; j < cols; j++)
                        {
                            var cellValue = array2D[i, j];
                            rowValues[j] = ConvertCellValueToString(cellValue);
                        }
                        // AppendLine puts Environment.NewLine after each row.
                        sb.AppendLine(string.Join("\t", rowValues));
                    }
                    return sb.ToString().TrimEnd();
                }

                // Handle 1D array (single row or column)
                if (data is object[] array1D)
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var item in array1D)
                    {
                        sb.AppendLine(ConvertCellValueToString(item));
                    }
                    return sb.ToString().TrimEnd();
                }

                // Handle single cell value
                return ConvertCellValueToString(data);
            }
            catch (System.Exception ex)
            {
                LogHelper.Error($"Error converting data to table string: {ex.Message}", ex);
                // On any exception, falls back to the object's own ToString.
                return data?.ToString() ?? "";
            }
        }

        /// <summary>
        /// Converts a single cell value to string representation
        /// </summary>
        /// <param name="value">Cell value (could be any Excel type)</param>
        /// <returns>String representation of the value</returns>
        private static string ConvertCellValueToString(object value)
        {
            // Null, missing and empty cells give '', Excel errors give '#ERROR', and other values
            // use ToString, so doubles are formatted in the current culture.
            if (value == null || value == ExcelMissing.Value)
            {
                return "";
            }

            if (value == ExcelEmpty.Value)
            {
                return "";
            }

            if (value is ExcelError)
            {
                return "#ERROR";
            }

            // Convert to string representation
            return value.ToString();
        }

        //AI FORECAST
        [ExcelFunction(Name = DrAIForecastFunction, Description = "Generate AI-powered forecasts from historical data. Analyzes time series patterns and predicts future values using advanced machine learning algorithms.", IsHidden = false, IsMacroType = true)]
        public static object DrAIForcast(
            [ExcelArgument(Name = "[aiNamedRange]", Description = "Named range to store the forecast result (default: AI_FORECAST)")] string aiNamedRange,
            [ExcelArgument(Name = "inputArray", Description = "Historical data range with time series values for forecasting")] object[,] inputArray,
            [ExcelArgument(Name = "predictionCount", Description = "Number of future periods to forecast")] int predictionCount,
            [ExcelArgument(Name = "[method]", Description = "Forecasting method: ARIMA, LINEAR, EXPONENTIAL (default: ARIMA)")] string method = "ARIMA")
        {
            // Same storage pattern as DR.AI, with a status field. A completed entry with a result
            // array returns that array, 'calculating...' and 'error' return status texts, and any
            // other case, including a new id, stores a fresh AIForecastData with status
            // 'calculating...'. Validation exits return error texts, and a blank method falls back
            // to ARIMA.
            try
            {
                // Check feature flag
                if (!UseAIFeatures)
                {
                    return "Error: DR.AIFORECAST is not available in this version of the add-in.";
                }

                if (aiNamedRange.IsNullOrWhiteSpace())
                {
                    return "Error: Named range cannot be empty";
                }

                if (inputArray == null)
                {
                    return "Error: Input array cannot be null";
                }

                // Zero or negative counts are rejected before anything is stored.
                if (predictionCount <= 0)
                {
                    return "Error: Prediction count must be greater than 0";
                }

                if (method.IsNullOrWhiteSpace())
                {
                    method = "ARIMA";
                }

                // Row and column counts are used only in the log line.
                var rows = inputArray.GetLength(0);
                var cols = inputArray.GetLength(1);

                // Get server data for storing the AI query
                var fileName = ControlObjects?.CallerInfoProvider?.TryGetCallingFileName();
                var cellAddress = ControlObjects?.CallerInfoProvider?.TryGetCallingCell();

                if (fileName.IsNullOrWhiteSpace())
                {
                    return "Error: Unable to determine file name";
                }

                var serverData = ControlObjects?.WP?.GetOrCreateServerData(fileName);
                if (serverData == null)
                {
                    return "Error: Unable to access server data";
                }

                // Generate hash for this specific forecast request
                var dataHash = AIForecastData.GenerateDataHash(inputArray);
                var parametersHash = AIForecastData.GenerateParametersHash(predictionCount, method);
                // The id combines a hash of the input values with a hash of count and method, so
                // the same data with a different count is a separate query.
                var queryId = AIForecastData.GenerateQueryId(dataHash, parametersHash);

                // Check if query already exists
                if (serverData.AIForecastQueries.ContainsKey(queryId))
                {
                    var existingForecast = serverData.AIForecastQueries[queryId] as AIForecastData;
                    if (existingForecast != null)
                    {
                        // If already completed, return the cached result
                        if (existingForecast.Status == "completed" && existingForecast.ResultArray != null)
                        {
                            LogHelper.Info($"DR.AIForcast returning cached result for query hash={queryId.Substring(0, 8)}...");
                            // Returned as the array itself, so Excel shows it as a multi-cell
                            // result.
                            return existingForecast.ResultArray;
                        }

                        // If still calculating, return indicator
                        if (existingForecast.Status == "calculating...")
                        {
                            LogHelper.Info($"DR.AIForcast query exists but still calculating for hash={queryId.Substring(0, 8)}...");
                            return "calculating...";
                        }

                        // If error occurred, return error message
                        if (existingForecast.Status == "error")
                        {
                            LogHelper.Info($"DR.AIForcast query exists but has error for hash={queryId.Substring(0, 8)}...");
                            return "Error in processing";
                        }
                    }
                }

                // Store new forecast query for async processing
                var aiForecastQuery = new AIForecastData(aiNamedRange, inputArray, predictionCount, method)
                {
                    CellAddress = cellAddress,
                    FileName = fileName,
                    Status = "calculating...",
                    ResultArray = null
                };

                // Replaces any entry under this id, including one whose status matched none of the
                // checks above.
                serverData.AIForecastQueries[queryId] = aiForecastQuery;

                LogHelper.Info($"DR.AIForcast stored new query: Hash={queryId.Substring(0, 8)}..., NamedRange={aiNamedRange}, ArraySize={rows}x{cols}, Timestamp={aiForecastQuery.Timestamp:yyyy-MM-dd HH:mm:ss}");

                // Return processing indicator
                return "calculating...";
            }
            catch (System.Exception ex)
            {
                LogHelper.Error($"DR.AIForcast error: {ex.Message}", ex);
                // The message text becomes the cell value.
                return $"Error: {ex.Message}";
            }
        }
    }
}
