namespace AddinInterfaces.Models.Widgets {
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using DotNetUtils;
    using Microsoft.Office.Interop.Excel;
    public class LoadInfo {
        public bool Success { get; set; }
    }

    public class WidgetBaseInfo : IWidget {
        public LoadInfo LoadInfo {
            get; private set;
        }
        public WidgetBaseInfo() { }
        public WidgetBaseInfo(string filePath, int id, int index) : this(filePath, id, index, false, false) { }
        public WidgetBaseInfo(string filePath, int id, int index, bool isFunction, bool isNewTable) {

            SchemaId = id;
            Index = index;
            FilePath = filePath;
            IsFunctionInfo = isFunction;
            IsNewTableInfo = isNewTable;
            InitLoadInfo();
        }
        public WidgetBaseInfo(string filePath, string key, bool isFunction, bool isNewTable) {
            // The key must contain exactly one "digits_digits" pair. With zero or several pairs,
            // SchemaId and Index stay 0. For example, "12_3" gives SchemaId 12 and Index 3.
            var matches = Regex.Matches(key, "([0-9]+)_([0-9]+)");
            if (matches.Count == 1) {
                SchemaId = matches[0].Groups[1].Value.ToIntOrZero();
                Index = matches[0].Groups[2].Value.ToIntOrZero();
            }
            IsFunctionInfo = isFunction;
            IsNewTableInfo = isNewTable;
            FilePath = filePath;
            InitLoadInfo();
        }
        public WidgetBaseInfo(string filePath, string key, Talvezo.DotNet.ServerModels.WidgetKind kind)
            : this(filePath, key, kind == Talvezo.DotNet.ServerModels.WidgetKind.Function || kind == Talvezo.DotNet.ServerModels.WidgetKind.Metric, kind == Talvezo.DotNet.ServerModels.WidgetKind.Table)
        {
            Kind = kind;
        }
        private static readonly Dictionary<string,int> _widgetsRegexResults = new Dictionary<string, int>(128);

        private Talvezo.DotNet.ServerModels.WidgetKind? _infoKind;

        /// <summary>The kind the info was made for: a function, a new table, or else a template table (unless set).</summary>
        public virtual Talvezo.DotNet.ServerModels.WidgetKind Kind
        {
            get => _infoKind ?? (IsFunctionInfo ? Talvezo.DotNet.ServerModels.WidgetKind.Function
                : IsNewTableInfo ? Talvezo.DotNet.ServerModels.WidgetKind.Table : Talvezo.DotNet.ServerModels.WidgetKind.TemplateTable);
            set => _infoKind = value;
        }

        /// <summary>
        /// Returns only the schema id, the first number of a single "a_b" pair, and 0 when the
        /// pattern is missing or repeated. Successful lookups are cached in a plain static
        /// Dictionary that is never cleared.
        /// </summary>
        public static int IdOrZeroFromKey(string key) {
            // Only hits are cached, so keys that fail are run through the regex on every call.
            if (_widgetsRegexResults.ContainsKey(key)) {
                return _widgetsRegexResults[key];
            }
            var matches = Regex.Matches(key, "([0-9]+)_([0-9]+)");
            if (matches.Count == 1) {
                var id = matches[0].Groups[1].Value.ToIntOrZero();
                _widgetsRegexResults.Add(key, id);
                return id;
            }

            return 0;
        }

        private static readonly Regex NameRangeValuePattern = new Regex(@"^=?""?widget_(?:(table|metric)_)?(\d+_\d+)_tt_\d+(?:[.,]\d+)?""?$", RegexOptions.IgnoreCase);

        /// <summary>
        /// The kind and key a control name's value holds: "widget_{key}_tt_{tick}" for a function,
        /// "widget_table_…" for a table and "widget_metric_…" for a metric; Unset for any other value.
        /// </summary>
        public static Talvezo.DotNet.ServerModels.WidgetKind ParseNameRangeValue(string value, out string key) {
            var match = value == null ? null : NameRangeValuePattern.Match(value.Trim());
            key = match != null && match.Success ? match.Groups[2].Value : null;
            if (key == null) return Talvezo.DotNet.ServerModels.WidgetKind.Unset;
            switch (match.Groups[1].Value.ToLowerInvariant()) {
                case "table": return Talvezo.DotNet.ServerModels.WidgetKind.Table;
                case "metric": return Talvezo.DotNet.ServerModels.WidgetKind.Metric;
                default: return Talvezo.DotNet.ServerModels.WidgetKind.Function;
            }
        }

        public static string GetWidgetKeyFromNameRangeFunctionValue(string name) {
            // Returns the "a_b" key from a name such as "widget_12_3_tt_5", which gives "12_3".
            // The result is an empty string when there is no match.
            return Regex.Match(name, "widget_(\\d+_\\d+)_tt_(\\d+)").Groups[1].Value;
        }

        public static string GetWidgetTableKeyFromNameRangeFunctionValue(string name) {
            // Same as above but for "widget_table_" names. A "widget_table_..." name does not
            // match the pattern in the method above, because "table" is not digits.
            return Regex.Match(name, "widget_table_(\\d+_\\d+)_tt_(\\d+)").Groups[1].Value;
        }

