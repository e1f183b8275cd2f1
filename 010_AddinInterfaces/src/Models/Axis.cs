/*
 * Describes one field of a widget's data, with the id, name, type and raw display format read
 * through data-contract serialization. It also carries run-time settings such as axis type,
 * parameter index and pivot flag. Values of the field are normalised for matching, turned into
 * index strings, and formatted for cells, where date values are read as Unix timestamps and become
 * OLE Automation dates or formatted strings. ColAxis and RowAxis build the workbook names for
 * column and row axes, and the list classes group axes, add a default axis when empty, and derive
 * signature strings from their members.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using SyncInterfaces.Interfaces;

namespace AddinInterfaces.Models
{
    [DataContract()]
    public class Axis: ISafeJsonValues
    {
        public Axis()
        {
        }

        /// <summary>
        /// Copies only the id, name and type from the value; every other member keeps its default.
        /// </summary>
        public Axis(Val v)
        {
            Id = v.Id;
            Name = v.Name;
            Type = v.Type;
        }

        /// <summary>
        /// Not serialized and assigned after loading; while it is unset, IsHidden gives false and
        /// Description gives null.
        /// </summary>
        [IgnoreDataMember]
        public TemplateField TemplateField { get; set; }
        public bool IsHidden
        {
            get
            {
                if (TemplateField == null) return false;
                return TemplateField.IsHidden;
            }
        }

        public string Description
        {
            get
            {
                if (TemplateField == null) return null;
                return TemplateField.Description;
            }
        }

        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "field")]
        public int Field { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        private string _format;

        /// <summary>
        /// The result is cached on the first non-null computation, so later changes to __Format or
        /// Type are not seen, and DoDecode must run before Format is first read. A blank raw format
        /// leaves the cache null and returns null.
        /// </summary>
        public string Format
        {
            get
            {
                if (_format != null || StringUtils.IsNullOrWhiteSpace(__Format)) return _format;

                // For date axes an upper-case "Y" or "D" in the raw format becomes "y" or "d", e.g.
                // "YYYY-MM-DD" gives "yyyy-MM-dd".
                if (Types.IsDate(Type))
                {
                    _format = __Format.Replace("Y", "y").Replace("D", "d");
                }
                else
                {
                    _format = __Format;
                }

                return _format;
            }
        }

        /// <summary>
        /// The raw format as received; Format derives the usable pattern from it.
        /// </summary>
        [DataMember(Name = "format")]
        public string __Format { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "sorting")]
        public Sorting Sorting { get; set; }

        /// <summary>
        /// Write-only: deserialization sets LetterCase from the "letter_case" string, and any value
        /// other than the four known names, including null, gives none.
        /// </summary>
        [DataMember(Name = "letter_case")]
        public string _LetterCaseRaw
        {
            set
            {
                switch (value)
                {
                    case "lowercase":
                        LetterCase = LetterCaseMethod.lowercase;
                        break;
                    case "uppercase":
                        LetterCase = LetterCaseMethod.uppercase;
                        break;
                    case "capitalize":
                        LetterCase = LetterCaseMethod.capitalize;
                        break;
                    case "proper":
                        LetterCase = LetterCaseMethod.proper;
                        break;
                    default:
                        LetterCase = LetterCaseMethod.none;
                        break;
                }
            }
        }

        [DataMember(Name = "trim")]
        public bool TrimAndNormalize { get; set; }

        private DataType _DataType;

        /// <summary>
        /// Derived from Type on first read and cached; while the type string maps to unspecified,
        /// it is parsed again on every read.
        /// </summary>
        public DataType DataType
        {
            get
            {
                if (_DataType == DataType.unspecified)
                {
                    _DataType = Types.FromString(Type);
                }

                return _DataType;
            }
        }


        /// <summary>
        /// A fixed en-US culture with user overrides off, so case conversion does not depend on the
        /// machine's settings.
        /// </summary>
        public static CultureInfo _cultureInfo = new CultureInfo("en-US", false);

        public LetterCaseMethod LetterCase { get; private set; }

        public AxisType AxisType { get; set; }
        public int FunctionParameterIndex { get; set; }
        //Represents the index of the column in the data table from the file
        public int DataTableColumnIndex { get; set; }

        public bool IsDefaultAxis { get; set; }
        public bool IsPivot { get; set; }

        /// <summary>
        /// Applies the configured letter case first, then trimming and space normalisation when
        /// TrimAndNormalize is set.
        /// </summary>
        public string NormalizeValueOld(string s)
        {
            switch (LetterCase)
            {
                case LetterCaseMethod.lowercase:
                    s = s.ToLower(_cultureInfo);
                    break;
                case LetterCaseMethod.uppercase:
                    s = s.ToUpper(_cultureInfo);
                    break;
                case LetterCaseMethod.capitalize:
                    s = StringUtils.Capitalize(s);
                    break;
                case LetterCaseMethod.proper:
                    s = StringUtils.ProperCase(s, _cultureInfo);
                    break;
            }

            if (TrimAndNormalize)
            {
                return StringUtils.GetTrimmedAndSpaceNormalizedValue(s);
            }

            return s;
        }

        /// <summary>
        /// Makes a value comparable by data type, ignoring LetterCase. Text, and numeric values
        /// holding the range separator, are lower-cased and trimmed when TrimAndNormalize is set.
        /// Other floats lose leading zeros, so "007.5" becomes "7.5", and integers are reparsed
        /// through ToLongOrZero and reprinted, so "0042" becomes "42". All other types pass through
        /// unchanged.
        /// </summary>
        public string NormalizeValue(string s)
        {
            //Do not convert string values if they are double ids; Workaround for selecting rows by primary key, where the key is a composed value using "__#__" as separator
            if ((DataType == DataType.Text || (DataType == DataType.Float || DataType == DataType.Integer) && s.Contains(NewFunctionHelpers.RangeSeparator)))
            {
                s = s.ToLower(_cultureInfo);
                if (TrimAndNormalize)
                {
                    return StringUtils.GetTrimmedAndSpaceNormalizedValue(s);
                }
            }
            else if (DataType == DataType.Float)
            {
                // A lone "0" is kept, so the value does not become empty.
                if (s != "0") s = s.TrimStart('0');
            }
            else if (DataType == DataType.Integer)
            {
                s = NumberUtils.ToLongOrZero(s).ToString();
            }

            return s;
        }

        /// <summary>
        /// HTML-decodes the name, raw format and sorting in place; the cached Format is not
        /// cleared, so this must come before Format is read.
        /// </summary>
        public void DoDecode()
        {
            Name = StringUtils.HtmlDecode(Name);
            __Format = StringUtils.HtmlDecode(__Format);

            Sorting?.DoDecode();
        }

        public void VerifyType()
        {
            if (Types.IsUnspecified(Type))
            {
                LogHelper.Error($"Unspecified type for field={Name}, id={Id}.");
            }
        }

        /// <summary>
        /// Total-row values and non-date axes come back unchanged; a non-blank date value is read
        /// as a Unix timestamp and returned as its OLE Automation date number in string form.
        /// </summary>
        public string ToIndex(string value)
        {
            //For total rows we want to keep the value as is
            if (value.IsDrTotalValue()) return value;

            if (Type == Types.DATE_TYPE)
            {
                if (value.IsBlankOrNull() == false)
                    return DateUtils
                        .UnixTimestampToUtcDateTime(NumberUtils.ToLongOrZero(value)).ToOADate().ToString();

                return value;
            }


            return value;
        }

        /// <summary>
        /// A custom format wins. Otherwise date axes use the current culture's short date pattern,
        /// number and float axes use "0.000", integer axes use "0", and everything else uses "@",
        /// the Excel text format.
        /// </summary>
        public string ValueFormat
        {
            get
            {
                if (!StringUtils.IsNullOrWhiteSpace(Format)) return Format;

                // if no custom format was set return default format by type
                if (Type == Types.DATE_TYPE)
                {
                    return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
                }
                if (Type == Types.NUMBER_TYPE || Type == Types.FLOAT_TYPE)
                {
                    return "0.000";
                }
                if (Type == Types.INTEGER_TYPE)
                {
                    return "0";
                }

                return "@";
            }
        }


        /// <summary>
        /// Null or DBNull gives null when formatNulls is false and DataProcessingExtensions.Null
        /// otherwise. Date values must be a Unix timestamp string and become an OLE Automation
        /// date, or a string in ValueFormat when dateAsFormattedString is set. Text is HTML-decoded
        /// and other types are returned as they are. A parse failure is logged and gives an empty
        /// string.
        /// </summary>
        public object FormatValueGetNumber(object value, bool dateAsFormattedString = false, bool formatNulls = true)
        {
            try
            {
                if (!formatNulls)
                {
                    if (value == null || value == DBNull.Value) return null;
                }
                
                if (value == null || value == DBNull.Value) return DataProcessingExtensions.Null;

                if (DataType == DataType.Date)
                {
                    var o = value.ToString();

                    // A blank date value is returned through ToStringValueOrDefault instead of
                    // being parsed.
                    if (StringUtils.IsNullOrWhiteSpace(o) || o.IsBlankOrNull()) return o.ToStringValueOrDefault();

                    if (dateAsFormattedString)
                        return DateUtils.UnixTimestampToUtcDateTime(long.Parse(o)).ToString(ValueFormat);

                    return DateUtils.UnixTimestampToUtcDateTime(long.Parse(o)).ToOADate();
                }
                
                if (DataType == DataType.Text)
                {
                    return StringUtils.HtmlDecode(value.ToString());
                }
                
                return value;

            }
            catch (Exception e)
            {
                e.LogExceptionWarn($"FormatValueGetNumber axis={Id} name={Name}");
            }


            return "";
        }

        /// <summary>
        /// The string form of FormatValueGetNumber; errors are logged and give an empty string.
        /// </summary>
        public string FormatValue(object value, bool dateAsFormattedString = false, bool formatNulls = true)
        {
            try
            {
                return Utils.ToStringOrNull(FormatValueGetNumber(value, dateAsFormattedString, formatNulls));
            }
            catch (Exception e)
            {
                e.LogExceptionWarn($"FormatValue axis={Id} name={Name}");
            }

            return "";
        }

        public Type ToType()
        {
            return Types.ToType(Type);
        }


        /// <summary>
        /// The base axis has no workbook name; ColAxis and RowAxis override this.
        /// </summary>
        public virtual string NamedRange(Widget widget)
        {
            return null;
        }

        /// <summary>
        /// Without a pivot override, the index is ignored and the plain name is used.
        /// </summary>
        public virtual string NamedRangePivot(Widget widget, int index)
        {
            return NamedRange(widget);
        }
    }

    [DataContract]
    public class AxisList : System.Collections.Generic.List<Axis>, ISafeJsonValues
    {
        public AxisList()
        {
        }

        public AxisList(System.Collections.Generic.IEnumerable<Axis> axisList) : base(axisList)
        {
        }

     
        public AxisList(int capacity) : base(capacity)
        {
        }

        public void DoDecode()
        {
            ForEach(t => { t.DoDecode(); });
        }

        /// <summary>
        /// Exact, case-sensitive name match; the first match wins, and null means no match or an
        /// empty list.
        /// </summary>
        public Axis GetByName(string name)
        {
            if (Count == 0) return null;
            return this.FirstOrDefault(a => a.Name == name);
        }
    }

    [DataContract]
    public class AxisDictionary : System.Collections.Generic.Dictionary<string, Axis>
    {
        public AxisDictionary()
        {
        }

        public AxisDictionary(System.Collections.Generic.Dictionary<string, Axis> dic) : base(dic)
        {
        }
    }

    [DataContract]
    public class ColAxis : Axis
    {
        /// <summary>
        /// The prefix of every column range name of a widget; for example, key "w1" gives
        /// "col_w1_".
        /// </summary>
        public static string ColNamedRange(string key)
        {
            return $"col_{key}_";
        }

        public static bool IsColNamedRange(string name)
        {
            return name.StartsWith("col_");
        }

        /// <summary>
        /// Returns the number after SUB_COLUMN_PREF only when exactly one "_piv_" followed by
        /// digits occurs in the name, so "col_w1_3_piv_2" gives 2. No match, or several matches,
        /// give null.
        /// </summary>
        public static int? GetPivotColIndex(string name)
        {
            if (name.IndexOf(SUB_COLUMN_PREF) == -1) return null;
            var r = System.Text.RegularExpressions.Regex.Matches(name, SUB_COLUMN_PREF + "([0-9]+)");
            if (r.Count != 1) return null;
            return NumberUtils.ToInt(r[0].Groups[1].Value, true);
        }

        /// <summary>
        /// The widget key plus the axis id; for example, key "w1" and id 3 give "col_w1_3".
        /// </summary>
        public override string NamedRange(Widget widget)
        {
            return $"{ColNamedRange(widget.Key)}{Id}";
        }

        /// <summary>
        /// For example, key "w1", id 3 and index 2 give "col_w1_3_piv_2", which GetPivotColIndex
        /// reads back as 2.
        /// </summary>
        public override string NamedRangePivot(Widget widget, int index)
        {
            return $"{ColNamedRange(widget.Key)}{Id}{SUB_COLUMN_PREF}{index}";
        }

        /// <summary>
        /// Static and mutable; the name builders and GetPivotColIndex all read it, so changing it
        /// changes both the names written and the names recognised.
        /// </summary>
        public static string SUB_COLUMN_PREF = "_piv_";
    }

    [DataContract]
    public class RowAxis : Axis
    {
        /// <summary>
        /// The row prefix, so key "w1" gives "row_w1_"; NamedRange appends the axis id.
        /// </summary>
        public static string RowNamedRange(string key)
        {
            return $"row_{key}_";
        }

        public static bool IsRowNamedRange(string name)
        {
            return name.StartsWith("row_");
        }

        public override string NamedRange(Widget widget)
        {
            return $"{RowNamedRange(widget.Key)}{Id}";
        }
    }

    public class RowsAxis : System.Collections.Generic.List<RowAxis>, ISchemaSignature
    {
        /// <summary>
        /// The first axis marked as default, or null if there is none.
        /// </summary>
        public Axis DefaultAxis => this.FirstOrDefault(j => j.IsDefaultAxis);

        /// <summary>
        /// Concatenates the id and name of each axis in list order, so (1,"Region") and (2,"Year")
        /// give "rows_1Region2Year"; reordering the list changes the signature.
        /// </summary>
        public string Signature => "rows_" + string.Join("", this.Select(a => $"{a.Id}{a.Name}"));

        /// <summary>
        /// Ensures at least one row axis: an empty list gets a text axis named "Rows" flagged as
        /// default.
        /// </summary>
        public void AddDefaultIfNeeded()
        {
            if (Count == 0)
            {
                Add(new RowAxis {AxisType = AxisType.row, Name = "Rows", IsDefaultAxis = true, Type = Types.TEXT_TYPE});
            }
        }
    }

    public class ColsAxis : System.Collections.Generic.List<ColAxis>, ISchemaSignature
    {
        public Axis DefaultAxis => this.FirstOrDefault(j => j.IsDefaultAxis);

        public string Signature => "cols_" + string.Join("", this.Select(a => $"{a.Id}{a.Name}"));

        /// <summary>
        /// The highest FunctionParameterIndex among pivot axes, or 0 when no axis is a pivot.
        /// </summary>
        public int MaxPivotIndex
        {
            get
            {
                var q = this.Where(b => b.IsPivot);
                if (!q.Any()) return 0;
                return q.Max(a => a.FunctionParameterIndex);
            }
        }

        public void AddDefaultIfNeeded()
        {
            if (Count == 0)
            {
                Add(new ColAxis {AxisType = AxisType.col, Name = "Cols", IsDefaultAxis = true, Type = Types.TEXT_TYPE});
            }
        }
    }

    public class ValuesAxis : System.Collections.Generic.List<Val>, ISchemaSignature
    {
        public string SelectedValueName { get; set; }

        /// <summary>
        /// Built from the selected value or the first one, so name "Sales" and id 4 give
        /// "val_Sales4"; it expects the list to hold such a value.
        /// </summary>
        public string Signature
        {
            get
            {
                var o = FirstOrSelectedValue();
                return $"val_{o.Name}{o.Id}";
            }
        }

        /// <summary>
        /// With SelectedValueName set, only a value with exactly that name is returned, otherwise
        /// null; without it, the first value is returned.
        /// </summary>
        public Val FirstOrSelectedValue()
        {
            if (SelectedValueName == null) return this.FirstOrDefault();
            return this.FirstOrDefault(a => a.Name == SelectedValueName);
        }

        /// <summary>
        /// Keeps at most one value per ParentId: older ones are removed and the new value goes to
        /// the end.
        /// </summary>
        public void AddOrUpdateUniqueByParent(Val v)
        {
            RemoveAll(a => a.ParentId == v.ParentId);
            Add(v);
        }

        public Val GetByParentId(int id)
        {
            return this.FirstOrDefault(a => a.ParentId == id);
        }

        public System.Collections.Generic.IEnumerable<string> AllNames => this.Select(a => a.Name);
        public System.Collections.Generic.List<int> AllIds => this.Select(a => a.Id).ToList();

        /// <summary>
        /// Matches on UniqueId, not on Id.
        /// </summary>
        public bool ContainsValueField(int fieldId)
        {
            return this.Any(f => f.UniqueId == fieldId);
        }

        public bool ContainsValueField(System.Collections.Generic.List<int> fieldIds)
        {
            return this.Any(f => fieldIds.Contains(f.UniqueId));
        }
    }
}
