// Stand-in for Excel (Microsoft.Office.Interop.Excel): shapes, tables (list objects), pivot tables and charts of an in-memory sheet.
// Nothing is drawn or computed: each object keeps what it was given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>The drawings of a sheet (Worksheet.DrawingObjects()).</summary>
    public interface DrawingObjects : IEnumerable
    {
        int Count { get; }
    }

    public interface Shapes : IEnumerable
    {
        int Count { get; }
        Shape Item(object Index);
        Shape AddShape(MsoAutoShapeType Type, float Left, float Top, float Width, float Height);
        Shape AddTextbox(MsoTextOrientation Orientation, float Left, float Top, float Width, float Height);
    }

    public interface Shape
    {
        string Name { get; set; }
        float Left { get; set; }
        float Top { get; set; }
        float Width { get; set; }
        float Height { get; set; }
        MsoShapeType Type { get; }
        dynamic Placement { get; set; }
        bool Locked { get; set; }
        MsoTriState LockAspectRatio { get; set; }
        string Title { get; set; }
        FillFormat Fill { get; }
        LineFormat Line { get; }
        Range TopLeftCell { get; }
        OLEFormat OLEFormat { get; }
        Chart Chart { get; }
        void Delete();
    }

    public interface FillFormat
    {
        MsoTriState Visible { get; set; }
        MsoTriState TextureTile { get; set; }
        void UserPicture(string PictureFile);
    }

    public interface LineFormat
    {
        MsoTriState Visible { get; set; }
        MsoLineDashStyle DashStyle { get; set; }
        float Weight { get; set; }
        ColorFormat ForeColor { get; }
    }

    public interface ColorFormat
    {
        int RGB { get; set; }
    }

    public interface OLEFormat
    {
        string progID { get; }
    }

    public interface ListObjects : IEnumerable
    {
        int Count { get; }
        ListObject this[object Index] { get; }
        ListObject Add(XlListObjectSourceType SourceType = XlListObjectSourceType.xlSrcRange, object Source = null, object LinkSource = null, XlYesNoGuess XlListObjectHasHeaders = XlYesNoGuess.xlGuess, object Destination = null, object TableStyleName = null);
    }

    public interface ListObject
    {
        string Name { get; set; }
        Range Range { get; }
        Range HeaderRowRange { get; }
        Range DataBodyRange { get; }
        ListColumns ListColumns { get; }
        ListRows ListRows { get; }
        bool ShowTotals { get; set; }
        dynamic TableStyle { get; set; }
        AutoFilter AutoFilter { get; }
        Sort Sort { get; }
        void Resize(Range Range);
        void Delete();
    }

    public interface ListColumns : IEnumerable
    {
        int Count { get; }
        ListColumn this[object Index] { get; }
        ListColumn Add(object Position = null);
    }

    public interface ListColumn
    {
        string Name { get; set; }
        int Index { get; }
        Range Range { get; }
        Range DataBodyRange { get; }
        void Delete();
    }

    public interface ListRows : IEnumerable
    {
        int Count { get; }
        ListRow Add(object Position = null, object AlwaysInsert = null);
    }

    public interface ListRow
    {
        int Index { get; }
        Range Range { get; }
    }

    public interface PivotCaches : IEnumerable
    {
        int Count { get; }
        PivotCache Create(XlPivotTableSourceType SourceType, object SourceData = null, object Version = null);
    }

    public interface PivotCache
    {
        bool EnableRefresh { get; set; }
        dynamic SourceData { get; }
        PivotTable CreatePivotTable(object TableDestination, object TableName = null, object ReadData = null, object DefaultVersion = null);
    }

    public interface PivotTables : IEnumerable
    {
        int Count { get; }
        PivotTable Item(object Index);
    }

    public interface PivotTable
    {
        string Name { get; set; }
        dynamic SourceData { get; set; }
        Range TableRange2 { get; }
        PivotCache PivotCache();
        PivotField PivotFields(object Index);
        dynamic AddFields(object RowFields = null, object ColumnFields = null, object PageFields = null, object AddToTable = null);
        PivotField AddDataField(object Field, object Caption = null, object Function = null);
        void ChangePivotCache(object PivotCache);
        dynamic RefreshTable();
    }

    public interface PivotField
    {
        string Name { get; }
    }

    public interface ChartObjects : IEnumerable
    {
        int Count { get; }
        dynamic Item(object Index);
    }

    public interface ChartObject
    {
        string Name { get; set; }
        Chart Chart { get; }
        dynamic Parent { get; }
        dynamic Activate();
        dynamic Select(object Replace = null);
    }

    public interface Chart
    {
        string Name { get; }
        dynamic Parent { get; }
    }

    public class ShapesObject : Shapes, DrawingObjects
    {
        private readonly WorksheetClass _sheet;
        public ShapesObject(WorksheetClass sheet) { _sheet = sheet; }
        public int Count => _sheet.ShapeList.Count;

        public Shape Item(object Index) => Index is string s
            ? _sheet.ShapeList.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw Com.Error("The item with the specified name wasn't found.")
            : _sheet.ShapeList.ElementAtOrDefault(Convert.ToInt32(Index) - 1) ?? throw Com.Error("The index into the specified collection is out of bounds.");

        private Shape Add(string kind, MsoShapeType type, float left, float top, float width, float height)
        {
            var shape = new ShapeObject(_sheet, $"{kind} {_sheet.ShapeList.Count + 1}", type) { Left = left, Top = top, Width = width, Height = height };
            _sheet.ShapeList.Add(shape);
            return shape;
        }

        /// <summary>
        /// The Type argument is ignored, so every autoshape is named Rectangle N and has no
        /// geometry of its own, unlike Excel, which names and draws it after its type; AddTextbox
        /// likewise ignores Orientation.
        /// </summary>
        public Shape AddShape(MsoAutoShapeType Type, float Left, float Top, float Width, float Height) => Add("Rectangle", MsoShapeType.msoAutoShape, Left, Top, Width, Height);
        public Shape AddTextbox(MsoTextOrientation Orientation, float Left, float Top, float Width, float Height) => Add("TextBox", MsoShapeType.msoTextBox, Left, Top, Width, Height);
        public IEnumerator GetEnumerator() => _sheet.ShapeList.ToList().GetEnumerator();
    }

    public class ShapeObject : Shape
    {
        private readonly WorksheetClass _sheet;
        public ShapeObject(WorksheetClass sheet, string name, MsoShapeType type) { _sheet = sheet; Name = name; Type = type; }
        public string Name { get; set; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public MsoShapeType Type { get; }
        public dynamic Placement { get; set; } = XlPlacement.xlMoveAndSize;
        public bool Locked { get; set; } = true;
        public MsoTriState LockAspectRatio { get; set; } = MsoTriState.msoFalse;
        public string Title { get; set; } = "";
        public FillFormat Fill { get; } = new FillObject();
        public LineFormat Line { get; } = new LineObject();
        /// <summary>The cell under the shape's top left corner.</summary>
        public Range TopLeftCell => new RangeObject(_sheet, new Rect(_sheet.RowAt(Top), _sheet.ColumnAt(Left), _sheet.RowAt(Top), _sheet.ColumnAt(Left)));
        /// <summary>
        /// Both are null for every shape here; in Excel reading Chart on a shape without a chart,
        /// or OLEFormat on one that is not an OLE object, raises an error.
        /// </summary>
        public OLEFormat OLEFormat => null;
        public Chart Chart => null;
        public void Delete() => _sheet.ShapeList.Remove(this);
    }

    public class FillObject : FillFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public MsoTriState TextureTile { get; set; } = MsoTriState.msoFalse;
        /// <summary>The picture file the shape is filled with.</summary>
        public string Picture { get; private set; }
        public void UserPicture(string PictureFile) => Picture = PictureFile;
    }

    public class LineObject : LineFormat, ColorFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public MsoLineDashStyle DashStyle { get; set; } = MsoLineDashStyle.msoLineSolid;
        public float Weight { get; set; } = 0.75f;
        public ColorFormat ForeColor => this;
        public int RGB { get; set; }
    }

    public class ListObjectsObject : ListObjects
    {
        private readonly WorksheetClass _sheet;
        public ListObjectsObject(WorksheetClass sheet) { _sheet = sheet; }
        public int Count => _sheet.Tables.Count;

        public ListObject this[object Index] => Index is string s
            ? _sheet.Tables.FirstOrDefault(t => string.Equals(t.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw Com.Error("Subscript out of range")
            : _sheet.Tables.ElementAtOrDefault(Convert.ToInt32(Index) - 1) ?? throw Com.Error("Subscript out of range");

        /// <summary>Makes a table of the source range; without headers a header row is inserted above it, and empty header cells are named Column1, Column2 …, as Excel does.</summary>
        public ListObject Add(XlListObjectSourceType SourceType = XlListObjectSourceType.xlSrcRange, object Source = null, object LinkSource = null, XlYesNoGuess XlListObjectHasHeaders = XlYesNoGuess.xlGuess, object Destination = null, object TableStyleName = null)
        {
            var source = Source as RangeObject ?? throw Com.Error("A table cannot overlap a range that contains a PivotTable report, query results, protected cells or another table.");
            if (_sheet.Tables.Any(t => RangeObject.Intersect(t.Area, source) != null)) throw Com.Error("A table cannot overlap another table.");
            var a = source.Rects[0];
            // Only xlNo inserts a header row, and xlGuess is treated like xlYes, whereas Excel
            // guesses from the first row's contents; SourceType, LinkSource and Destination are
            // ignored, and only the first area of the source is used.
            if (XlListObjectHasHeaders == XlYesNoGuess.xlNo)
            {
                _sheet.Shift(new Rect(a.R1, a.C1, a.R1, a.C2), true, true);
                a = new Rect(a.R1, a.C1, a.R2 + 1, a.C2);
            }
            for (int c = a.C1, k = 1; c <= a.C2; c++) if (_sheet.Get(a.R1, c)?.HasContent != true) _sheet.Cell(a.R1, c).Value = "Column" + k++;
            int n = 1;
            while (_sheet.Book.SheetList.Any(s => s.Tables.Any(t => t.Name == "Table" + n))) n++;
            var table = new ListObjectObject(_sheet, "Table" + n, a);
            if (!Com.Missing(TableStyleName)) table.TableStyle = TableStyleName;
            _sheet.Tables.Add(table);
            return table;
        }

        public IEnumerator GetEnumerator() => _sheet.Tables.ToList().GetEnumerator();
    }

    public class ListObjectObject : ListObject, ListColumns
    {
        private readonly WorksheetClass _sheet;
        internal RangeObject Area;

        public ListObjectObject(WorksheetClass sheet, string name, Rect area) { _sheet = sheet; Name = name; Area = new RangeObject(sheet, area); Filter = new TableFilterObject(this); }

        internal readonly TableFilterObject Filter;
        public AutoFilter AutoFilter => Filter;
        public Sort Sort => Filter;

        private Rect A => Area.Rects[0];
        public string Name { get; set; }
        public Range Range => Area;
        public Range HeaderRowRange => new RangeObject(_sheet, new Rect(A.R1, A.C1, A.R1, A.C2));
        public Range DataBodyRange => A.Rows < 2 ? null : new RangeObject(_sheet, new Rect(A.R1 + 1, A.C1, A.R2 - (ShowTotals ? 1 : 0), A.C2));
        public ListColumns ListColumns => this;
        public ListRows ListRows => new Rows(this);
        /// <summary>
        /// Setting ShowTotals only marks the table's last row as its totals row, shrinking
        /// DataBodyRange and ListRows.Count by one; Excel adds a totals row below the data instead
        /// of taking over the last one.
        /// </summary>
        public bool ShowTotals { get; set; }
        public dynamic TableStyle { get; set; } = "TableStyleMedium2";
        public void Resize(Range Range) => Area = new RangeObject(_sheet, ((RangeObject)Range).Rects[0]);
        public void Delete() { Area.Clear(); _sheet.Tables.Remove(this); }

        /// <summary>The number of columns (ListColumns.Count).</summary>
        public int Count => A.Columns;

        /// <summary>A column by position, or by its header text.</summary>
        public ListColumn this[object Index]
        {
            get
            {
                if (Index is string s)
                {
                    for (int c = A.C1; c <= A.C2; c++)
                        if (string.Equals(Convert.ToString(_sheet.Get(A.R1, c)?.Value), s, StringComparison.OrdinalIgnoreCase)) return new Column(this, c - A.C1 + 1);
                    throw Com.Error("Subscript out of range");
                }
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > A.Columns) throw Com.Error("Subscript out of range");
                return new Column(this, i);
            }
        }

        /// <summary>Inserts a column at Position (at the end when missing), shifting the table's cells right of it.</summary>
        public ListColumn Add(object Position = null)
        {
            int pos = Com.Missing(Position) ? A.Columns + 1 : Convert.ToInt32(Position);
            int c = A.C1 + pos - 1;
            _sheet.Shift(new Rect(A.R1, c, A.R2, c), false, true);
            Area = new RangeObject(_sheet, new Rect(A.R1, A.C1, A.R2, A.C2 + 1));
            int n = A.Columns;
            while (Enumerable.Range(A.C1, A.Columns).Any(x => Convert.ToString(_sheet.Get(A.R1, x)?.Value) == "Column" + n)) n++;
            _sheet.Cell(A.R1, c).Value = "Column" + n;
            return new Column(this, pos);
        }

        public IEnumerator GetEnumerator() => Enumerable.Range(1, A.Columns).Select(i => new Column(this, i)).GetEnumerator();

        public class Rows : ListRows
        {
            private readonly ListObjectObject _t;
            public Rows(ListObjectObject t) { _t = t; }
            private Rect A => _t.A;
            private bool ShowTotals => _t.ShowTotals;

        public int Count => Math.Max(0, A.Rows - 1 - (ShowTotals ? 1 : 0));

        /// <summary>Inserts a row at Position (after the last when missing), shifting the cells below within the table's columns.</summary>
        public ListRow Add(object Position = null, object AlwaysInsert = null)
        {
            // AlwaysInsert is ignored and cells are always shifted down, whereas Excel with
            // AlwaysInsert false may take in an empty row below the table instead.
            int pos = Com.Missing(Position) ? A.Rows - (ShowTotals ? 1 : 0) : Convert.ToInt32(Position);
            int r = A.R1 + pos;
            _t._sheet.Shift(new Rect(r, A.C1, r, A.C2), true, true);
            _t.Area = new RangeObject(_t._sheet, new Rect(A.R1, A.C1, A.R2 + 1, A.C2));
            return new Row(_t, pos);
        }

            public IEnumerator GetEnumerator() => Enumerable.Range(1, Count).Select(i => new Row(_t, i)).GetEnumerator();
        }

        public class Column : ListColumn
        {
            private readonly ListObjectObject _t;
            public Column(ListObjectObject t, int index) { _t = t; Index = index; }
            public int Index { get; }
            private int C => _t.A.C1 + Index - 1;
            public string Name { get => Convert.ToString(_t._sheet.Get(_t.A.R1, C)?.Value); set => _t._sheet.Cell(_t.A.R1, C).Value = value; }
            public Range Range => new RangeObject(_t._sheet, new Rect(_t.A.R1, C, _t.A.R2, C));
            /// <summary>
            /// This range runs to the table's last row, the totals row included when ShowTotals is
            /// on, whereas Excel's ListColumn.DataBodyRange stops above the totals row.
            /// </summary>
            public Range DataBodyRange => _t.A.Rows < 2 ? null : new RangeObject(_t._sheet, new Rect(_t.A.R1 + 1, C, _t.A.R2, C));

            public void Delete()
            {
                _t._sheet.Shift(new Rect(_t.A.R1, C, _t.A.R2, C), false, false);
                _t.Area = new RangeObject(_t._sheet, new Rect(_t.A.R1, _t.A.C1, _t.A.R2, _t.A.C2 - 1));
            }
        }

        public class Row : ListRow
        {
            private readonly ListObjectObject _t;
            public Row(ListObjectObject t, int index) { _t = t; Index = index; }
            public int Index { get; }
            public Range Range => new RangeObject(_t._sheet, new Rect(_t.A.R1 + Index, _t.A.C1, _t.A.R1 + Index, _t.A.C2));
        }
    }

    public class PivotCachesObject : PivotCaches
    {
        private readonly WorkbookClass _wb;
        public PivotCachesObject(WorkbookClass wb) { _wb = wb; }
        public int Count => _wb.Caches.Count;

        /// <summary>
        /// SourceType and Version are ignored and the source is only stored, so no data is read
        /// into the cache as Excel does.
        /// </summary>
        public PivotCache Create(XlPivotTableSourceType SourceType, object SourceData = null, object Version = null)
        {
            var cache = new PivotCacheObject(_wb, SourceData);
            _wb.Caches.Add(cache);
            return cache;
        }

        public IEnumerator GetEnumerator() => _wb.Caches.ToList().GetEnumerator();
    }

    public class PivotCacheObject : PivotCache
    {
        private readonly WorkbookClass _wb;
        public PivotCacheObject(WorkbookClass wb, object source) { _wb = wb; SourceData = source is RangeObject r ? r.ToString() : source; }
        public bool EnableRefresh { get; set; } = true;
        public dynamic SourceData { get; }

        /// <summary>Registers a pivot table at the destination; no pivot layout is computed here.</summary>
        public PivotTable CreatePivotTable(object TableDestination, object TableName = null, object ReadData = null, object DefaultVersion = null)
        {
            var dest = TableDestination as RangeObject ?? Reference.Resolve(Convert.ToString(TableDestination), _wb, _wb.ActiveSheetObject) ?? throw Com.Error("The PivotTable report destination is not valid.");
            var name = Com.Missing(TableName) ? "PivotTable" + (dest.Sheet.Pivots.Count + 1) : Convert.ToString(TableName);
            var pivot = new PivotTableObject(dest, name, this);
            dest.Sheet.Pivots.Add(pivot);
            return pivot;
        }
    }

    public class PivotTablesObject : PivotTables
    {
        private readonly WorksheetClass _sheet;
        public PivotTablesObject(WorksheetClass sheet) { _sheet = sheet; }
        public int Count => _sheet.Pivots.Count;

        public PivotTable Item(object Index) => Index is string s
            ? _sheet.Pivots.FirstOrDefault(p => string.Equals(p.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw Com.Error("Unable to get the PivotTables property of the Worksheet class")
            : _sheet.Pivots.ElementAtOrDefault(Convert.ToInt32(Index) - 1) ?? throw Com.Error("Unable to get the PivotTables property of the Worksheet class");

        public IEnumerator GetEnumerator() => _sheet.Pivots.ToList().GetEnumerator();
    }

    public class PivotTableObject : PivotTable
    {
        private PivotCacheObject _cache;
        private readonly RangeObject _at;
        public PivotTableObject(RangeObject at, string name, PivotCacheObject cache) { _at = at; Name = name; _cache = cache; }
        public string Name { get; set; }
        public dynamic SourceData { get => _cache.SourceData; set => _cache = new PivotCacheObject(_at.Sheet.Book, value); }
        /// <summary>No pivot layout is computed here: the whole table (page fields included) is its top-left cell.</summary>
        public Range TableRange2 => _at.TopLeft();
        public PivotCache PivotCache() => _cache;
        /// <summary>The fields placed as rows, columns, pages and data, by name.</summary>
        public readonly List<string> RowFields = new List<string>(), ColumnFields = new List<string>(), PageFields = new List<string>(), DataFields = new List<string>();
        /// <summary>
        /// Any name or index gives a new field here, even one the source lacks, and a number
        /// becomes its own text as the name; Excel raises an error for a field that does not exist.
        /// </summary>
        public PivotField PivotFields(object Index) => new Field(Convert.ToString(Index));

        public dynamic AddFields(object RowFields = null, object ColumnFields = null, object PageFields = null, object AddToTable = null)
        {
            void Put(List<string> list, object fields)
            {
                if (Com.Missing(fields)) return;
                if (!Com.Bool(AddToTable, false)) list.Clear();
                list.AddRange(fields is Array a ? a.Cast<object>().Select(Convert.ToString) : new[] { Convert.ToString(fields) });
            }
            Put(this.RowFields, RowFields);
            Put(this.ColumnFields, ColumnFields);
            Put(this.PageFields, PageFields);
            return true;
        }

        /// <summary>
        /// Caption and Function are ignored and the same field is returned under its source name,
        /// whereas Excel returns a new data field with a caption such as Sum of plus the field
        /// name.
        /// </summary>
        public PivotField AddDataField(object Field, object Caption = null, object Function = null)
        {
            var field = (Field)Field;
            DataFields.Add(field.Name);
            return field;
        }

        public class Field : PivotField
        {
            public Field(string name) { Name = name; }
            public string Name { get; }
        }
        public void ChangePivotCache(object PivotCache) => _cache = (PivotCacheObject)PivotCache;
        /// <summary>No pivot layout is computed here.</summary>
        public dynamic RefreshTable() => true;
    }

    public class ChartObjectsObject : ChartObjects
    {
        private readonly WorksheetClass _sheet;
        public ChartObjectsObject(WorksheetClass sheet) { _sheet = sheet; }
        public int Count => _sheet.Charts.Count;

        public dynamic Item(object Index) => Index is string s
            ? _sheet.Charts.FirstOrDefault(c => string.Equals(c.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw Com.Error("The item with the specified name wasn't found.")
            : _sheet.Charts.ElementAtOrDefault(Convert.ToInt32(Index) - 1) ?? throw Com.Error("The index into the specified collection is out of bounds.");

        public IEnumerator GetEnumerator() => _sheet.Charts.ToList().GetEnumerator();
    }

}
