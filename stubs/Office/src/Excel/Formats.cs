// Stand-in for Excel (Microsoft.Office.Interop.Excel): fonts, fills, borders, styles and conditional formats kept per cell.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>Reads and writes one format property ("Font.Bold") of the cells behind it, or of a style.</summary>
    public abstract class FormatPart
    {
        private readonly Func<string, object> _get;
        private readonly Action<string, object> _set;
        private readonly string _prefix;

        protected FormatPart(Func<string, object> get, Action<string, object> set, string prefix) { _get = get; _set = set; _prefix = prefix; }

        protected dynamic Get(string prop) => _get(_prefix + prop);
        protected void Set(string prop, object value) => _set(_prefix + prop, value is Enum e ? Convert.ToInt32(e) : value);
    }

    public class FontObject : FormatPart, Font
    {
        public FontObject(Func<string, object> get, Action<string, object> set, string prefix) : base(get, set, prefix) { }
        public dynamic Bold { get => Get("Bold"); set => Set("Bold", Convert.ToBoolean(value)); }
        public dynamic Italic { get => Get("Italic"); set => Set("Italic", Convert.ToBoolean(value)); }
        public dynamic Underline { get => Get("Underline"); set => Set("Underline", value is bool b ? (b ? 2 : -4142) : value); }
        public dynamic Color { get => Get("Color"); set => Set("Color", Convert.ToDouble(value)); }
        public dynamic Name { get => Get("Name"); set => Set("Name", value); }
        public dynamic Size { get => Get("Size"); set => Set("Size", Convert.ToDouble(value)); }
    }

    public class InteriorObject : FormatPart, Interior
    {
        public InteriorObject(Func<string, object> get, Action<string, object> set, string prefix) : base(get, set, prefix) { }
        public dynamic Color { get => Get("Color"); set { Set("Color", Convert.ToDouble(value)); Set("Pattern", (int)XlPattern.xlPatternSolid); } }
        public dynamic ColorIndex { get => Get("ColorIndex"); set => Set("ColorIndex", value); }
        public dynamic Pattern { get => Get("Pattern"); set => Set("Pattern", value); }
        public dynamic PatternColor { get => Get("PatternColor"); set => Set("PatternColor", Convert.ToDouble(value)); }
        public dynamic PatternColorIndex { get => Get("PatternColorIndex"); set => Set("PatternColorIndex", value); }
    }

    public class BorderObject : FormatPart, Border
    {
        public BorderObject(Func<string, object> get, Action<string, object> set, string prefix) : base(get, set, prefix) { }
        public dynamic Color { get => Get("Color"); set => Set("Color", Convert.ToDouble(value)); }
        public dynamic LineStyle { get => Get("LineStyle"); set => Set("LineStyle", value); }
        public dynamic Weight { get => Get("Weight"); set => Set("Weight", value); }
    }

    public class BordersObject : Borders
    {
        private static readonly XlBordersIndex[] Edges = { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeRight };
        private readonly Func<string, object> _get;
        private readonly Action<string, object> _set;
        public BordersObject(Func<string, object> get, Action<string, object> set) { _get = get; _set = set; }
        public Border this[XlBordersIndex Index] => new BorderObject(_get, _set, "Border" + (int)Index + ".");
        public IEnumerator GetEnumerator() => Edges.Select(e => this[e]).GetEnumerator();
    }

    public class StyleObject : Style
    {
        private readonly CellData _props = new CellData();
        public StyleObject(string name) { Name = name; }
        internal WorkbookClass Book;
        public string Name { get; }
        public Font Font => new FontObject(_props.Get, _props.Set, "Font.");
        public Interior Interior => new InteriorObject(_props.Get, _props.Set, "Interior.");
        public Borders Borders => new BordersObject(_props.Get, _props.Set);
        public dynamic NumberFormat { get => _props.Get("NumberFormat"); set => _props.Set("NumberFormat", value); }
        public dynamic HorizontalAlignment { get => _props.Get("HorizontalAlignment"); set => _props.Set("HorizontalAlignment", Convert.ToInt32(value)); }
        public dynamic VerticalAlignment { get => _props.Get("VerticalAlignment"); set => _props.Set("VerticalAlignment", Convert.ToInt32(value)); }

        public dynamic Delete()
        {
            if (Name == "Normal") throw Com.Error("Delete method of Style class failed");
            Book?.StyleList.Remove(this);
            return true;
        }
    }

    public class StylesObject : Styles
    {
        private readonly WorkbookClass _wb;
        public StylesObject(WorkbookClass wb) { _wb = wb; }
        public int Count => _wb.StyleList.Count;

        public Style this[object Index] => Index is string s
            ? _wb.StyleList.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw Com.Error("Subscript out of range")
            : _wb.StyleList.ElementAtOrDefault(Convert.ToInt32(Index) - 1) ?? throw Com.Error("Subscript out of range");

        /// <summary>
        /// BasedOn is ignored, and the new style starts with an empty property set of its own;
        /// Excel bases a new style on the given cell or, without one, on the Normal style.
        /// </summary>
        public Style Add(string Name, object BasedOn = null)
        {
            if (_wb.StyleList.Any(x => string.Equals(x.Name, Name, StringComparison.OrdinalIgnoreCase))) throw Com.Error("Add method of Styles class failed");
            var style = new StyleObject(Name) { Book = _wb };
            _wb.StyleList.Add(style);
            return style;
        }

        public IEnumerator GetEnumerator() => _wb.StyleList.ToList().GetEnumerator();
    }

    public class FormatConditionObject : FormatCondition
    {
        private readonly CellData _props = new CellData();
        internal readonly RangeObject Target;
        public FormatConditionObject(RangeObject target, XlFormatConditionType type, object formula1) { Target = target; Type = (int)type; Formula1 = formula1; }
        /// <summary>The type it was added as (Excel's XlFormatConditionType, read as a number).</summary>
        public int Type { get; }
        public dynamic Formula1 { get; }
        public Interior Interior => new InteriorObject(_props.Get, _props.Set, "Interior.");
        public Font Font => new FontObject(_props.Get, _props.Set, "Font.");
        public void Delete() => Target.Sheet.Conditions.Remove(this);
        /// <summary>A data bar's fill colour (kept, not drawn).</summary>
        public DataBarColor BarColor { get; } = new DataBarColor();
    }

    public class DataBarColor
    {
        public object Color { get; set; }
    }

    /// <summary>The conditional formats that touch a range.</summary>
    public class FormatConditionsObject : FormatConditions
    {
        private readonly RangeObject _range;
        public FormatConditionsObject(RangeObject range) { _range = range; }

        private List<FormatConditionObject> List => _range.Sheet.Conditions.Where(f => RangeObject.Intersect(f.Target, _range) != null).ToList();

        public int Count => List.Count;

        /// <summary>1-based, as Excel counts.</summary>
        public dynamic this[object Index] => List[System.Convert.ToInt32(Index) - 1];

        /// <summary>
        /// Operator and Formula2 are ignored and only Formula1 is kept; Excel uses them for
        /// cell-value conditions, such as a value between two limits.
        /// </summary>
        public dynamic Add(XlFormatConditionType Type, object Operator = null, object Formula1 = null, object Formula2 = null)
        {
            var condition = new FormatConditionObject(_range, Type, Formula1);
            _range.Sheet.Conditions.Add(condition);
            return condition;
        }

        public dynamic AddDatabar() => Add(XlFormatConditionType.xlDatabar);

        public void Delete()
        {
            foreach (var f in List) f.Delete();
        }

        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }
}
