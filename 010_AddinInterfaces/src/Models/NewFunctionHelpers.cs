/*
 * Normalizes the name and value pairs passed to an Excel worksheet function before they are
 * matched against a widget schema. NormalizeParams walks the parallel ParamNames, ParamValues and
 * Errors arrays of a FunctionCallParams and rewrites each slot in place. Excel errors and empty
 * cells become null values with an error message, and square brackets are stripped from names. A
 * schema field of the same name then rewrites the value. Indexes whose error slot is non-null
 * afterwards are recorded in IndexWithErrors. The static strings name the date aggregation
 * parameters and the markers for missing, all and excluded values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using DotNetUtils;
using ExcelDna.Integration;
using SyncInterfaces.Interfaces;

namespace AddinInterfaces.Models
{
    public static class NewFunctionHelpers
    {
        public static string DateAggField = "DateAggField";
        public static string DateAggType = "DateAggType";
        public static string DateAggBy = "DateAggBy";
        public static string DateAggFunc = "DateAggFunc";
        public static string DateAggEndOfPeriod = "DateAggEndOfPeriod";
        public static string DateAggRM = "DateAggRM";
        public static string RangeSeparator = "__";
        public static string Sep = "_";

        public static string Missing = "Missing";
        /// <summary>
        /// Compared ignoring case, so "dateaggby" also counts as an aggregation parameter.
        /// </summary>
        public static HashSet<string> DateAggFields = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
        {
            DateAggField, DateAggType, DateAggBy, DateAggFunc, DateAggEndOfPeriod, DateAggRM
        };

        /// <summary>
        /// A double that truncates to ExcludedObjectVal counts, so any fractional part is ignored.
        /// Non-double inputs, including strings, never match.
        /// </summary>
        public static bool IsExcludeParam(object p)
        {
            if (p is double db)
            {
                return (long) db == ExcludedObjectVal;
            }

            return false;
        }

        public static long ZeroValue = 0;
        public static string AllValues = "*";
        public static long ExcludedObjectVal = -987654321000;


        /// <summary>
        /// ParamValues and Errors must be at least as long as ParamNames, since all three are
        /// indexed by the same i.
        /// </summary>
        public static void NormalizeParams(FunctionCallParams functionParams, WidgetSchema schema)
        {
            for (int i = 0; i < functionParams.ParamNames.Length; i++)
            {
                NormalizeParams(ref functionParams.ParamNames[i], ref functionParams.ParamValues[i],
                    ref functionParams.Errors[i], schema);
                if (functionParams.Errors[i] != null)
                {
                    functionParams.IndexWithErrors.Add(i);
                }
            }
        }

        /// <summary>
        /// An ExcelError becomes null with an error whatever the name. A missing or empty cell only
        /// counts as an error when the name is non-blank.
        /// </summary>
        private static void NormalizeParams(ref string param, ref object value, ref string err, WidgetSchema schema)
        {
            if (value is ExcelError)
            {
                value = null;
                err = "Param " + param + " - Invalid cell reference";
            }
            else if (!param.IsNullOrWhiteSpace())
            {
                if (value is ExcelMissing || value is ExcelEmpty)
                {
                    value = null;
                    err = "Param " + param + " - Empty cell value";
                }
            }

            // Null values, blank names or a missing schema stop here, but a non-blank name still
            // has its brackets stripped.
            if (value == null || param.IsNullOrWhiteSpace() || schema == null)
            {
                if (!param.IsNullOrWhiteSpace())
                {
                    param = NormalizeParamName(param);
                }

                return;
            }

            param = NormalizeParamName(param);

            // Each element is normalized on its own. Excluded elements become the all-values
            // marker, and elements normalized to null are dropped, so the result can be shorter
            // than the input.
            if (value is Array arr)
            {
                var objects = new List<object>();
                foreach (var t in arr)
                {
                    var s = t.ToString();
                    if (IsExcludeParam(t))
                    {
                        objects.Add(DataProcessingExtensions.DrAllValues);
                    }
                    else
                    {
                        object v = null;
                        DoNormalize(ref param, s, schema, ref v);
                        if (v != null) objects.Add(v);
                    }
                }

                value = objects.ToArray();
                return;
            }

            var strVal = value.ToString();
            // A single value equal to the all-values marker blanks both the name and the value.
            if (DataProcessingExtensions.DrAllValues == strVal)
            {
                param = String.Empty;
                value = String.Empty;
                return;
            }
            
            DoNormalize(ref param, strVal, schema, ref value);
        }

        /// <summary>
        /// For aggregation parameters, brackets are stripped from the value first, e.g. DateAggBy
        /// "[Month]" becomes "Month". A schema field with this name then overrides that by
        /// normalizing the raw text.
        /// </summary>
        private static void DoNormalize(ref string param, string strVal, WidgetSchema schema, ref object value)
        {
            if (strVal == null) return;
            var widgetField = schema.GetFunctionFieldByName(param);
            value = NormalizeParamValue(param, strVal);
            if (widgetField != null)
            {
                value = widgetField.NormalizeValue(strVal);
            }
        }

        /// <summary>
        /// Removes at most one leading "[" and one trailing "]", each on its own: "[Region]" and
        /// "[Region" both give "Region". Strings shorter than two characters pass unchanged.
        /// </summary>
        private static string NormalizeParamName(string s)
        {
            if (s.Length < 2)
                return s;
            if (s[0] == '[') s = s.Remove(0, 1);
            if (s[s.Length - 1] == ']') s = s.Remove(s.Length - 1, 1);
            return s;
        }

        private static string NormalizeParamValue(string name, string value)
        {
            if (!IsAggregationParam(name)) return value;
            return NormalizeParamName(value);
        }

        public static bool IsAggregationParam(string s)
        {
            return DateAggFields.Contains(s);
        }

        public static bool IsMissing(object s)
        {
            return s is string a && a == Missing;
        }

        /// <summary>
        /// True when the name itself is "*" or the value, read as a string, is "*".
        /// </summary>
        public static bool IsAnyTotalParam(string p, object v)
        {
            return p == AllValues || Utils.ToStringOrDefault(v, "") == AllValues;
        }
    }
}
