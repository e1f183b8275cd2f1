// Stand-in for Excel (Microsoft.Office.Interop.Excel): in-memory workbooks and their sheets collection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;
using Newtonsoft.Json;

namespace Microsoft.Office.Interop.Excel
{
    public class WorkbookClass : Workbook
    {
        internal readonly ApplicationClass App;
        internal readonly List<WorksheetClass> SheetList = new List<WorksheetClass>();
        internal readonly List<NameObject> NameList = new List<NameObject>();
        internal readonly List<StyleObject> StyleList = new List<StyleObject> { new StyleObject("Normal") };
        internal readonly List<PivotCacheObject> Caches = new List<PivotCacheObject>();
        internal WorksheetClass ActiveSheetObject;
        internal bool IsReadOnly;
        private string _fullName;

        public WorkbookClass(ApplicationClass app, string name, string fullName)
        {
            App = app;
            Name = name;
            _fullName = fullName;
        }

        public Application Application => App;
        public string Name { get; private set; }
        public string FullName => _fullName ?? Name;
        public string Path => _fullName == null ? "" : System.IO.Path.GetDirectoryName(_fullName);
        public dynamic ActiveSheet => ActiveSheetObject;
        public Names Names => new NamesObject(this, null);
        public Sheets Sheets => new SheetsObject(this, () => SheetList);
        public Sheets Worksheets => Sheets;
        public Styles Styles => new StylesObject(this);
        public bool Saved { get; set; } = true;
        public bool ReadOnly => IsReadOnly;
        public bool ProtectStructure => _protectedWith != null;
        /// <summary>Whether the file is saved with a password to open it (SaveAs Password).</summary>
        public bool HasPassword { get; private set; }
        public bool ForceFullCalculation { get; set; }
        private string _protectedWith;

        public void Protect(object Password = null, object Structure = null, object Windows = null)
        {
            // Windows is ignored, so window protection is never set, whereas Excel protects the
            // workbook's windows when it is true.
            if (Com.Bool(Structure, true)) _protectedWith = Com.Missing(Password) ? "" : Convert.ToString(Password);
        }

        public void Unprotect(object Password = null)
        {
            if (_protectedWith == null) return;
            if (_protectedWith != (Com.Missing(Password) ? "" : Convert.ToString(Password))) throw Com.Error("The password you supplied is not correct.");
            _protectedWith = null;
        }
        /// <summary>No external data connection is kept here.</summary>
        public Connections Connections { get; } = new ConnectionsObject();
        public dynamic SharedWorkspace => null;
        public DocumentProperties CustomDocumentProperties { get; } = new DocumentPropertiesObject();

        internal WorksheetClass FindSheet(string name) => SheetList.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        internal WorksheetClass AddSheet(int at, string name = null)
        {
            if (name == null)
            {
                int n = 1;
                while (FindSheet("Sheet" + n) != null) n++;
                name = "Sheet" + n;
            }
            var sheet = new WorksheetClass(this, name);
            SheetList.Insert(at, sheet);
            sheet.Activate();
            return sheet;
        }

        public void Activate() => App.Activate(this);

        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (App.OnWorkbookBeforeClose(this)) return;
            // A missing SaveChanges closes without saving here; Excel instead asks the user
            // whether to save.
            if (Com.Bool(SaveChanges, false))
            {
                if (!Com.Missing(Filename)) SaveAs(Filename);
                else Save();
            }
            App.Books.Remove(this);
            if (App.Active == this) App.Activate(App.Books.LastOrDefault());
        }

        public void Save()
        {
            if (App.OnWorkbookBeforeSave(this, _fullName == null)) return;
            // A workbook never given a path writes no file here yet is still marked saved, whereas
            // Excel saves it as a new file.
            if (_fullName != null) Write(_fullName);
            Saved = true;
            App.OnWorkbookAfterSave(this, true);
        }

        public void SaveAs(object Filename = null, object FileFormat = null, object Password = null, object WriteResPassword = null, object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange, object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            if (App.OnWorkbookBeforeSave(this, true)) return;
            _fullName = System.IO.Path.GetFullPath(Convert.ToString(Filename));
            if (!Com.Missing(Password)) HasPassword = Convert.ToString(Password).Length > 0;
            Name = System.IO.Path.GetFileName(_fullName);
            Write(_fullName);
            Saved = true;
            App.OnWorkbookAfterSave(this, true);
        }

        public void SaveCopyAs(object Filename = null) => Write(Convert.ToString(Filename));

        /// <summary>No pivot table or connection is computed here: refreshing changes nothing.</summary>
        public void RefreshAll() { }

        public PivotCaches PivotCaches() => new PivotCachesObject(this);

