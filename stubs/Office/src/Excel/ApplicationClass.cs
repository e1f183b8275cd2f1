// Stand-in for Excel (Microsoft.Office.Interop.Excel): an in-memory Excel application with its workbooks and events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public class ApplicationClass : Application
    {
        internal readonly List<WorkbookClass> Books = new List<WorkbookClass>();
        internal WorkbookClass Active;
        /// <summary>Cells given to Cut() and not yet pasted.</summary>
        internal RangeObject CutRange;
        /// <summary>The arguments of the last Range.Find, used by FindNext.</summary>
        internal (object What, object LookIn, object LookAt, object SearchOrder, object MatchCase)? LastFind;
        private readonly WorkbooksObject _workbooks;

        public ApplicationClass() { _workbooks = new WorkbooksObject(this); }

        public event AppEvents_NewWorkbookEventHandler NewWorkbook;
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookDeactivateEventHandler WorkbookDeactivate;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookAfterSaveEventHandler WorkbookAfterSave;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetBeforeDeleteEventHandler SheetBeforeDelete;
        public event AppEvents_SheetActivateEventHandler SheetActivate;
        public event AppEvents_SheetDeactivateEventHandler SheetDeactivate;
        public event AppEvents_SheetChangeEventHandler SheetChange;

        internal void OnNewWorkbook(Workbook wb) { if (EnableEvents) NewWorkbook?.Invoke(wb); }
        internal void OnWorkbookOpen(Workbook wb) { if (EnableEvents) WorkbookOpen?.Invoke(wb); }
        internal bool OnWorkbookBeforeClose(Workbook wb) { bool cancel = false; if (EnableEvents) WorkbookBeforeClose?.Invoke(wb, ref cancel); return cancel; }
        internal bool OnWorkbookBeforeSave(Workbook wb, bool saveAsUi) { bool cancel = false; if (EnableEvents) WorkbookBeforeSave?.Invoke(wb, saveAsUi, ref cancel); return cancel; }
        internal void OnWorkbookAfterSave(Workbook wb, bool success) { if (EnableEvents) WorkbookAfterSave?.Invoke(wb, success); }
        internal void OnSheetSelectionChange(object sh, Range target) { if (EnableEvents) SheetSelectionChange?.Invoke(sh, target); }
        internal void OnSheetBeforeDelete(object sh) { if (EnableEvents) SheetBeforeDelete?.Invoke(sh); }
        internal void OnSheetChange(object sh, Range target) { if (EnableEvents) SheetChange?.Invoke(sh, target); }

        internal void Activate(WorkbookClass wb)
        {
            if (Active == wb) return;
            var old = Active;
            Active = wb;
            if (!EnableEvents) return;
            if (old != null) WorkbookDeactivate?.Invoke(old);
            if (wb != null) WorkbookActivate?.Invoke(wb);
        }

        internal void OnSheetActivated(WorksheetClass old, WorksheetClass now)
        {
            if (!EnableEvents) return;
            if (old != null) SheetDeactivate?.Invoke(old);
            SheetActivate?.Invoke(now);
        }

        public Application Application => this;
        public Workbooks Workbooks => _workbooks;
        public Workbook ActiveWorkbook => Active;
        public dynamic ActiveSheet => Active?.ActiveSheetObject;
        public Window ActiveWindow => Active == null ? null : new WindowObject(Active);
        public Range ActiveCell => (Active?.ActiveSheetObject?.SelectionRange)?.TopLeft();
        public dynamic Selection => Active?.ActiveSheetObject?.SelectionRange;
        /// <summary>
        /// Always null in this stub, since it keeps no charts, unlike Excel, which returns the
        /// active chart when one is selected.
        /// </summary>
        public Chart ActiveChart => null;
        public Names Names => Active?.Names;
        public Sheets Worksheets => Active?.Worksheets;
        /// <summary>A reference ("Sheet1!A1", a name) of the active workbook, on the active sheet when it names none.</summary>
        public Indexed<Range> Range => new Indexed<Range>((c1, c2) => RangeObject.FromArguments(Active?.ActiveSheetObject ?? throw Com.Error("No workbook is open."), null, c1, c2));
        public AddIns AddIns { get; } = new AddInsObject();
        public COMAddIns COMAddIns { get; } = new COMAddInsObject();
        public bool AskToUpdateLinks { get; set; } = true;
        private XlCalculation _calculation = XlCalculation.xlCalculationAutomatic;

        /// <summary>Going back to automatic, Excel recalculates the formulas: a host program that calculates them does so on <see cref="Recalculating"/>.</summary>
        public XlCalculation Calculation
        {
            get => _calculation;
            set
            {
                var was = _calculation;
                _calculation = value;
                if (value == XlCalculation.xlCalculationAutomatic && was != value)
                    Recalculating?.Invoke();
            }
        }

        /// <summary>Raised where Excel would recalculate (calculation set back to automatic, a name used by a formula changed, a formula entered); no formula is evaluated here.</summary>
        public event Action Recalculating;
        private bool _nameRecalc;

        /// <summary>In automatic mode Excel recalculates the formulas that use a name whose value changed.</summary>
        internal void NameChanged(WorkbookClass wb, string name)
        {
            if (_calculation != XlCalculation.xlCalculationAutomatic || _nameRecalc || Recalculating == null) return;
            var use = new System.Text.RegularExpressions.Regex($@"(?<![\w.""!]){System.Text.RegularExpressions.Regex.Escape(name)}(?![\w.(])", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!wb.SheetList.Any(s => s.CellMap.Values.Any(c => c.Formula != null && use.IsMatch(c.Formula)))) return;
            FormulaEntered();
        }

        /// <summary>In automatic mode Excel calculates a formula as it is entered.</summary>
        internal void FormulaEntered()
        {
            if (_calculation != XlCalculation.xlCalculationAutomatic || _nameRecalc || Recalculating == null) return;
            _nameRecalc = true;
            try { Recalculating(); }
            finally { _nameRecalc = false; }
        }
        public XlMousePointer Cursor { get; set; } = XlMousePointer.xlDefault;
        public bool DisplayAlerts { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public bool Interactive { get; set; } = true;
        public bool ScreenUpdating { get; set; } = true;
        public XlReferenceStyle ReferenceStyle { get; set; } = XlReferenceStyle.xlA1;
        /// <summary>
        /// A fixed text in this stub, unlike Excel, which reports the version that is actually
        /// running.
        /// </summary>
        public string Version => "16.0";
        /// <summary>The handle of Excel's main window: the host sets it to the window it makes (0 without one).</summary>
        public int Hwnd { get; set; }

        /// <summary>A file dialog offering the active workbook's folder, unless its InitialFileName names another.</summary>
        public Indexed<FileDialog> FileDialog => new Indexed<FileDialog>((type, _) => new FileDialogObject(Active?.Path));

        /// <summary>No dialog is shown here: the Save As dialog is cancelled (false), as Excel returns then.</summary>
        public dynamic GetSaveAsFilename(object InitialFilename = null, object FileFilter = null, object FilterIndex = null, object Title = null, object ButtonText = null) => false;

        /// <summary>No window takes keys here.</summary>
        public void SendKeys(object Keys, object Wait = null) { }

        /// <summary>No formula is evaluated: a reference or a name gives its range, a number or a quoted text itself, anything else #NAME?.</summary>
        public dynamic Evaluate(object Name)
        {
            var text = Convert.ToString(Name)?.Trim() ?? "";
            if (text.StartsWith("=")) text = text.Substring(1).Trim();
            var range = Active == null ? null : Reference.Resolve(text, Active, Active.ActiveSheetObject);
            if (range != null) return range;
            if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
            if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\"")) return text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
            return CellErrors.Name;
        }

        public Range Intersect(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null, object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null, object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null)
        {
            var result = RangeObject.Intersect((RangeObject)Arg1, (RangeObject)Arg2);
            foreach (var more in new[] { Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15, Arg16, Arg17, Arg18, Arg19, Arg20, Arg21, Arg22, Arg23, Arg24, Arg25, Arg26, Arg27, Arg28, Arg29, Arg30 })
                if (more is RangeObject r) result = RangeObject.Intersect(result, r);
            return result;
        }

        /// <summary>The areas of all the ranges, which must stand on one sheet.</summary>
        public Range Union(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null, object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null, object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null)
        {
            var ranges = new object[] { Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15, Arg16, Arg17, Arg18, Arg19, Arg20, Arg21, Arg22, Arg23, Arg24, Arg25, Arg26, Arg27, Arg28, Arg29, Arg30 }.OfType<RangeObject>().ToList();
            if (ranges.Select(r => r.Sheet).Distinct().Count() != 1) throw Com.Error("Method 'Union' of object '_Application' failed");
            return new RangeObject(ranges[0].Sheet, ranges.SelectMany(r => r.Rects).ToList());
        }
    }

    /// <summary>The error values Excel keeps in cells (as the interop assembly returns them).</summary>
    public static class CellErrors
    {
        public const int Null = -2146826288, Div0 = -2146826281, Value = -2146826273, Ref = -2146826265, Name = -2146826259, Num = -2146826252, NA = -2146826246;
        public static bool Is(object value) => value is int i && i >= Null && i <= NA;
        /// <summary>What the cell shows for the error value.</summary>
        public static string Text(int value) =>
            value == Null ? "#NULL!" : value == Div0 ? "#DIV/0!" : value == Value ? "#VALUE!" : value == Ref ? "#REF!" : value == Name ? "#NAME?" : value == Num ? "#NUM!" : "#N/A";
    }

    public class WorkbooksObject : Workbooks
    {
        private readonly ApplicationClass _app;
        public WorkbooksObject(ApplicationClass app) { _app = app; }

        public int Count => _app.Books.Count;

        public Workbook this[object Index] => Index is string s
            ? _app.Books.FirstOrDefault(b => string.Equals(b.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw Com.Error("Subscript out of range")
            : _app.Books.ElementAtOrDefault(Convert.ToInt32(Index) - 1) ?? throw Com.Error("Subscript out of range");

        /// <summary>
        /// Template is ignored in this stub, unlike Excel, which builds the new workbook from the
        /// given template file or sheet type.
        /// </summary>
        public Workbook Add(object Template = null)
        {
            int n = 1;
            while (_app.Books.Any(b => b.Name == "Book" + n)) n++;
            var wb = new WorkbookClass(_app, "Book" + n, null);
            wb.AddSheet(0);
            _app.Books.Add(wb);
            _app.Activate(wb);
            _app.OnNewWorkbook(wb);
            return wb;
        }

        /// <summary>Opens a workbook saved by this stand-in (see WorkbookClass.Save), or a new empty one under that path.</summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null)
        {
            // UpdateLinks, Format and Password are ignored in this stub, unlike Excel, which acts
            // on them while opening.
            var full = System.IO.Path.GetFullPath(Filename);
            var open = _app.Books.FirstOrDefault(b => string.Equals(b.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (open != null) { _app.Activate(open); return open; }
            if (!System.IO.File.Exists(full)) throw Com.Error($"Sorry, we couldn't find {Filename}.");
            var wb = WorkbookClass.Load(_app, full);
            wb.IsReadOnly = ExcelErrorFree(ReadOnly);
            _app.Books.Add(wb);
            _app.Activate(wb);
            _app.OnWorkbookOpen(wb);
            return wb;
        }

        private static bool ExcelErrorFree(object o) => Com.Bool(o, false);

        public IEnumerator GetEnumerator() => _app.Books.ToList().GetEnumerator();
    }

    public class WindowObject : Window
    {
        private readonly WorkbookClass _wb;
        public WindowObject(WorkbookClass wb) { _wb = wb; }
        /// <summary>
        /// Only the active sheet counts as selected in this stub, unlike Excel, where several
        /// grouped sheets can be selected at once.
        /// </summary>
        public Sheets SelectedSheets => new SheetsObject(_wb, () => new List<WorksheetClass> { _wb.ActiveSheetObject });
        /// <summary>
        /// The value is kept only on this object, and ActiveWindow makes a new one on each call, so
        /// a value set through ActiveWindow is gone on the next read, unlike Excel, where the
        /// window keeps its frozen panes.
        /// </summary>
        public bool FreezePanes { get; set; }
    }

    public class AddInsObject : AddIns
    {
        /// <summary>
        /// Always empty in this stub, unlike Excel, which lists the add-ins it knows of.
        /// </summary>
        public IEnumerator GetEnumerator() => Enumerable.Empty<AddIn>().GetEnumerator();
    }
}