        public static string DR_SELECTOR_VALUE_NAMED_RANGE_FORMAT = "DR_SELECTOR_VALUE_{0}";
        public static string DATE_TAG_NAMED_RANGE = "DR_TAG_DATE";
        public static string FORECAST_TAG_NAMED_RANGE = "DR_TAG_FORECAST";
        public static string FORECAST_PREV_TAG_NAMED_RANGE = "DR_TAG_PREV_FORECAST";
        public static string DATE_TAG_NAMED_RANGE_EOMONTH = "DR_TAG_DATE_EOMONTH";
        public static string DATE_TAG_NAMED_RANGE_MONTH = "DR_TAG_DATE_MONTH";
        public static string DATE_TAG_NAMED_RANGE_SOMONTH = "DR_TAG_DATE_SOMONTH";
        public static string DATE_TAG_NAMED_RANGE_YEAR = "DR_TAG_DATE_YEAR";
        public static string USERNAME_NAMED_RANGE = "DR_USER_NAME";
        public static string DR_DATE_PICKER = "DR_DATE_PICKER";
        public static string DR_LAST_REFRESH_ALL = "DR_LAST_REFRESH_ALL";
        public static string DR_FILEBOX_NAME = "DR_FILEBOX_NAME";
        public static string DR_COLLECTION_PROCESS = "DR_COLLECTION_PROCESS";
        public static string DISABLE_SUBMIT_NAMED_RANGE = "DR_DISABLE_SUBMIT";

        /// <summary>
        /// Template for the named range that serves as a reference for a client defined widget.
        /// </summary>
        public static string CONTROL_NAMED_RANGE_TEMPLATE = "dr_control_";
        /// <summary>
        /// Replacement for <see cref="CONTROL_NAMED_RANGE_TEMPLATE"/> that identifies a named range with function name to be evaluated.
        /// </summary>
        public static string NEW_CONTROL_NAMED_RANGE_TEMPLATE = "widget_{0}_tt_{1}";
        /// <summary>
        /// Template for the named range that serves as a reference for a client defined table widget.
        /// </summary>
        public static string NEW_CONTROL_TABLE_NAMED_RANGE_TEMPLATE = "dr_control_table_";
        /// <summary>
        /// Named range template for start of a widget.
        /// </summary>
        public static string NAMED_RANGE_TEMPLATE = "dr_query_";
        /// <summary>
        /// Named range template for end of a widget.
        /// </summary>
        public static string END_NAMED_RANGE_TEMPLATE = "dr_end_query_";
        public static string DR_LIST_PREFIX = "dr_tbl_";

        /// <summary>
        /// Use to identify a table named range within new tool
        /// </summary>
        public static string NAMED_RANGE_TABLE_TEMPLATE = "dr_table_query_";
        /// <summary>
        /// Use to identify a table named range within new tool
        /// </summary>
        public static string END_NAMED_RANGE_TABLE_TEMPLATE = "dr_table_end_query_";

        public bool IsFunctionInfo {
            get; }
        public bool IsNewTableInfo {
            get;
        }
        public int SchemaId {
            get;
        }
        public int Index {
            get;
        }
        public virtual string SchemaName {
            get; 
        }

        public string FilePath { get; set; }

        /// <summary>
        /// Get the named range generated for this widget at creation/load time.
        /// </summary>
        public virtual string WidgetControlNamedRange {
            get {
                return GenerateWidgetControlNameRange(SchemaId, Index);
            }
        }
        /// <summary>
        /// Named range refers to the first cell of a widget.
        /// </summary>
        public string StartWidgetNamedRange {
            get {
                // Table widgets use a separate prefix, so their start and end names never clash
                // with those of ordinary widgets that share the same SchemaId and Index.
                if (IsNewTableInfo) {
                    return $"{NAMED_RANGE_TABLE_TEMPLATE}{SchemaId}_{Index}";
                }

                return $"{NAMED_RANGE_TEMPLATE}{SchemaId}_{Index}";
            }
        }

        /// <summary>
        /// Named range refers to the end of a widget.
        /// </summary>
        public string EndWidgetNamedRange {
            get
            {
                if (IsNewTableInfo)
                {
                    return $"{END_NAMED_RANGE_TABLE_TEMPLATE}{SchemaId}_{Index}";
                }

                return $"{END_NAMED_RANGE_TEMPLATE}{SchemaId}_{Index}";
            }
        }

        public static string GenerateWidgetTableControlNameRange(int id, int index) {
            return string.Format("{0}{1}_{2}", NEW_CONTROL_TABLE_NAMED_RANGE_TEMPLATE, id, index);
        }

        public static string GenerateWidgetControlNameRange(int id, int index) {
            return $"{CONTROL_NAMED_RANGE_TEMPLATE}{id}_{index}";
        }
        public static string GenerateWidgetControlNameRange(string key) {
            return $"{CONTROL_NAMED_RANGE_TEMPLATE}{key}";
        }