        /// <summary>Writes the sheets' cell texts, one tab-separated line per row, as the stand-in's fixed-format output.</summary>
        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename = null, object Quality = null, object IncludeDocProperties = null, object IgnorePrintAreas = null, object From = null, object To = null, object OpenAfterPublish = null, object FixedFormatExtClassPtr = null)
        {
            // Type, the page range and print areas are ignored and hidden sheets are written too;
            // Excel writes a PDF or XPS file instead.
            var lines = new List<string>();
            foreach (var sheet in SheetList)
            {
                lines.Add(sheet.Name);
                var used = sheet.UsedRect();
                for (int r = used.R1; r <= used.R2; r++)
                    lines.Add(string.Join("\t", Enumerable.Range(used.C1, used.Columns).Select(c => Convert.ToString(sheet.Get(r, c)?.Value))));
            }
            File.WriteAllLines(Convert.ToString(Filename), lines);
        }

        private class Saved_ { public List<SavedSheet> Sheets = new List<SavedSheet>(); public List<string[]> Names = new List<string[]>(); public string ProtectedWith; public bool HasPassword; }
        private class SavedSheet { public string Name; public int Visible; public string Selection; public List<object[]> Cells = new List<object[]>(); public ProtectionObject Protection; public bool TransitionExpEval, TransitionFormEntry; }

        /// <summary>
        /// The stand-in's own file: the sheets' values, formulas, number formats, selections, protection and Lotus options,
        /// the names and the workbook's protection (JSON).
        /// </summary>
        private void Write(string path)
        {
            var saved = new Saved_ { ProtectedWith = _protectedWith, HasPassword = HasPassword };
            foreach (var s in SheetList)
            {
                var ss = new SavedSheet { Name = s.Name, Visible = (int)s.Visible, Selection = s.SelectionRange.get_Address(false, false),
                    Protection = s._protection, TransitionExpEval = s.TransitionExpEval, TransitionFormEntry = s.TransitionFormEntry };
                // Only cells with a value or formula are kept and only their number format, so
                // other formats, comments and formats on empty cells are lost on reload, unlike an
                // Excel file.
                foreach (var kv in s.CellMap.Where(kv => kv.Value.HasContent))
                    ss.Cells.Add(new[] { kv.Key.Item1, kv.Key.Item2, kv.Value.Value, kv.Value.Formula, kv.Value.Get("NumberFormat") });
                saved.Sheets.Add(ss);
            }
            foreach (var n in NameList) saved.Names.Add(new[] { n.Scope?.Name, n.LocalName, n.RefersToText });
            File.WriteAllText(path, JsonConvert.SerializeObject(saved));
        }

        internal static WorkbookClass Load(ApplicationClass app, string path)
        {
            var wb = new WorkbookClass(app, System.IO.Path.GetFileName(path), path);
            Saved_ saved;
            try { saved = JsonConvert.DeserializeObject<Saved_>(File.ReadAllText(path)); }
            catch (Exception ex) { throw Com.Error($"Excel cannot open the file '{wb.Name}': {ex.Message}"); }
            wb._protectedWith = saved?.ProtectedWith;
            wb.HasPassword = saved?.HasPassword ?? false;
            foreach (var ss in saved?.Sheets ?? new List<SavedSheet>())
            {
                var sheet = new WorksheetClass(wb, ss.Name) { Visible = (XlSheetVisibility)ss.Visible, _protection = ss.Protection,
                    TransitionExpEval = ss.TransitionExpEval, TransitionFormEntry = ss.TransitionFormEntry };
                wb.SheetList.Add(sheet);
                if (ss.Selection != null) sheet.SelectionRange = (RangeObject)sheet.Range[ss.Selection];
                foreach (var c in ss.Cells)
                {
                    var cell = sheet.Cell(Convert.ToInt32(c[0]), Convert.ToInt32(c[1]));
                    cell.Value = c[2] is long error ? (object)(int)error : c[2]; // values are kept as doubles: a whole number is an error value
                    cell.Formula = (string)c[3];
                    if (c[4] != null) cell.Set("NumberFormat", c[4]);
                }
            }
            if (wb.SheetList.Count == 0) wb.SheetList.Add(new WorksheetClass(wb, "Sheet1"));
            foreach (var n in saved?.Names ?? new List<string[]>())
                wb.NameList.Add(new NameObject(wb, wb.FindSheet(n[0] ?? ""), n[1], n[2]));
            // The first sheet always becomes active on opening, whereas Excel reopens on the sheet
            // that was active when saved.
            wb.ActiveSheetObject = wb.SheetList[0];
            return wb;
        }
    }

    public class ConnectionsObject : Connections
    {
        public int Count => 0;
        public IEnumerator GetEnumerator() => Enumerable.Empty<WorkbookConnection>().GetEnumerator();
    }

    public class SheetsObject : Sheets
    {
        private readonly WorkbookClass _wb;
        private readonly Func<List<WorksheetClass>> _sheets;

        public SheetsObject(WorkbookClass wb, Func<List<WorksheetClass>> sheets) { _wb = wb; _sheets = sheets; }

        public int Count => _sheets().Count;

        public dynamic this[object Index] => Index is string s
            ? _sheets().FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw Com.Error("Subscript out of range")
            : _sheets().ElementAtOrDefault(Convert.ToInt32(Index) - 1) ?? throw Com.Error("Subscript out of range");

        /// <summary>Adds sheets before Before, after After, or else before the active sheet, as Excel does.</summary>
        public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            WorksheetClass sheet = null;
            for (int i = 0; i < (Com.Missing(Count) ? 1 : Convert.ToInt32(Count)); i++)
            {
                int at = After is WorksheetClass a ? _wb.SheetList.IndexOf(a) + 1
                    : Before is WorksheetClass b ? _wb.SheetList.IndexOf(b)
                    : Math.Max(0, _wb.SheetList.IndexOf(_wb.ActiveSheetObject));
                sheet = _wb.AddSheet(at);
            }
            return sheet;
        }

        /// <summary>
        /// Only the first sheet is activated; Excel selects every sheet of the collection as a
        /// group.
        /// </summary>
        public void Select(object Replace = null) => _sheets().FirstOrDefault()?.Activate();

        public IEnumerator GetEnumerator() => _sheets().ToList().GetEnumerator();
    }
}
