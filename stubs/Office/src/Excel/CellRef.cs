// Stand-in for Excel (Microsoft.Office.Interop.Excel): rectangles of cells and the A1 / R1C1 text that names them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>One area of a range: rows R1..R2, columns C1..C2 (1-based, inclusive).</summary>
    public struct Rect
    {
        public const int MaxRows = 1048576, MaxColumns = 16384;
        public int R1, C1, R2, C2;

        public Rect(int r1, int c1, int r2, int c2)
        {
            R1 = Math.Min(r1, r2); R2 = Math.Max(r1, r2); C1 = Math.Min(c1, c2); C2 = Math.Max(c1, c2);
            if (R1 < 1 || C1 < 1 || R2 > MaxRows || C2 > MaxColumns)
                throw Com.Error("The range lies outside the sheet.");
        }

        public int Rows => R2 - R1 + 1;
        public int Columns => C2 - C1 + 1;
        public bool WholeRows => C1 == 1 && C2 == MaxColumns;
        public bool WholeColumns => R1 == 1 && R2 == MaxRows;
        public bool Contains(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;

        public Rect? Intersect(Rect o)
        {
            int r1 = Math.Max(R1, o.R1), r2 = Math.Min(R2, o.R2), c1 = Math.Max(C1, o.C1), c2 = Math.Min(C2, o.C2);
            return r1 <= r2 && c1 <= c2 ? new Rect(r1, c1, r2, c2) : (Rect?)null;
        }

        public static string ColumnName(int c)
        {
            var s = "";
            for (; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
            return s;
        }

        public static int ColumnNumber(string letters)
        {
            int n = 0;
            foreach (var ch in letters.ToUpperInvariant()) n = n * 26 + ch - 'A' + 1;
            return n;
        }

        public string ToA1(bool rowAbs = true, bool colAbs = true)
        {
            string R(int r) => (rowAbs ? "$" : "") + r;
            string C(int c) => (colAbs ? "$" : "") + ColumnName(c);
            if (WholeColumns) return C(C1) + ":" + C(C2);
            if (WholeRows) return R(R1) + ":" + R(R2);
            var first = C(C1) + R(R1);
            return R1 == R2 && C1 == C2 ? first : first + ":" + C(C2) + R(R2);
        }

        public string ToR1C1()
        {
            var first = "R" + R1 + "C" + C1;
            return R1 == R2 && C1 == C2 ? first : first + ":R" + R2 + "C" + C2;
        }

        private static readonly Regex Cell = new Regex(@"^\$?([A-Za-z]{1,3})\$?(\d{1,7})$");
        private static readonly Regex Col = new Regex(@"^\$?([A-Za-z]{1,3})$");
        private static readonly Regex Row = new Regex(@"^\$?(\d{1,7})$");
        private static readonly Regex RC = new Regex(@"^R(\d{1,7})C(\d{1,5})$", RegexOptions.IgnoreCase);

        /// <summary>Parses one area ("A1", "$A$1:$B$2", "A:C", "3:4", "R1C1:R2C2"); null when it is no reference.</summary>
        public static Rect? Parse(string text)
        {
            var parts = text.Trim().Split(':');
            if (parts.Length > 2) return null;
            var a = parts[0];
            var b = parts.Length == 2 ? parts[1] : parts[0];
            Match m1, m2;
            if ((m1 = Cell.Match(a)).Success && (m2 = Cell.Match(b)).Success)
                return Make(int.Parse(m1.Groups[2].Value), ColumnNumber(m1.Groups[1].Value), int.Parse(m2.Groups[2].Value), ColumnNumber(m2.Groups[1].Value));
            if ((m1 = RC.Match(a)).Success && (m2 = RC.Match(b)).Success)
                return Make(int.Parse(m1.Groups[1].Value), int.Parse(m1.Groups[2].Value), int.Parse(m2.Groups[1].Value), int.Parse(m2.Groups[2].Value));
            if (parts.Length == 2 && (m1 = Col.Match(a)).Success && (m2 = Col.Match(b)).Success)
                return Make(1, ColumnNumber(m1.Groups[1].Value), MaxRows, ColumnNumber(m2.Groups[1].Value));
            if (parts.Length == 2 && (m1 = Row.Match(a)).Success && (m2 = Row.Match(b)).Success)
                return Make(int.Parse(m1.Groups[1].Value), 1, int.Parse(m2.Groups[1].Value), MaxColumns);
            return null;
        }

        private static Rect? Make(int r1, int c1, int r2, int c2)
            => r1 < 1 || c1 < 1 || r2 < 1 || c2 < 1 || r1 > MaxRows || r2 > MaxRows || c1 > MaxColumns || c2 > MaxColumns ? (Rect?)null : new Rect(r1, c1, r2, c2);
    }

    /// <summary>Reference text with an optional sheet ("'My Sheet'!$A$1:$B$2,Sheet2!C3") resolved in a workbook.</summary>
    public static class Reference
    {
        public static string Quote(string sheet)
            => Regex.IsMatch(sheet, @"^[A-Za-z_][A-Za-z0-9_.]*$") && Rect.Parse(sheet) == null ? sheet : "'" + sheet.Replace("'", "''") + "'";

        /// <summary>Splits at commas outside quotes.</summary>
        private static IEnumerable<string> Split(string text)
        {
            int start = 0; bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\'') quoted = !quoted;
                else if (text[i] == ',' && !quoted) { yield return text.Substring(start, i - start); start = i + 1; }
            }
            yield return text.Substring(start);
        }

        /// <summary>The range the text names, or null. A name of the workbook resolves too.</summary>
        public static RangeObject Resolve(string text, WorkbookClass wb, WorksheetClass defaultSheet)
        {
            if (text == null) return null;
            text = text.Trim();
            if (text.StartsWith("=")) text = text.Substring(1).Trim();
            WorksheetClass sheet = null;
            var rects = new List<Rect>();
            foreach (var part in Split(text))
            {
                var p = part.Trim();
                WorksheetClass s = defaultSheet;
                var bang = p.LastIndexOf('!');
                if (bang >= 0)
                {
                    var sheetName = p.Substring(0, bang);
                    if (sheetName.StartsWith("'") && sheetName.EndsWith("'")) sheetName = sheetName.Substring(1, sheetName.Length - 2).Replace("''", "'");
                    var book = sheetName.IndexOf(']');
                    // A workbook part such as [Book2] is dropped here, and the sheet is then
                    // looked up in this workbook, unlike Excel, where such a reference names cells
                    // of that other workbook.
                    if (book >= 0) sheetName = sheetName.Substring(book + 1);
                    s = wb?.FindSheet(sheetName);
                    p = p.Substring(bang + 1);
                }
                var rect = Rect.Parse(p);
                if (rect == null)
                {
                    var name = wb?.NameList.FirstOrDefault(n => n.Matches(p, s));
                    var target = name?.RefersToRangeOrNull();
                    if (target == null) return null;
                    s = target.Sheet;
                    rects.AddRange(target.Rects);
                }
                else rects.Add(rect.Value);
                if (s == null || (sheet != null && s != sheet)) return null;
                sheet = s;
            }
            return new RangeObject(sheet, rects);
        }
    }

    internal static class Com
    {
        public static COMException Error(string message) => new COMException(message, unchecked((int)0x800A03EC));

        /// <summary>Missing optional argument: not passed, null or Type.Missing.</summary>
        public static bool Missing(object o) => o == null || o is System.Reflection.Missing;

        public static bool Bool(object o, bool otherwise) => Missing(o) ? otherwise : o is bool b ? b : Convert.ToInt32(o) != 0;
    }
}