        public static bool IsControlNamedRange(string name) {
            // This is a substring test that ignores case, not a prefix test. "dr_control_" is also
            // contained in "dr_control_table_", so table control names match both entries.
            return name.ContainsAnyNoCase(new[] {
                CONTROL_NAMED_RANGE_TEMPLATE, 
                NEW_CONTROL_TABLE_NAMED_RANGE_TEMPLATE
            });
        }
        public static bool IsWidgetNamedRange(string name) {
            var contains = name.ContainsAnyNoCase(new[] {
                NAMED_RANGE_TEMPLATE,
                END_NAMED_RANGE_TEMPLATE, 
                NAMED_RANGE_TABLE_TEMPLATE, 
                END_NAMED_RANGE_TABLE_TEMPLATE
            });
            // A name counts as a widget name if it holds any start, end or control marker.
            return contains || IsControlNamedRange(name);
        }

        /// <summary>
        /// Builds the info from the first "a_b" pair in the name. GetKeyMatches returns null when
        /// no pair exists, so a marker name without digits gives null.
        /// </summary>
        public static WidgetBaseInfo TryCreateInfoFromNamedRange(string file, string name) {
            if (IsWidgetNamedRange(name) == false)
            {
                return null;
            }
            var matches = GetKeyMatches(name);
            if (matches == null)
            {
                return null;
            }

            // Any table marker in the name marks the widget as a table widget. Because of the
            // earlier check, this info is never a function info.
            var isNewTableInfo = name.ContainsAnyNoCase(new[]
            {
                NEW_CONTROL_TABLE_NAMED_RANGE_TEMPLATE, 
                NAMED_RANGE_TABLE_TEMPLATE,
                END_NAMED_RANGE_TABLE_TEMPLATE
            });

            return new WidgetBaseInfo(file,
                matches[0].Groups[1].Value.ToIntOrZero(), 
                matches[0].Groups[2].Value.ToIntOrZero(), 
                false,
                isNewTableInfo);
        }
        private static MatchCollection GetKeyMatches(string name) {
            // All "digits_digits" pairs are returned. Callers read only the first one.
            var matches = Regex.Matches(name, "([0-9]+)_([0-9]+)");
            if (matches.Count == 0) {
                return null;
            }

            return matches;
        }

        public static string TryGetKeyFromListName(string name) {
            // The prefix is removed wherever it appears, ignoring case. For example, "DR_TBL_12_3"
            // gives "12_3". Returns null when the prefix is absent.
            if (name.IndexNoCase(DR_LIST_PREFIX) <= -1) {
                return null;
            }

            return name.ReplaceCaseInsensitive(DR_LIST_PREFIX, "");
        }

        public static string TryGetKeyFromNamedRange(string name) {
            var matches = GetKeyMatches(name);
            if (matches != null)
            {
                // Only the first pair is used. For example, "dr_query_12_3" gives "12_3", which is
                // the same form that BuildWidgetKey produces.
                return matches[0].Groups[1].Value + "_" + matches[0].Groups[2].Value;
            }

            return null;
        }

        public string Key {
            get {
                return BuildWidgetKey(SchemaId, Index);
            }
        }

        public string KeyAndType {
            get {
                // Adds the table and function flags to the key, so the same schema and index can
                // give separate entries. For example, "12_3_True_False".
                return $"{Key}_{IsNewTableInfo}_{IsFunctionInfo}";
            }
        }
        
        /// <summary>
        /// Returns a key to identify this widget.
        /// </summary>
        public static string BuildWidgetKey(int schemaId, int index = 0) {
            // For example, schemaId 12 with the default index gives "12_0".
            return string.Format("{0}_{1}", schemaId, index);
        }

        private void InitLoadInfo() {
            LoadInfo = new LoadInfo {
                Success = true
            };
            
        }
    }
    /// <summary>
    /// Wrap up information for a widget located within a cached template.<br/>
    /// Used to create or load an instance of <see cref="Widget"/>.
    /// </summary>
    public class WidgetWrap : WidgetBaseInfo
    {

        public Widget Widget { get; set; }
        public string AggName { get; set; }
        public Range Cell { get; set; }
    }

    public class WidgetMissingItem {
        public Widget Widget { get; set; }
        public string Key { get; set; }
        public bool Table { get; set; }
        public int SchemaId { get; set; }
        public bool HasControlNamedRange { get; set; }
        public override string ToString() {
            var s = Table ? "Table " : "";
            // A widget without a control named range is still reported as missing, even when the
            // Widget object is present.
            if (Widget == null || HasControlNamedRange == false) {
                return s + Key + " (Missing)";
            }

            return $"{s}{Widget.Schema.Name} ({Widget.Schema.Id})";
        }
    }

    public class FlatDataCaseSensitive : Dictionary<string, object>
    {
        /// <summary>
        /// The class name says case-sensitive, but key lookups ignore case under the invariant
        /// culture. "Abc" and "ABC" are therefore the same key, and adding both throws.
        /// </summary>
        public FlatDataCaseSensitive() : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }
    }
}
