// Stand-in for Excel (Microsoft.Office.Interop.Excel): ranges of an in-memory sheet, computed from rows and columns.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Models Excel ranges as lists of rectangles on an in-memory worksheet. A mode makes indexing,
    /// counting and enumeration go by cells, rows or columns. Values, formulas and formats are read
    /// from and written to the sheet's cell map. Formulas stay as text, and their relative
    /// references are moved by rewriting that text when cells are copied or filled. Value writes
    /// and clears pass the sheet's writability check, then mark the workbook unsaved and raise the
    /// application's sheet-change event.
    /// </summary>
    public enum RangeMode { Cells, Rows, Columns }

    public class RangeObject : Range
    {
        internal readonly WorksheetClass Sheet;
        internal readonly List<Rect> Rects;
        internal readonly RangeMode Mode;

        public RangeObject(WorksheetClass sheet, Rect rect) : this(sheet, new List<Rect> { rect }) { }

        public RangeObject(WorksheetClass sheet, List<Rect> rects, RangeMode mode = RangeMode.Cells)
        {
            Sheet = sheet;
            Rects = rects;
            Mode = mode;
        }

        private Rect First => Rects[0];
        private ApplicationClass App => Sheet.Book.App;

        internal IEnumerable<(int r, int c)> CellKeys()
        {
            foreach (var a in Rects)
            {
                if (a.Rows * (long)a.Columns > 100000)
                {
                    // a large area: only the cells that hold something
                    foreach (var k in Sheet.CellMap.Keys.Where(k => a.Contains(k.Item1, k.Item2)).OrderBy(k => k.Item1).ThenBy(k => k.Item2).ToList())
                        yield return k;
                    continue;
                }
                for (int r = a.R1; r <= a.R2; r++)
                    for (int c = a.C1; c <= a.C2; c++)
                        yield return (r, c);
            }
        }

        internal RangeObject TopLeft() => new RangeObject(Sheet, new Rect(First.R1, First.C1, First.R1, First.C1));

        private RangeObject Cell(int r, int c) => new RangeObject(Sheet, new Rect(r, c, r, c));

        /// <summary>Worksheet.Range[Cell1, Cell2] and Range.Range[..] (relative to the range's first cell).</summary>
        internal static RangeObject FromArguments(WorksheetClass sheet, RangeObject relativeTo, object cell1, object cell2)
        {
            RangeObject Arg(object o)
            {
                if (o is RangeObject r) return r;
                var text = Convert.ToString(o);
                var found = Reference.Resolve(text, sheet.Book, sheet) ?? throw Com.Error($"Method 'Range' of object '_Worksheet' failed ({text})");
                if (relativeTo == null || found.Sheet != sheet) return found;
                return new RangeObject(sheet, found.Rects.Select(a => new Rect(a.R1 + relativeTo.First.R1 - 1, a.C1 + relativeTo.First.C1 - 1, a.R2 + relativeTo.First.R1 - 1, a.C2 + relativeTo.First.C1 - 1)).ToList());
            }
            var first = Arg(cell1);
            if (Com.Missing(cell2)) return first;
            var second = Arg(cell2);
            var all = first.Rects.Concat(second.Rects).ToList();
            return new RangeObject(first.Sheet, new Rect(all.Min(a => a.R1), all.Min(a => a.C1), all.Max(a => a.R2), all.Max(a => a.C2)));
        }

        internal static RangeObject Intersect(RangeObject a, RangeObject b)
        {
            if (a == null || b == null || a.Sheet != b.Sheet) return null;
            var rects = a.Rects.SelectMany(x => b.Rects.Select(x.Intersect)).Where(x => x != null).Select(x => x.Value).ToList();
            return rects.Count == 0 ? null : new RangeObject(a.Sheet, rects);
        }

        public Application Application => App;
        public dynamic Parent => Sheet;
        public Worksheet Worksheet => Sheet;

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public dynamic this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                if (RowIndex is string s && Com.Missing(ColumnIndex)) return FromArguments(Sheet, this, s, null);
                int i = Convert.ToInt32(RowIndex);
                if (Mode == RangeMode.Rows) return new RangeObject(Sheet, new Rect(First.R1 + i - 1, First.C1, First.R1 + i - 1, First.C2));
                if (Mode == RangeMode.Columns) return new RangeObject(Sheet, new Rect(First.R1, First.C1 + i - 1, First.R2, First.C1 + i - 1));
                if (Com.Missing(ColumnIndex)) return Cell(First.R1 + (i - 1) / First.Columns, First.C1 + (i - 1) % First.Columns);
                int j = ColumnIndex is string col ? Rect.ColumnNumber(col) : Convert.ToInt32(ColumnIndex);
                return Cell(First.R1 + i - 1, First.C1 + j - 1);
            }
            set
            {
                // range.Cells[r, c] = v writes the value of that cell
                ((Range)this[RowIndex, ColumnIndex]).Value = value;
            }
        }

        public Indexed<object> Item => new Indexed<object>((r, c) => this[r, c]);
        /// <summary>Merged areas are not kept here: a cell is its own area.</summary>
        public Range MergeArea => new RangeObject(Sheet, Rects);
        public int Row => First.R1;
        public int Column => First.C1;
        public int Count => Mode == RangeMode.Rows ? First.Rows : Mode == RangeMode.Columns ? First.Columns : (int)Math.Min(int.MaxValue, CountCells());
        public dynamic CountLarge => Mode == RangeMode.Cells ? CountCells() : Count;
        private long CountCells() => Rects.Sum(a => (long)a.Rows * a.Columns);
        public Range Cells => new RangeObject(Sheet, Rects);
        public Range Rows => new RangeObject(Sheet, Rects, RangeMode.Rows);
        public Range Columns => new RangeObject(Sheet, Rects, RangeMode.Columns);
        public Range EntireRow => new RangeObject(Sheet, Rects.Select(a => new Rect(a.R1, 1, a.R2, Rect.MaxColumns)).ToList(), Mode);
        public Range EntireColumn => new RangeObject(Sheet, Rects.Select(a => new Rect(1, a.C1, Rect.MaxRows, a.C2)).ToList(), Mode);
        public Areas Areas => new AreasObject(this);
        public Address Address => new Address(this);
        public Indexed<Range> Offset => new Indexed<Range>((r, c) =>
        {
            int dr = Com.Missing(r) ? 0 : Convert.ToInt32(r), dc = Com.Missing(c) ? 0 : Convert.ToInt32(c);
            return new RangeObject(Sheet, Rects.Select(a => new Rect(a.R1 + dr, a.C1 + dc, a.R2 + dr, a.C2 + dc)).ToList(), Mode);
        });
        public Range get_Offset(object RowOffset = null, object ColumnOffset = null) => Offset[RowOffset, ColumnOffset];
        public Indexed<Range> Resize => new Indexed<Range>((r, c) =>
        {
            int rows = Com.Missing(r) ? First.Rows : Convert.ToInt32(r), cols = Com.Missing(c) ? First.Columns : Convert.ToInt32(c);
            if (rows < 1 || cols < 1) throw Com.Error("Application-defined or object-defined error");
            return new RangeObject(Sheet, new Rect(First.R1, First.C1, First.R1 + rows - 1, First.C1 + cols - 1));
        });
        public Indexed<Range> Range => new Indexed<Range>((c1, c2) => FromArguments(Sheet, this, c1, c2));

        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            bool rowAbs = Com.Bool(RowAbsolute, true), colAbs = Com.Bool(ColumnAbsolute, true);
            var text = string.Join(",", Rects.Select(a => ReferenceStyle == XlReferenceStyle.xlR1C1 ? a.ToR1C1() : a.ToA1(rowAbs, colAbs)));
            return Com.Bool(External, false) ? $"[{Sheet.Book.Name}]{Reference.Quote(Sheet.Name)}!{text}" : text;
        }

        // ---- values and formulas (a formula is kept as text, never evaluated; its cell holds the value the host last calculated)

        private object Read(Func<CellData, object> cellValue)
        {
            var a = First;
            if (a.Rows == 1 && a.Columns == 1) return cellValue(Sheet.Get(a.R1, a.C1));
            var result = Array.CreateInstance(typeof(object), new[] { a.Rows, a.Columns }, new[] { 1, 1 });
            foreach (var k in Sheet.CellMap.Keys.Where(k => a.Contains(k.Item1, k.Item2)).ToList())
                result.SetValue(cellValue(Sheet.CellMap[k]), k.Item1 - a.R1 + 1, k.Item2 - a.C1 + 1);
            if (cellValue(null) is object empty)
                for (int r = 1; r <= a.Rows; r++) for (int c = 1; c <= a.Columns; c++)
                    if (Sheet.Get(a.R1 + r - 1, a.C1 + c - 1) == null) result.SetValue(empty, r, c);
            return result;
        }

        private void Write(object value, Action<CellData, object> set)
        {
            Sheet.CheckWritable(CellKeys());
            if (value is Array arr && arr.Rank == 2)
            {
                int r0 = arr.GetLowerBound(0), c0 = arr.GetLowerBound(1);
                foreach (var a in Rects)
                    for (int r = 0; r < Math.Min(a.Rows, arr.GetLength(0)); r++)
                        for (int c = 0; c < Math.Min(a.Columns, arr.GetLength(1)); c++)
                            set(Sheet.Cell(a.R1 + r, a.C1 + c), arr.GetValue(r0 + r, c0 + c));
            }
            else foreach (var (r, c) in CellKeys().ToList()) set(Sheet.Cell(r, c), value);
            Changed();
            if (value is string f && f.StartsWith("=") && f.Length > 1) App.FormulaEntered();
        }

        internal void Changed()
        {
            Sheet.Book.Saved = false;
            App.OnSheetChange(Sheet, this);
        }

        private static void SetValue(CellData cell, object v)
        {
            if (v is string s && s.StartsWith("=") && s.Length > 1) { cell.Formula = s; cell.Value = null; return; }
            cell.Formula = null;
            cell.Value = v is string t && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d
                : v is int || v is long || v is float || v is decimal || v is short ? Convert.ToDouble(v) : v is System.Reflection.Missing ? null : v;
        }

        public dynamic Value { get => Read(c => c?.Value); set => Write((object)value, SetValue); }
        public dynamic Value2 { get => Read(c => c?.Value is DateTime d ? d.ToOADate() : c?.Value); set => Write((object)value, SetValue); }
        public dynamic get_Value(object RangeValueDataType = null) => Value;
        public dynamic Formula { get => Read(c => c == null ? "" : c.Formula ?? Convert.ToString(c.Value, CultureInfo.InvariantCulture)); set => Write((object)value, SetValue); }
        /// <summary>
        /// FormulaArray here is only Formula, so no array formula is entered, unlike Excel, which
        /// enters one array formula over the whole range.
        /// </summary>
        public dynamic FormulaArray { get => Formula; set => Formula = value; }
        /// <summary>
        /// Text here is the value turned to a string with the current culture, ignoring
        /// NumberFormat and column width, unlike Excel, which gives the text the cell displays.
        /// </summary>
        public dynamic Text => Read(c => c == null ? "" : CellErrors.Is(c.Value) ? CellErrors.Text((int)c.Value) : Convert.ToString(c.Value, CultureInfo.CurrentCulture));

        /// <summary>
        /// The host's part of Excel's calculation: each formula cell of the range holds the value its formula gave (an
        /// error as its <see cref="CellErrors"/> value), as Excel keeps it; no event is raised, as for a recalculation.
        /// </summary>
        public void SetCalculated(object value)
        {
            foreach (var (r, c) in CellKeys().ToList())
                if (Sheet.Get(r, c) is CellData cell && cell.Formula != null) cell.Value = value;
        }

        public dynamic HasFormula
        {
            get
            {
                var flags = CellKeys().Select(k => Sheet.Get(k.r, k.c)?.Formula != null).Distinct().ToList();
                return flags.Count == 1 ? (object)flags[0] : null;
            }
        }

        // ---- formats: the cells' common value, or null when they differ

        internal object GetProp(string key)
        {
            var values = CellKeys().Take(100000).Select(k => (Sheet.Get(k.r, k.c) ?? CellData.Empty).Get(key)).Distinct().Take(2).ToList();
            return values.Count == 1 ? values[0] : null;
        }

        internal void SetProp(string key, object value)
        {
            foreach (var (r, c) in CellKeys().ToList()) Sheet.Cell(r, c).Set(key, value);
            Sheet.Book.Saved = false;
        }

        public dynamic NumberFormat { get => GetProp("NumberFormat"); set => SetProp("NumberFormat", value); }
        public dynamic Locked { get => GetProp("Locked"); set => SetProp("Locked", value); }
        public dynamic MergeCells { get => GetProp("MergeCells"); set => SetProp("MergeCells", value); }
        public dynamic HorizontalAlignment { get => GetProp("HorizontalAlignment"); set => SetProp("HorizontalAlignment", Convert.ToInt32(value)); }
        public dynamic VerticalAlignment { get => GetProp("VerticalAlignment"); set => SetProp("VerticalAlignment", Convert.ToInt32(value)); }
        public dynamic WrapText { get => GetProp("WrapText"); set => SetProp("WrapText", value); }
        public dynamic IndentLevel { get => GetProp("IndentLevel"); set => SetProp("IndentLevel", value); }
        public dynamic Style
        {
            get => Sheet.Book.StyleList.FirstOrDefault(s => s.Name == (string)GetProp("Style"));
            set => SetProp("Style", value is Style st ? st.Name : Convert.ToString(value));
        }
        public Font Font => new FontObject(GetProp, SetProp, "Font.");
        public Interior Interior => new InteriorObject(GetProp, SetProp, "Interior.");
        public Borders Borders => new BordersObject(GetProp, SetProp);

        public Comment Comment => Sheet.Get(First.R1, First.C1)?.Comment is string ? new CommentObject(Sheet.Cell(First.R1, First.C1)) : null;

        // ---- rows and columns

        private bool ByColumns => First.WholeColumns || Mode == RangeMode.Columns && !First.WholeRows;

        private IEnumerable<int> Lines => ByColumns ? Rects.SelectMany(a => Enumerable.Range(a.C1, a.Columns)) : Rects.SelectMany(a => Enumerable.Range(a.R1, a.Rows));

        private object GetLine(string prop, object otherwise)
        {
            var values = Lines.Select(i => Sheet.Line(ByColumns ? 'C' : 'R', i, prop) ?? otherwise).Distinct().Take(2).ToList();
            return values.Count == 1 ? values[0] : null;
        }

        private void SetLine(string prop, object value)
        {
            foreach (var i in Lines.ToList()) Sheet.SetLine(ByColumns ? 'C' : 'R', i, prop, value);
        }

        public dynamic Hidden { get => GetLine("Hidden", false); set => SetLine("Hidden", (bool)value); }
        public dynamic OutlineLevel { get => GetLine("OutlineLevel", 1); set => SetLine("OutlineLevel", Convert.ToInt32(value)); }
        public dynamic ColumnWidth { get => GetLine("ColumnWidth", 8.43); set => SetLine("ColumnWidth", Convert.ToDouble(value)); }
        public dynamic Left => Sheet.LeftOf(First.C1);
        public dynamic Top => Sheet.TopOf(First.R1);
        public dynamic Width => Sheet.LeftOf(First.C2 + 1) - Sheet.LeftOf(First.C1);
        public dynamic Height => Sheet.TopOf(First.R2 + 1) - Sheet.TopOf(First.R1);
        public dynamic RowHeight { get => GetLine("RowHeight", 15.0); set => SetLine("RowHeight", Convert.ToDouble(value)); }

        /// <summary>Raises the outline level of the range's columns (whole columns, or a one-row range) or else rows.</summary>
        public dynamic Group(object Start = null, object End = null, object By = null, object Periods = null)
        {
            var lines = GroupLines();
            foreach (var i in lines.Item2) Sheet.SetLine(lines.Item1, i, "OutlineLevel", Math.Min(8, (int)(Sheet.Line(lines.Item1, i, "OutlineLevel") ?? 1) + 1));
            return true;
        }

        public dynamic Ungroup()
        {
            var lines = GroupLines();
            if (lines.Item2.All(i => (int)(Sheet.Line(lines.Item1, i, "OutlineLevel") ?? 1) <= 1)) throw Com.Error("Ungroup method of Range class failed");
            foreach (var i in lines.Item2) Sheet.SetLine(lines.Item1, i, "OutlineLevel", Math.Max(1, (int)(Sheet.Line(lines.Item1, i, "OutlineLevel") ?? 1) - 1));
            return true;
        }

        private (char, List<int>) GroupLines()
        {
            bool cols = First.WholeColumns || !First.WholeRows && First.Rows == 1 && First.Columns > 1;
            return cols ? ('C', Enumerable.Range(First.C1, First.Columns).ToList()) : ('R', Enumerable.Range(First.R1, First.Rows).ToList());
        }

        // ---- actions

        public dynamic Select()
        {
            Sheet.Activate();
            Sheet.SelectionRange = this;
            App.OnSheetSelectionChange(Sheet, this);
            return true;
        }

        /// <summary>No formula is evaluated here.</summary>
        public dynamic Calculate() => true;

        /// <summary>
        /// Does nothing in this stub, unlike Excel, which marks the range's cells for
        /// recalculation.
        /// </summary>
        public void Dirty() { }

        public dynamic ClearContents()
        {
            Sheet.CheckWritable(CellKeys());
            foreach (var k in CellKeys().ToList()) if (Sheet.Get(k.r, k.c) is CellData c) { c.Value = null; c.Formula = null; }
            Changed();
            return true;
        }

        public dynamic ClearFormats()
        {
            foreach (var k in CellKeys().ToList()) Sheet.Get(k.r, k.c)?.Props.Clear();
            return true;
        }

        public dynamic Clear()
        {
            Sheet.CheckWritable(CellKeys());
            foreach (var k in CellKeys().ToList()) Sheet.CellMap.Remove(k);
            Changed();
            return true;
        }

        /// <summary>Copies values, formulas (relative references moved) and formats to the destination's first cell; without one, keeps the range for a later paste.</summary>
        public dynamic Copy(object Destination = null)
        {
            // Without a destination this stub puts nothing on the clipboard, unlike Excel; it only
            // clears the application's pending cut range.
            if (!(Destination is RangeObject dest)) { App.CutRange = null; return true; }
            var cells = CellKeys().Select(k => (k.r - First.R1, k.c - First.C1, Sheet.Get(k.r, k.c)?.Clone(dest.First.R1 - First.R1, dest.First.C1 - First.C1))).ToList();
            dest.Sheet.CheckWritable(cells.Select(x => (dest.First.R1 + x.Item1, dest.First.C1 + x.Item2)));
            foreach (var (dr, dc, cell) in cells)
                if (cell == null) dest.Sheet.CellMap.Remove((dest.First.R1 + dr, dest.First.C1 + dc));
                else dest.Sheet.CellMap[(dest.First.R1 + dr, dest.First.C1 + dc)] = cell;
            new RangeObject(dest.Sheet, new Rect(dest.First.R1, dest.First.C1, dest.First.R1 + First.Rows - 1, dest.First.C1 + First.Columns - 1)).Changed();
            return true;
        }

        public dynamic Cut(object Destination = null)
        {
            if (Destination is RangeObject)
            {
                var cells = CellKeys().ToList();
                var saved = cells.Select(k => Sheet.Get(k.r, k.c)?.Clone()).ToList();
                foreach (var k in cells) Sheet.CellMap.Remove(k);
                var dest = (RangeObject)Destination;
                for (int i = 0; i < cells.Count; i++)
                    if (saved[i] != null) dest.Sheet.CellMap[(dest.First.R1 + cells[i].r - First.R1, dest.First.C1 + cells[i].c - First.C1)] = saved[i];
                Changed();
                return true;
            }
            App.CutRange = this;
            return true;
        }

        /// <summary>Inserts cells, shifting the others down or right; cells cut before are moved into the new place.</summary>
        public dynamic Insert(object Shift = null, object CopyOrigin = null)
        {
            // CopyOrigin is ignored, so inserted cells take no formats from the cells above or to
            // the left, unlike Excel.
            bool down = Com.Missing(Shift) ? !First.WholeColumns && (First.WholeRows || First.Columns >= First.Rows) : Convert.ToInt32(Shift) == (int)XlInsertShiftDirection.xlShiftDown;
            var cut = App.CutRange;
            App.CutRange = null;
            Sheet.Shift(First, down, true);
            if (cut != null)
            {
                var moved = cut.Sheet == Sheet ? cut.AfterShift(First, down) : cut;
                moved.Cut(TopLeft());
                var gap = moved.First;
                Sheet.Shift(gap, down, false);
            }
            Changed();
            return true;
        }

        /// <summary>Where this range stands after cells were inserted at <paramref name="at"/>.</summary>
        private RangeObject AfterShift(Rect at, bool down)
        {
            var a = First;
            if (down && a.C1 >= at.C1 && a.C2 <= at.C2 && a.R1 >= at.R1) return new RangeObject(Sheet, new Rect(a.R1 + at.Rows, a.C1, a.R2 + at.Rows, a.C2));
            if (!down && a.R1 >= at.R1 && a.R2 <= at.R2 && a.C1 >= at.C1) return new RangeObject(Sheet, new Rect(a.R1, a.C1 + at.Columns, a.R2, a.C2 + at.Columns));
            return this;
        }

        public dynamic Delete(object Shift = null)
        {
            bool up = Com.Missing(Shift) ? !First.WholeColumns && (First.WholeRows || First.Columns >= First.Rows) : Convert.ToInt32(Shift) == (int)XlDeleteShiftDirection.xlShiftUp;
            foreach (var a in Rects.OrderByDescending(a => up ? a.R1 : a.C1)) Sheet.Shift(a, up, false);
            Changed();
            return true;
        }

        /// <summary>Repeats the range's cells over the destination (formulas with their relative references moved).</summary>
        public dynamic AutoFill(Range Destination, XlAutoFillType Type = XlAutoFillType.xlFillDefault)
        {
            var dest = (RangeObject)Destination;
            var d = dest.First;
            for (int r = d.R1; r <= d.R2; r++)
                for (int c = d.C1; c <= d.C2; c++)
                {
                    int sr = First.R1 + (r - d.R1) % First.Rows, sc = First.C1 + (c - d.C1) % First.Columns;
                    var src = Sheet.Get(sr, sc);
                    if (src == null) dest.Sheet.CellMap.Remove((r, c)); else dest.Sheet.CellMap[(r, c)] = src.Clone(r - sr, c - sc);
                }
            dest.Changed();
            return true;
        }

        public Range Find(object What, object After = null, object LookIn = null, object LookAt = null, object SearchOrder = null, XlSearchDirection SearchDirection = XlSearchDirection.xlNext, object MatchCase = null, object MatchByte = null, object SearchFormat = null)
        {
            // After, MatchByte and SearchFormat are ignored, and the first match in search order
            // is returned. Excel instead starts searching after the After cell, by default the
            // range's first cell, so a match there is found last.
            App.LastFind = (What, LookIn, LookAt, SearchOrder, MatchCase);
            var found = Search(What, LookIn, LookAt, SearchOrder, MatchCase).ToList();
            if (found.Count == 0) return null;
            if (SearchDirection == XlSearchDirection.xlPrevious) found.Reverse();
            return Cell(found[0].Item1, found[0].Item2);
        }

        /// <summary>The next cell the last Find matches after the given one, going round to the start as Excel does.</summary>
        public Range FindNext(object After = null)
        {
            if (App.LastFind == null) return null;
            var (what, lookIn, lookAt, order, matchCase) = App.LastFind.Value;
            var found = Search(what, lookIn, lookAt, order, matchCase).ToList();
            if (found.Count == 0) return null;
            var after = After as RangeObject;
            int i = after == null ? -1 : found.IndexOf((after.First.R1, after.First.C1));
            var next = found[(i + 1) % found.Count];
            return Cell(next.Item1, next.Item2);
        }

        private IEnumerable<(int, int)> Search(object What, object LookIn, object LookAt, object SearchOrder, object MatchCase)
        {
            var what = Convert.ToString(What, CultureInfo.InvariantCulture);
            var pattern = Regex.Escape(what).Replace(@"\*", ".*").Replace(@"\?", ".");
            if (!Com.Missing(LookAt) && Convert.ToInt32(LookAt) == (int)XlLookAt.xlWhole) pattern = "^" + pattern + "$";
            var regex = new Regex(pattern, Com.Bool(MatchCase, false) ? RegexOptions.None : RegexOptions.IgnoreCase);
            bool formulas = Com.Missing(LookIn) || Convert.ToInt32(LookIn) == (int)XlFindLookIn.xlFormulas;
            bool byColumns = !Com.Missing(SearchOrder) && Convert.ToInt32(SearchOrder) == (int)XlSearchOrder.xlByColumns;
            var keys = Sheet.CellMap.Where(kv => kv.Value.HasContent && Rects.Any(a => a.Contains(kv.Key.Item1, kv.Key.Item2))).Select(kv => kv.Key);
            keys = byColumns ? keys.OrderBy(k => k.Item2).ThenBy(k => k.Item1) : keys.OrderBy(k => k.Item1).ThenBy(k => k.Item2);
            foreach (var k in keys.ToList())
            {
                var cell = Sheet.CellMap[k];
                var text = formulas && cell.Formula != null ? cell.Formula : Convert.ToString(cell.Value, CultureInfo.InvariantCulture);
                if (text != null && regex.IsMatch(text)) yield return k;
            }
        }

        /// <summary>Filters the column Field (1-based) of the table the range is in by the criteria; without a field, shows every row.</summary>
        public dynamic AutoFilter(object Field = null, object Criteria1 = null, object Operator = null, object Criteria2 = null, object VisibleDropDown = null)
        {
            var table = (ListObjectObject)ListObject ?? throw Com.Error("AutoFilter method of Range class failed");
            if (Com.Missing(Field)) table.Filter.ShowAllData();
            else table.Filter.SetFilter(Convert.ToInt32(Field), Criteria1, Operator, Criteria2);
            return true;
        }

        /// <summary>Widens the columns to their longest text (one unit a character).</summary>
        public dynamic AutoFit()
        {
            // The width here is the character count plus one, taken over every filled cell of the
            // whole column, not the text measured in its font as Excel does.
            foreach (var c in Rects.SelectMany(a => Enumerable.Range(a.C1, a.Columns)).Distinct().ToList())
            {
                var longest = Sheet.CellMap.Where(kv => kv.Key.Item2 == c).Select(kv => Convert.ToString(kv.Value.Value ?? "").Length).DefaultIfEmpty(0).Max();
                Sheet.SetLine('C', c, "ColumnWidth", Math.Max(1, longest + 1.0));
            }
            return true;
        }

        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            IEnumerable<(int, int)> keys;
            // Only format-condition cells are handled as asked; every other Type is treated like
            // xlCellTypeFormulas here, unlike Excel, which also finds constants, blanks, visible
            // cells and other kinds.
            if (Type == XlCellType.xlCellTypeAllFormatConditions)
                keys = Sheet.Conditions.SelectMany(f => f.Target.CellKeys()).Where(k => Rects.Any(a => a.Contains(k.Item1, k.Item2))).Distinct();
            else
            {
                int want = Com.Missing(Value) ? 23 : Convert.ToInt32(Value);
                keys = Sheet.CellMap.Where(kv => kv.Value.Formula != null && Rects.Any(a => a.Contains(kv.Key.Item1, kv.Key.Item2)) && (want & Kind(kv.Value.Value)) != 0).Select(kv => kv.Key);
            }
            var rects = keys.OrderBy(k => k.Item1).ThenBy(k => k.Item2).Select(k => new Rect(k.Item1, k.Item2, k.Item1, k.Item2)).ToList();
            if (rects.Count == 0) throw Com.Error("No cells were found.");
            return new RangeObject(Sheet, rects);
        }

        private static int Kind(object v)
            => CellErrors.Is(v) ? (int)XlSpecialCellsValue.xlErrors : v is bool ? (int)XlSpecialCellsValue.xlLogical
            : v is string ? (int)XlSpecialCellsValue.xlTextValues : (int)XlSpecialCellsValue.xlNumbers;

        // ---- precedents: the references written in the formula text

        private static readonly Regex RefPattern = new Regex(@"(?<![\w.])(?:('(?:[^']|'')+'|[A-Za-z_][\w.]*)!)?(\$?[A-Za-z]{1,3}\$?\d+(?::\$?[A-Za-z]{1,3}\$?\d+)?)(?![\w.(!])");

        private static readonly Regex Moving = new Regex("\"(?:[^\"]|\"\")*\"|" + RefPattern);

        /// <summary>The formula with its relative references moved by rows and columns, as Excel's fill and copy move them; one moved off the sheet is #REF!.</summary>
        internal static string Moved(string formula, int rows, int columns) => formula == null || rows == 0 && columns == 0 ? formula
            : Moving.Replace(formula, m => m.Groups[2].Success ? m.Value.Substring(0, m.Groups[2].Index - m.Index) + Regex.Replace(m.Groups[2].Value, @"(\$?)([A-Za-z]+)(\$?)(\d+)", p =>
            {
                int c = Rect.ColumnNumber(p.Groups[2].Value) + (p.Groups[1].Length > 0 ? 0 : columns), r = int.Parse(p.Groups[4].Value) + (p.Groups[3].Length > 0 ? 0 : rows);
                return c < 1 || r < 1 || c > Rect.MaxColumns || r > Rect.MaxRows ? "#REF!" : p.Groups[1].Value + Rect.ColumnName(c) + p.Groups[3].Value + r;
            }) : m.Value);

        internal List<RangeObject> Precedents()
        {
            var formula = Sheet.Get(First.R1, First.C1)?.Formula;
            if (formula == null) return new List<RangeObject>();
            formula = Regex.Replace(formula, "\"[^\"]*\"", "");
            return RefPattern.Matches(formula).Cast<Match>()
                .Select(m => Reference.Resolve(m.Value, Sheet.Book, Sheet)).Where(r => r != null).ToList();
        }

        public Range DirectPrecedents
        {
            get
            {
                var same = Precedents().Where(p => p.Sheet == Sheet).SelectMany(p => p.Rects).ToList();
                if (same.Count == 0) throw Com.Error("No cells were found.");
                return new RangeObject(Sheet, same);
            }
        }

        /// <summary>The ArrowNumber-th reference of the formula; the cell itself when there is none.</summary>
        public dynamic NavigateArrow(object TowardPrecedent = null, object ArrowNumber = null, object LinkNumber = null)
        {
            var list = Precedents();
            int i = (Com.Missing(ArrowNumber) ? 1 : Convert.ToInt32(ArrowNumber)) - 1;
            return i >= 0 && i < list.Count ? list[i] : (RangeObject)TopLeft();
        }

        /// <summary>
        /// Draws no tracer arrows and ignores Remove, unlike Excel.
        /// </summary>
        public dynamic ShowPrecedents(object Remove = null) => true;

        // ---- names, tables, conditions

        public dynamic Name
        {
            get
            {
                var address = get_Address(External: true);
                return Sheet.Book.NameList.FirstOrDefault(n => n.RefersToRangeOrNull()?.get_Address(External: true) == address)
                    ?? throw Com.Error("Application-defined or object-defined error");
            }
            set => Sheet.Book.Names.Add(Convert.ToString(value), this);
        }

        public ListObject ListObject => Sheet.Tables.FirstOrDefault(t => t.Area.First.Contains(First.R1, First.C1));

        public FormatConditions FormatConditions => new FormatConditionsObject(this);

        public Validation Validation => new ValidationObject(this);

        /// <summary>Kept in the cells' formats ("Validation.Type").</summary>
        public class ValidationObject : Validation
        {
            private readonly RangeObject _range;
            public ValidationObject(RangeObject range) { _range = range; }
            public dynamic Type => _range.GetProp("Validation.Type") ?? throw Com.Error("Application-defined or object-defined error");

            public void Delete()
            {
                foreach (var k in _range.CellKeys().ToList()) { var c = _range.Sheet.Get(k.r, k.c); c?.Props.Remove("Validation.Type"); }
            }
        }

        public IEnumerator GetEnumerator()
        {
            if (Mode == RangeMode.Rows) return Rects.SelectMany(a => Enumerable.Range(a.R1, a.Rows).Select(r => new RangeObject(Sheet, new Rect(r, a.C1, r, a.C2)))).GetEnumerator();
            if (Mode == RangeMode.Columns) return Rects.SelectMany(a => Enumerable.Range(a.C1, a.Columns).Select(c => new RangeObject(Sheet, new Rect(a.R1, c, a.R2, c)))).GetEnumerator();
            return CellKeys().Select(k => Cell(k.r, k.c)).GetEnumerator();
        }

        public override string ToString() => get_Address(External: true);
    }

    public class AreasObject : Areas
    {
        private readonly RangeObject _range;
        public AreasObject(RangeObject range) { _range = range; }
        public int Count => _range.Rects.Count;
        public Range this[int Index] => new RangeObject(_range.Sheet, _range.Rects[Index - 1]);
        public IEnumerator GetEnumerator() => _range.Rects.Select(a => new RangeObject(_range.Sheet, a)).GetEnumerator();
    }

    public class CommentObject : Comment
    {
        private readonly CellData _cell;
        public CommentObject(CellData cell) { _cell = cell; }

        public string Text(object Text = null, object Start = null, object Overwrite = null)
        {
            if (!Com.Missing(Text)) _cell.Comment = Convert.ToString(Text);
            return _cell.Comment;
        }

        public void Delete() => _cell.Comment = null;
    }
}
