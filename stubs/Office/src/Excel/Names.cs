// Stand-in for Excel (Microsoft.Office.Interop.Excel): defined names of an in-memory workbook (workbook or sheet scope).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class NameObject : Microsoft.Office.Interop.Excel.Name
    {
        private readonly WorkbookClass _wb;
        /// <summary>The sheet a sheet-level name belongs to; null for a workbook-level name.</summary>
        internal readonly WorksheetClass Scope;
        internal string LocalName;
        /// <summary>"=Sheet1!$A$1" or any other text the name was given.</summary>
        internal string RefersToText;

        public NameObject(WorkbookClass wb, WorksheetClass scope, string localName, string refersTo)
        {
            _wb = wb;
            Scope = scope;
            LocalName = localName;
            RefersToText = refersTo;
        }

        internal bool Matches(string name, WorksheetClass sheet)
            => string.Equals(LocalName, name, StringComparison.OrdinalIgnoreCase) && (Scope == null || Scope == sheet);

        internal static string Text(object refersTo)
            => refersTo is RangeObject r ? "=" + Reference.Quote(r.Sheet.Name) + "!" + r.get_Address()
            : Convert.ToString(refersTo) is string s && s.StartsWith("=") ? s : "=" + Convert.ToString(refersTo);

        internal RangeObject RefersToRangeOrNull() => Reference.Resolve(RefersToText, _wb, Scope ?? _wb.ActiveSheetObject);

        internal void SheetDeleted(WorksheetClass sheet)
        {
            var r = RefersToRangeOrNull();
            if (r == null && RefersToText.Contains(Reference.Quote(sheet.Name) + "!") || r?.Sheet == sheet) RefersToText = "=#REF!";
        }

        /// <summary>Follows cells inserted or deleted on a sheet, as Excel moves and stretches the names.</summary>
        internal void Shift(WorksheetClass sheet, Rect at, bool vertical, bool insert)
        {
            var r = RefersToRangeOrNull();
            if (r == null || r.Sheet != sheet) return;
            int n = vertical ? at.Rows : at.Columns, start = vertical ? at.R1 : at.C1, end = vertical ? at.R2 : at.C2;
            var rects = new List<Rect>();
            foreach (var a in r.Rects)
            {
                bool inBand = vertical ? a.C1 >= at.C1 && a.C2 <= at.C2 : a.R1 >= at.R1 && a.R2 <= at.R2;
                int lo = vertical ? a.R1 : a.C1, hi = vertical ? a.R2 : a.C2;
                if (inBand && insert)
                {
                    if (lo >= start) lo += n;
                    if (hi >= start) hi += n;
                }
                else if (inBand)
                {
                    int newLo = lo > end ? lo - n : lo >= start ? start : lo, newHi = hi > end ? hi - n : hi >= start ? start - 1 : hi;
                    if (newHi < newLo) { RefersToText = "=#REF!"; return; }
                    lo = newLo; hi = newHi;
                }
                rects.Add(vertical ? new Rect(lo, a.C1, hi, a.C2) : new Rect(a.R1, lo, a.R2, hi));
            }
            RefersToText = Text(new RangeObject(sheet, rects));
        }

        public Application Application => _wb.App;
        public dynamic Parent => (object)Scope ?? _wb;
        public string Name
        {
            get => Scope == null ? LocalName : Reference.Quote(Scope.Name) + "!" + LocalName;
            set => LocalName = value.Contains("!") ? value.Substring(value.LastIndexOf('!') + 1) : value;
        }
        public dynamic RefersTo { get => RefersToText; set => Set(Text(value)); }
        public dynamic RefersToR1C1
        {
            get => RefersToRangeOrNull() is RangeObject r ? "=" + Reference.Quote(r.Sheet.Name) + "!" + r.get_Address(ReferenceStyle: XlReferenceStyle.xlR1C1) : RefersToText;
            set => Set(Text(value));
        }
        public Range RefersToRange => RefersToRangeOrNull() ?? throw Com.Error("Application-defined or object-defined error");
        public string Value { get => RefersToText; set => Set(Text(value)); }

        /// <summary>A new value: the formulas that use the name are recalculated, as in Excel.</summary>
        internal void Set(string refersTo)
        {
            var changed = refersTo != RefersToText;
            RefersToText = refersTo;
            if (changed) _wb.App.NameChanged(_wb, LocalName);
        }
        public string Comment { get; set; } = "";
        public bool Visible { get; set; } = true;
        /// <summary>
        /// Delete only takes the name out of the list and does not call NameChanged, so formulas
        /// that use it are not recalculated here, while in Excel they turn to #NAME? errors.
        /// </summary>
        public void Delete() => _wb.NameList.Remove(this);
    }

    public class NamesObject : Names
    {
        private readonly WorkbookClass _wb;
        private readonly WorksheetClass _sheet;

        /// <summary>The names of a workbook (all of them), or of one sheet (<paramref name="sheet"/>).</summary>
        public NamesObject(WorkbookClass wb, WorksheetClass sheet) { _wb = wb; _sheet = sheet; }

        private List<NameObject> List => _sheet == null ? _wb.NameList : _wb.NameList.Where(n => n.Scope == _sheet).ToList();

        public int Count => List.Count;

        public Microsoft.Office.Interop.Excel.Name Item(object Index = null, object IndexLocal = null, object RefersTo = null)
        {
            NameObject found;
            if (Index is string s)
            {
                var bang = s.LastIndexOf('!');
                var sheet = bang >= 0 ? _wb.FindSheet(s.Substring(0, bang).Trim('\'')) : _sheet;
                var local = bang >= 0 ? s.Substring(bang + 1) : s;
                found = List.FirstOrDefault(n => n.Scope == sheet && string.Equals(n.LocalName, local, StringComparison.OrdinalIgnoreCase))
                    ?? (bang < 0 && _sheet == null ? List.FirstOrDefault(n => string.Equals(n.LocalName, local, StringComparison.OrdinalIgnoreCase)) : null);
            }
            else if (!Com.Missing(Index)) found = List.ElementAtOrDefault(Convert.ToInt32(Index) - 1);
            else found = List.FirstOrDefault(n => string.Equals(n.RefersToText, NameObject.Text(RefersTo), StringComparison.OrdinalIgnoreCase));
            return found ?? throw Com.Error("Invalid procedure call or argument");
        }

        /// <summary>
        /// MacroType, ShortcutKey, Category and CategoryLocal are ignored here, whereas Excel uses
        /// them for names that stand for macros.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Name Add(object Name = null, object RefersTo = null, object Visible = null, object MacroType = null, object ShortcutKey = null, object Category = null, object NameLocal = null, object RefersToLocal = null, object CategoryLocal = null, object RefersToR1C1 = null, object RefersToR1C1Local = null)
        {
            var text = Convert.ToString(Com.Missing(Name) ? NameLocal : Name);
            var bang = text.LastIndexOf('!');
            var scope = bang >= 0 ? _wb.FindSheet(text.Substring(0, bang).Trim('\'')) : _sheet;
            var local = text.Substring(bang + 1);
            // Only a leading digit is rejected, so a name that begins with a period passes and no
            // length is checked, unlike Excel, which needs a letter, underscore or backslash first
            // and allows at most 255 characters.
            if (local.Length == 0 || char.IsDigit(local[0]) || local.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_' && ch != '.' && ch != '\\') || Rect.Parse(local) != null)
                throw Com.Error("The syntax of this name isn't correct.");
            var refersTo = NameObject.Text(!Com.Missing(RefersTo) ? RefersTo : !Com.Missing(RefersToR1C1) ? RefersToR1C1 : RefersToLocal);
            var name = _wb.NameList.FirstOrDefault(n => n.Scope == scope && string.Equals(n.LocalName, local, StringComparison.OrdinalIgnoreCase));
            if (name == null) { _wb.NameList.Add(name = new NameObject(_wb, scope, local, refersTo)); _wb.App.NameChanged(_wb, local); }
            else name.Set(refersTo);
            name.Visible = Com.Bool(Visible, true);
            _wb.Saved = false;
            return name;
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }
}
