// Stand-in for Excel (Microsoft.Office.Interop.Excel): in-memory worksheets keeping cells, row and column states, names and objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>One cell: its value, formula (never evaluated), formats and comment.</summary>
    public class CellData
    {
        public static readonly Dictionary<string, object> Defaults = new Dictionary<string, object>
        {
            ["NumberFormat"] = "General", ["Locked"] = true, ["MergeCells"] = false, ["IndentLevel"] = 0,
            ["HorizontalAlignment"] = 1, ["VerticalAlignment"] = (int)XlVAlign.xlVAlignBottom, ["Style"] = "Normal",
            ["Font.Bold"] = false, ["Font.Italic"] = false, ["Font.Underline"] = (int)XlUnderlineStyle.xlUnderlineStyleNone,
            ["Font.Color"] = 0.0, ["Font.Name"] = "Calibri", ["Font.Size"] = 11.0,
            ["Interior.Color"] = 16777215.0, ["Interior.ColorIndex"] = (int)XlColorIndex.xlColorIndexNone, ["Interior.Pattern"] = (int)XlPattern.xlPatternNone,
            ["Interior.PatternColor"] = 0.0, ["Interior.PatternColorIndex"] = (int)XlColorIndex.xlColorIndexAutomatic,
            ["Border.LineStyle"] = (int)XlLineStyle.xlLineStyleNone, ["Border.Weight"] = (int)XlBorderWeight.xlThin, ["Border.Color"] = 0.0,
        };

        public static readonly CellData Empty = new CellData();
        public object Value;
        public string Formula;
        public string Comment;
        public readonly Dictionary<string, object> Props = new Dictionary<string, object>();

        public bool HasContent => Value != null || Formula != null;

        public object Get(string key)
        {
            if (Props.TryGetValue(key, out var v)) return v;
            var dot = key.IndexOf('.');
            var general = dot > 0 && key.StartsWith("Border") ? "Border" + key.Substring(dot) : key;
            return Defaults.TryGetValue(general, out v) ? v : null;
        }

        public void Set(string key, object value) => Props[key] = value;

        /// <summary>A copy; one placed rows and columns away has its formula's relative references moved that far.</summary>
        public CellData Clone(int rows = 0, int columns = 0)
        {
            var c = new CellData { Value = Value, Formula = RangeObject.Moved(Formula, rows, columns), Comment = Comment };
            foreach (var kv in Props) c.Props[kv.Key] = kv.Value;
            return c;
        }
    }

    public class WorksheetClass : Worksheet
    {
        internal readonly WorkbookClass Book;
        internal readonly Dictionary<(int, int), CellData> CellMap = new Dictionary<(int, int), CellData>();
        /// <summary>Row and column states: "R5.Hidden", "C3.OutlineLevel", "C2.ColumnWidth".</summary>
        internal readonly Dictionary<string, object> LineProps = new Dictionary<string, object>();
        internal readonly List<ShapeObject> ShapeList = new List<ShapeObject>();
        internal readonly List<ListObjectObject> Tables = new List<ListObjectObject>();
        internal readonly List<PivotTableObject> Pivots = new List<PivotTableObject>();
        internal readonly List<FormatConditionObject> Conditions = new List<FormatConditionObject>();
        /// <summary>The add-in adds no chart and the host places none: always empty.</summary>
        internal readonly List<ChartObject> Charts = new List<ChartObject>();
        internal RangeObject SelectionRange;
        internal ProtectionObject _protection;

        public WorksheetClass(WorkbookClass book, string name)
        {
            Book = book;
            Name = name;
            CodeName = "Sheet" + (book.SheetList.Count + 1);
            SelectionRange = new RangeObject(this, new Rect(1, 1, 1, 1));
        }

        internal CellData Get(int r, int c) => CellMap.TryGetValue((r, c), out var cell) ? cell : null;

        internal CellData Cell(int r, int c)
        {
            if (!CellMap.TryGetValue((r, c), out var cell)) CellMap[(r, c)] = cell = new CellData();
            return cell;
        }

        internal object Line(char kind, int index, string prop) => LineProps.TryGetValue(kind + index.ToString() + "." + prop, out var v) ? v : null;

        internal void SetLine(char kind, int index, string prop, object value) => LineProps[kind + index.ToString() + "." + prop] = value;

        /// <summary>Inserts (or deletes) the cells of <paramref name="rect"/>, moving the cells beyond it down/up (vertical) or right/left; names follow.</summary>
        internal void Shift(Rect rect, bool vertical, bool insert)
        {
            int n = vertical ? rect.Rows : rect.Columns, start = vertical ? rect.R1 : rect.C1, end = vertical ? rect.R2 : rect.C2;
            var moved = new Dictionary<(int, int), CellData>();
            foreach (var kv in CellMap.ToList())
            {
                var (r, c) = kv.Key;
                int pos = vertical ? r : c;
                bool inBand = vertical ? c >= rect.C1 && c <= rect.C2 : r >= rect.R1 && r <= rect.R2;
                if (!inBand || pos < start) continue;
                CellMap.Remove(kv.Key);
                if (!insert && pos <= end) continue;
                int np = insert ? pos + n : pos - n;
                // A cell pushed past the last row or column is dropped here, whereas Excel refuses
                // an insert that would push nonblank cells off the sheet.
                if (np <= (vertical ? Rect.MaxRows : Rect.MaxColumns)) moved[vertical ? (np, c) : (r, np)] = kv.Value;
            }
            foreach (var kv in moved) CellMap[kv.Key] = kv.Value;
            if (vertical ? rect.WholeRows : rect.WholeColumns)
            {
                char kind = vertical ? 'R' : 'C';
                var lines = LineProps.Where(kv => kv.Key[0] == kind).ToList();
                foreach (var kv in lines) LineProps.Remove(kv.Key);
                foreach (var kv in lines)
                {
                    var dot = kv.Key.IndexOf('.');
                    int i = int.Parse(kv.Key.Substring(1, dot - 1));
                    if (i >= start && !insert && i <= end) continue;
                    if (i >= start) i = insert ? i + n : i - n;
                    LineProps[kind + i.ToString() + kv.Key.Substring(dot)] = kv.Value;
                }
            }
            // Shapes, tables, pivot tables and conditional formats keep their positions here;
            // Excel moves them with the cells.
            foreach (var name in Book.NameList) name.Shift(this, rect, vertical, insert);
            Book.Saved = false;
        }

        /// <summary>Cells with content or formats, as Excel's used range; A1 on an empty sheet.</summary>
        internal Rect UsedRect()
        {
            if (CellMap.Count == 0) return new Rect(1, 1, 1, 1);
            return new Rect(CellMap.Keys.Min(k => k.Item1), CellMap.Keys.Min(k => k.Item2), CellMap.Keys.Max(k => k.Item1), CellMap.Keys.Max(k => k.Item2));
        }

        // Positions in points: a column is 48 points wide at the standard width 8.43, a row 15 points high; hidden ones take none.
        private double ColumnPoints(int c) => Equals(Line('C', c, "Hidden"), true) ? 0 : (Line('C', c, "ColumnWidth") is double w ? w : 8.43) * 48 / 8.43;
        private double RowPoints(int r) => Equals(Line('R', r, "Hidden"), true) ? 0 : Line('R', r, "RowHeight") is double h ? h : 15.0;
        internal double LeftOf(int c) { double x = 0; for (int i = 1; i < c; i++) x += ColumnPoints(i); return x; }
        internal double TopOf(int r) { double y = 0; for (int i = 1; i < r; i++) y += RowPoints(i); return y; }
        internal int ColumnAt(double left) { int c = 1; for (double x = ColumnPoints(1); x <= left && c < Rect.MaxColumns; x += ColumnPoints(++c)) { } return c; }
        internal int RowAt(double top) { int r = 1; for (double y = RowPoints(1); y <= top && r < Rect.MaxRows; y += RowPoints(++r)) { } return r; }

        /// <summary>Throws as Excel does when a locked cell of a protected sheet is written.</summary>
        internal void CheckWritable(IEnumerable<(int r, int c)> cells)
        {
            // Any protection blocks locked cells here, even with Contents false or
            // UserInterfaceOnly true, whereas Excel lets code change cells of a sheet protected
            // for the user interface only.
            if (_protection == null) return;
            foreach (var (r, c) in cells)
                if (Equals(Get(r, c)?.Get("Locked") ?? true, true))
                    throw Com.Error("The cell or chart you're trying to change is on a protected sheet.");
        }

        public Application Application => Book.App;
        public dynamic Parent => Book;
        /// <summary>
        /// Any name is accepted here; Excel rejects an empty, duplicate or over-long name or one
        /// with characters such as a colon or slash.
        /// </summary>
        public string Name { get; set; }
        public string CodeName { get; }
        public Tab Tab { get; } = new TabObject();
        public int Index => Book.SheetList.IndexOf(this) + 1;
        public XlSheetVisibility Visible { get; set; } = XlSheetVisibility.xlSheetVisible;
        public Range Cells => new RangeObject(this, new Rect(1, 1, Rect.MaxRows, Rect.MaxColumns));
        public Range Rows => new RangeObject(this, new List<Rect> { new Rect(1, 1, Rect.MaxRows, Rect.MaxColumns) }, RangeMode.Rows);
        public Range Columns => new RangeObject(this, new List<Rect> { new Rect(1, 1, Rect.MaxRows, Rect.MaxColumns) }, RangeMode.Columns);
        public Range UsedRange => new RangeObject(this, UsedRect());
        public Indexed<Range> Range => new Indexed<Range>((c1, c2) => RangeObject.FromArguments(this, null, c1, c2));
        public Range this[object Cell1, object Cell2 = null] => RangeObject.FromArguments(this, null, Cell1, Cell2);
        public Names Names => new NamesObject(Book, this);
        public Shapes Shapes => new ShapesObject(this);
        public ListObjects ListObjects => new ListObjectsObject(this);
        public Protection Protection => _protection ?? new ProtectionObject(null);
        public bool ProtectContents => _protection != null && _protection.Contents;
        public bool ProtectDrawingObjects => _protection != null && _protection.DrawingObjects;
        public bool ProtectScenarios => _protection != null && _protection.Scenarios;
        public bool ProtectionMode => _protection != null && _protection.UserInterfaceOnly;
        public bool TransitionExpEval { get; set; }
        public bool TransitionFormEntry { get; set; }
        /// <summary>A formula cell that its own formula reaches again through the references written in the formulas (nothing is evaluated).</summary>
        public Range CircularReference
        {
            get
            {
                foreach (var key in CellMap.Where(kv => kv.Value.Formula != null).Select(kv => kv.Key).OrderBy(k => k.Item1).ThenBy(k => k.Item2).ToList())
                {
                    var visited = new HashSet<(WorksheetClass, int, int)>();
                    var stack = new Stack<RangeObject>(new RangeObject(this, new Rect(key.Item1, key.Item2, key.Item1, key.Item2)).Precedents());
                    while (stack.Count > 0)
                    {
                        var p = stack.Pop();
                        foreach (var k in p.Sheet.CellMap.Where(kv => kv.Value.Formula != null && p.Rects.Any(a => a.Contains(kv.Key.Item1, kv.Key.Item2))).Select(kv => kv.Key).ToList())
                        {
                            if (p.Sheet == this && k == key) return new RangeObject(this, new Rect(k.Item1, k.Item2, k.Item1, k.Item2));
                            if (visited.Add((p.Sheet, k.Item1, k.Item2)))
                                foreach (var next in new RangeObject(p.Sheet, new Rect(k.Item1, k.Item2, k.Item1, k.Item2)).Precedents()) stack.Push(next);
                        }
                    }
                }
                return null;
            }
        }

        public void Activate()
        {
            Book.App.Activate(Book);
            var old = Book.ActiveSheetObject;
            if (old == this) return;
            Book.ActiveSheetObject = this;
            Book.App.OnSheetActivated(old, this);
        }

        public void Select(object Replace = null) => Activate();

        public void Delete()
        {
            // Hidden sheets count here, so the last visible sheet can be deleted while a hidden
            // one remains; Excel refuses that.
            if (Book.SheetList.Count == 1) throw Com.Error("A workbook must contain at least one visible worksheet.");
            Book.App.OnSheetBeforeDelete(this);
            int i = Book.SheetList.IndexOf(this);
            Book.SheetList.Remove(this);
            Book.NameList.RemoveAll(n => n.Scope == this);
            foreach (var n in Book.NameList) n.SheetDeleted(this);
            if (Book.ActiveSheetObject == this) Book.SheetList[Math.Max(0, i - 1)].Activate();
            Book.Saved = false;
        }

        /// <summary>Copies the sheet (cells, row and column states, its own names) before or after another sheet, or into a new workbook.</summary>
        public void Copy(object Before = null, object After = null)
        {
            var target = (After as WorksheetClass)?.Book ?? (Before as WorksheetClass)?.Book;
            if (target == null)
            {
                target = (WorkbookClass)Book.App.Workbooks.Add();
                target.SheetList.Clear();
            }
            int at = After is WorksheetClass a ? target.SheetList.IndexOf(a) + 1 : Before is WorksheetClass b ? target.SheetList.IndexOf(b) : 0;
            var name = Name;
            for (int n = 2; target.FindSheet(name) != null; n++) name = $"{Name} ({n})";
            var copy = target.AddSheet(at, name);
            // Only cells, row and column states and sheet-scoped names are copied: shapes, tables,
            // pivot tables, conditional formats, protection, visibility and tab color stay behind,
            // all of which Excel copies with the sheet.
            foreach (var kv in CellMap) copy.CellMap[kv.Key] = kv.Value.Clone();
            foreach (var kv in LineProps) copy.LineProps[kv.Key] = kv.Value;
            foreach (var n in Book.NameList.Where(n => n.Scope == this).ToList())
                target.NameList.Add(new NameObject(target, copy, n.LocalName, n.RefersToText.Replace(Reference.Quote(Name) + "!", Reference.Quote(copy.Name) + "!")));
        }

        public void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null, object UserInterfaceOnly = null, object AllowFormattingCells = null, object AllowFormattingColumns = null, object AllowFormattingRows = null, object AllowInsertingColumns = null, object AllowInsertingRows = null, object AllowInsertingHyperlinks = null, object AllowDeletingColumns = null, object AllowDeletingRows = null, object AllowSorting = null, object AllowFiltering = null, object AllowUsingPivotTables = null)
        {
            _protection = new ProtectionObject(Com.Missing(Password) ? null : Convert.ToString(Password))
            {
                DrawingObjects = Com.Bool(DrawingObjects, true), Contents = Com.Bool(Contents, true), Scenarios = Com.Bool(Scenarios, true),
                UserInterfaceOnly = Com.Bool(UserInterfaceOnly, false),
                AllowFormattingCells = Com.Bool(AllowFormattingCells, false), AllowFormattingColumns = Com.Bool(AllowFormattingColumns, false),
                AllowFormattingRows = Com.Bool(AllowFormattingRows, false), AllowInsertingColumns = Com.Bool(AllowInsertingColumns, false),
                AllowInsertingRows = Com.Bool(AllowInsertingRows, false), AllowInsertingHyperlinks = Com.Bool(AllowInsertingHyperlinks, false),
                AllowDeletingColumns = Com.Bool(AllowDeletingColumns, false), AllowDeletingRows = Com.Bool(AllowDeletingRows, false),
                AllowSorting = Com.Bool(AllowSorting, false), AllowFiltering = Com.Bool(AllowFiltering, false),
                AllowUsingPivotTables = Com.Bool(AllowUsingPivotTables, false),
            };
        }

        /// <summary>Tracer arrows are not drawn here.</summary>
        public void ClearArrows() { }

        public void Unprotect(object Password = null)
        {
            if (_protection?.Password != null && _protection.Password != Convert.ToString(Password))
                throw Com.Error("The password you supplied is not correct.");
            _protection = null;
        }

        public dynamic ChartObjects(object Index = null) => Com.Missing(Index) ? (dynamic)new ChartObjectsObject(this) : new ChartObjectsObject(this).Item(Index);

        public dynamic PivotTables(object Index = null) => Com.Missing(Index) ? (dynamic)new PivotTablesObject(this) : new PivotTablesObject(this).Item(Index);

        public dynamic DrawingObjects(object Index = null) => Com.Missing(Index) ? (dynamic)new ShapesObject(this) : Shapes.Item(Index);
    }

    public class TabObject : Tab
    {
        /// <summary>No color: xlColorIndexNone, as Excel answers for a plain tab.</summary>
        public dynamic Color { get; set; } = false;
    }

    /// <summary>Saved with its sheet, all but UserInterfaceOnly, which Excel does not keep in the file.</summary>
    public class ProtectionObject : Protection
    {
        public ProtectionObject(string password) { Password = password; }
        [Newtonsoft.Json.JsonProperty] internal readonly string Password;
        [Newtonsoft.Json.JsonProperty] internal bool DrawingObjects, Contents, Scenarios;
        internal bool UserInterfaceOnly;
        public bool AllowFormattingCells { get; set; }
        public bool AllowFormattingColumns { get; set; }
        public bool AllowFormattingRows { get; set; }
        public bool AllowInsertingColumns { get; set; }
        public bool AllowInsertingRows { get; set; }
        public bool AllowInsertingHyperlinks { get; set; }
        public bool AllowDeletingColumns { get; set; }
        public bool AllowDeletingRows { get; set; }
        public bool AllowSorting { get; set; }
        public bool AllowFiltering { get; set; }
        public bool AllowUsingPivotTables { get; set; }
    }
}
