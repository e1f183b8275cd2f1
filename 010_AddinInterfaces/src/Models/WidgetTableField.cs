/*
 * Describes one column of a widget table as sent by the server: field id, name, type, value and
 * pivot flag, plus a client-side column index, axis and table id. For pivot fields it formats the
 * value for Excel and for display through the schema axis. It also builds and parses the Excel
 * range names that tie a sheet range to a field: a column name from the table id and field id, and
 * a pivot name that adds either the value's Excel date or the result of Hash() on its text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using SyncInterfaces.Interfaces;
using ExcelExtensions;
using DotNetUtils;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class WidgetTableField : ISafeJsonValues
    {
        public static string FIELD_PIVOT_PREFIX = "dr_tbl_pvt_";
        public static string FIELD_COL_PREFIX = "dr_tbl_col_";
        public static int DR_ADDIN_FIELD_ID = 2147483646;
        public static int DR_SERVER_FIELD_ID = -1;

        public static HashSet<string> FIELDS_PREFIXES = new HashSet<string>() { FIELD_PIVOT_PREFIX, FIELD_COL_PREFIX };

        /// <summary>
        /// Pivot and column patterns capture two integers after the prefix, the table id and field
        /// id as NamedRange writes them; the pivot id forms add a third part, either exactly 40
        /// characters or 0 or five digits.
        /// </summary>
        private static string FIELD_PIVOT_REG_EX = $"^{FIELD_PIVOT_PREFIX}(\\d+)_(\\d+)";
        public static string FIELD_COL_REG_EX = $"^{FIELD_COL_PREFIX}(\\d+)_(\\d+)";
        public static string FIELD_PIVOT_ID_NON_DATE_REG_EX = $"^{FIELD_PIVOT_REG_EX}_(.{{40}})";
        public static string FIELD_PIVOT_ID_DATE_REG_EX = $"^{FIELD_PIVOT_REG_EX}_(0|\\d{{5}})";


        private DataType _DataType;
        public int ExTableId { get; set; }

        /// <summary>
        /// SERVER NAME!
        /// </summary>
		[DataMember(Name = "field")]
        public int Field { get; set; }

		[DataMember(Name = "field_name")]
        public string Name { get; set; }

		[DataMember(Name = "type")]
        public string __Type { private get; set; }

        /// <summary>
        /// Based on __Type
        /// </summary>
        public DataType DataType
        {
            get
            {
                // Parsed from __Type on first read and cached; a type that parses to Unknown is
                // parsed again on each read.
                if (_DataType == DataType.Unknown)
                {
                    _DataType = Types.FromString(__Type);
                }
                return _DataType;
            }
        }

        /// <summary>
        /// CLIENT NAME!
        /// </summary>
        public int ColumnIndex { get; set; }

		[DataMember(Name = "value")]
        public object Value { get; set; }

		[DataMember(Name = "is_pivot")]
        public bool IsPivot { get; set; }

        public Axis SchemaAxis { get; set; }

		[DataMember(Name = "value_ts")]
        public long ValueTs { get; set; }
		[DataMember(Name = "sorting")]
        public Sorting Sorting { get; set; }
		
        [DataMember(Name = "label_format")]
        public string __labelFormat { get; set; }

        public string LabelFormat
        {
            get
            {
                // Uses the server's format when it is not blank; a date field without one falls
                // back to the current culture's short date pattern, and any other field returns
                // the blank value as is.
                if (!string.IsNullOrWhiteSpace(__labelFormat))
                {
                    return __labelFormat;
                }
                if (DataType == DataType.Date)
                {
                    return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
                }
                return __labelFormat;
            }
        }

		[DataMember(Name = "values_format")]
        public string ValuesFormat { get; set; }

        public object ExcelValueFormat
        {
            get
            {
                // Pivot fields need SchemaAxis set, since their value is formatted through it.
                if (IsPivot)
                {
                    return SchemaAxis.FormatValue(Value);
                }
                return Value;
            }
        }

        public string DisplayFormat
        {
            get
            {
                if (IsPivot)
                {
                    return SchemaAxis.FormatValue(Value, dateAsFormattedString: true);
                }
                // Non-pivot fields need a non-null Value.
                return Value.ToString();
            }
        }

        public long ValueTsAsExcelDate
        {
            get
            {
                // Zero or negative timestamps give 0, which NamedRange then writes for date
                // pivots, as in dr_tbl_pvt_7_12_0.
                if (ValueTs <= 0)
                {
                    return 0;
                }
                return ValueTs.UnixTimestampToUtcExcelDate();
            }
        }

        public void DoDecode()
        {
            Name = Name.HtmlDecode();
            if (Value is string)
            {
                Value = Value.ToString().HtmlDecode();
            }
        }

        public int? NamedRangeField
        {
            get
            {
                var patterns = FIELD_COL_REG_EX;
                if (IsPivot)
                {
                    patterns = FIELD_PIVOT_REG_EX;
                }
                // Matches this field's own NamedRange and returns the second number, the Field for
                // names built here, so dr_tbl_col_7_12 gives 12; a negative table or field id
                // fails the digit pattern and gives null.
                var rangesMatch = NamedRange.TwoGroupMatchInt(patterns);
                if (rangesMatch != null)
                {
                    return rangesMatch.Item2;
                }
                return null;
            }
        }

        public string NamedRange
        {
            get
            {
                if (IsPivot)
                {
                    if (DataType == DataType.Date)
                    {
                        return $"{FIELD_PIVOT_PREFIX}{ExTableId}_{Field}_{ValueTsAsExcelDate}";
                    }
                    else
                    {
                        return $"{FIELD_PIVOT_PREFIX}{ExTableId}_{Field}_{Value.ToString().Hash()}";
                    }
                }
                return $"{FIELD_COL_PREFIX}{ExTableId}_{Field}";
            }
        }

        public int? NamedRangePivotValueDate
        {
            get
            {
                if (IsPivot)
                {
                    var rangeMatch = NamedRange.ThreeGroupMatchInt(FIELD_PIVOT_ID_DATE_REG_EX);
                    if (rangeMatch != null)
                    {
                        return rangeMatch.Item3;
                    }
                }
                return null;
            }
        }

        public string FindNamedRange(HashSet<string> namedRanges)
        {
            // Exact lookup under the set's comparer; returns the name found or null.
            if (namedRanges.Contains(NamedRange))
            {
                return NamedRange;
            }
            return null;
        }

        public static bool IsTableNamedRange(string namedRange)
        {
            // Tests containment anywhere in the name, not only at its start.
            if (namedRange.Contains(FIELD_PIVOT_PREFIX) || namedRange.Contains(FIELD_COL_PREFIX))
            {
                return true;
            }
            return false;
        }

        public static bool HasTableNamedRange(HashSet<string> namedRanges)
        {
            foreach (var range in namedRanges)
            {
                if (IsTableNamedRange(range))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
