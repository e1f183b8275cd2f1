// Stand-in for Excel (Microsoft.Office.Interop.Excel): a table's AutoFilter (hides the data rows its criteria refuse) and
// Sort (orders the data rows by its fields).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlAutoFilterOperator { xlAnd = 1, xlOr = 2, xlFilterValues = 7 }
    public enum XlSortOrder { xlAscending = 1, xlDescending = 2 }

    public interface AutoFilter
    {
        Filters Filters { get; }
        void ShowAllData();
    }

    public interface Filters
    {
        int Count { get; }
        Filter this[int Index] { get; }
    }

    public interface Filter
    {
        bool On { get; }
        dynamic Criteria1 { get; }
        dynamic Criteria2 { get; }
        dynamic Operator { get; }
        int Count { get; }
    }

    public interface Sort
    {
        SortFields SortFields { get; }
        void Apply();
    }

    public interface SortFields
    {
        int Count { get; }
        SortField this[object Index] { get; }
        SortField Add(Range Key, object SortOn = null, object Order = null, object CustomOrder = null, object DataOption = null);
        void Clear();
    }

    public interface SortField
    {
        Range Key { get; }
        dynamic Order { get; }
    }

    /// <summary>The filters and sort fields of one table, by column (1-based within the table).</summary>
    public class TableFilterObject : AutoFilter, Sort
    {
        private readonly ListObjectObject _table;
        private readonly Dictionary<int, FilterObject> _filters = new Dictionary<int, FilterObject>();
        private readonly List<SortFieldObject> _sortFields = new List<SortFieldObject>();

        public TableFilterObject(ListObjectObject table) { _table = table; }

        private Rect Area => _table.Area.Rects[0];
        private WorksheetClass Sheet => _table.Area.Sheet;

        public Filters Filters => new FiltersObject(this);

        /// <summary>Sets (or with no criteria clears) the filter of a column and hides the rows the filters refuse.</summary>
        internal void SetFilter(int field, object criteria1, object op, object criteria2)
        {
            if (Com.Missing(criteria1) && Com.Missing(criteria2)) _filters.Remove(field);
            else _filters[field] = new FilterObject { On = true, Criteria1 = criteria1, Criteria2 = Com.Missing(criteria2) ? null : criteria2, Operator = Com.Missing(op) || Convert.ToInt32(op) == 0 ? (int)XlAutoFilterOperator.xlAnd : Convert.ToInt32(op) };
            Refilter();
        }

        public void ShowAllData()
        {
            _filters.Clear();
            Refilter();
        }

        private void Refilter()
        {
            for (int r = Area.R1 + 1; r <= Area.R2; r++)
            {
                bool visible = _filters.All(f => f.Value.Accepts(Sheet.Get(r, Area.C1 + f.Key - 1)?.Value));
                Sheet.SetLine('R', r, "Hidden", !visible);
            }
        }

        public SortFields SortFields => new SortFieldsObject(this);

        /// <summary>Orders the data rows by the fields (numbers before texts, empty cells last), keeping the order of equal rows.</summary>
        public void Apply()
        {
            var a = Area;
            var rows = Enumerable.Range(a.R1 + 1, a.Rows - 1)
                .Select(r => Enumerable.Range(a.C1, a.Columns).Select(c => Sheet.Get(r, c)).ToArray()).ToList();
            IOrderedEnumerable<CellData[]> sorted = null;
            foreach (var field in _sortFields)
            {
                int i = field.Key.Column - a.C1;
                Func<CellData[], object> key = row => row[i]?.Value;
                var comparer = Comparer<object>.Create(CompareValues);
                // Descending order also reverses the rank that puts empty cells last, so with
                // xlDescending the empty cells come first; Excel keeps blanks last in either
                // order.
                bool down = field.Order == (int)XlSortOrder.xlDescending;
                sorted = sorted == null ? (down ? rows.OrderByDescending(key, comparer) : rows.OrderBy(key, comparer))
                    : (down ? sorted.ThenByDescending(key, comparer) : sorted.ThenBy(key, comparer));
            }
            var result = (sorted ?? rows.OrderBy(r => 0)).ToList();
            for (int r = 0; r < result.Count; r++)
                for (int c = 0; c < a.Columns; c++)
                    if (result[r][c] == null) Sheet.CellMap.Remove((a.R1 + 1 + r, a.C1 + c));
                    else Sheet.CellMap[(a.R1 + 1 + r, a.C1 + c)] = result[r][c];
            Refilter();
        }

        private static int CompareValues(object x, object y)
        {
            // True and false rank with the numbers here and compare as 1 and 0, so true sorts
            // between 0.5 and 2; Excel sorts logical values after text.
            int Rank(object v) => v == null ? 2 : v is string ? 1 : 0;
            int byRank = Rank(x).CompareTo(Rank(y));
            if (byRank != 0 || x == null) return byRank;
            return x is string sx ? string.Compare(sx, (string)y, StringComparison.OrdinalIgnoreCase) : Convert.ToDouble(x).CompareTo(Convert.ToDouble(y));
        }

        public class FiltersObject : Filters
        {
            private readonly TableFilterObject _owner;
            public FiltersObject(TableFilterObject owner) { _owner = owner; }
            public int Count => _owner.Area.Columns;
            public Filter this[int Index] => _owner._filters.TryGetValue(Index, out var f) ? f : new FilterObject();
        }

        public class SortFieldsObject : SortFields
        {
            private readonly TableFilterObject _owner;
            public SortFieldsObject(TableFilterObject owner) { _owner = owner; }
            public int Count => _owner._sortFields.Count;
            public SortField this[object Index] => _owner._sortFields[Convert.ToInt32(Index) - 1];

            public SortField Add(Range Key, object SortOn = null, object Order = null, object CustomOrder = null, object DataOption = null)
            {
                // SortOn, CustomOrder and DataOption are ignored, so every field orders by cell
                // value; Excel can also order by cell colour, font colour or a custom list.
                var field = new SortFieldObject { Key = Key, Order = Com.Missing(Order) ? (int)XlSortOrder.xlAscending : Convert.ToInt32(Order) };
                _owner._sortFields.Add(field);
                return field;
            }

            public void Clear() => _owner._sortFields.Clear();
        }

        public class FilterObject : Filter
        {
            public bool On { get; set; }
            public dynamic Criteria1 { get; set; }
            public dynamic Criteria2 { get; set; }
            public dynamic Operator { get; set; } = (int)XlAutoFilterOperator.xlAnd;
            public int Count => Criteria2 == null ? 1 : 2;

            public bool Accepts(object value)
            {
                if ((int)Operator == (int)XlAutoFilterOperator.xlFilterValues)
                    return ((IEnumerable)Criteria1).Cast<object>().Any(c => Matches(value, "=" + c));
                bool first = Matches(value, Convert.ToString(Criteria1, CultureInfo.InvariantCulture));
                if (Criteria2 == null) return first;
                bool second = Matches(value, Convert.ToString(Criteria2, CultureInfo.InvariantCulture));
                return (int)Operator == (int)XlAutoFilterOperator.xlOr ? first || second : first && second;
            }

            /// <summary>One criterion: "=text" (wildcards * and ?), "<>text", "&gt;5", "&lt;=5"; a bare text is "=text".</summary>
            private static bool Matches(object value, string criterion)
            {
                var m = Regex.Match(criterion ?? "", "^(<>|>=|<=|=|>|<)?(.*)$", RegexOptions.Singleline);
                string op = m.Groups[1].Value, operand = m.Groups[2].Value;
                var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                if (op == ">" || op == "<" || op == ">=" || op == "<=")
                {
                    // A relational criterion refuses every cell that does not hold a double, so a
                    // text cell never passes ">m"; Excel's filter also compares text against such
                    // a criterion.
                    if (!double.TryParse(operand, NumberStyles.Float, CultureInfo.InvariantCulture, out var limit) || !(value is double d)) return false;
                    return op == ">" ? d > limit : op == "<" ? d < limit : op == ">=" ? d >= limit : d <= limit;
                }
                bool equal = Regex.IsMatch(text, "^" + Regex.Escape(operand).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
                return op == "<>" ? !equal : equal;
            }
        }

        public class SortFieldObject : SortField
        {
            public Range Key { get; set; }
            public dynamic Order { get; set; }
        }
    }
}
