/*
 * Keeps each workbook's widget collection under its file path, creating an empty one tied to the
 * shared Ctrl the first time a file is looked up. A second cache holds one collection per file and
 * sheet, keyed "file|sheet" ignoring case. That cache is rebuilt on every sheet lookup by scanning
 * the used range of the matching open workbook through the add-in tasks. The aggregate members
 * walk every file's collection to clean its data or gather schema ids.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using AddinInterfaces.Interfaces;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace AddinInterfaces.Models.Widgets
{
    public class FileWidgets: ConcurrentDictionary<string, Widgets>
    {
        public ControlObjects Ctrl { get; set; } 

        /// <summary>
        /// Stores file's widgets under toFile as well; an unknown source file leaves everything
        /// unchanged. The placeholder added for a new toFile is overwritten by the assignment
        /// below.
        /// </summary>
        public void AttachFrom(string file, string toFile)
        {
            if (!ContainsKey(file))
            {
                return;
            }
            if (!ContainsKey(toFile))
            {
                TryAdd(toFile, new Widgets { Ctrl = Ctrl});
            }
            this[toFile] = this[file];
        }

        /// <summary>
        /// Get-or-create: an unknown file gets an empty collection bound to Ctrl. If another thread
        /// added the key first, TryAdd leaves its entry, and the indexer returns whatever is
        /// stored.
        /// </summary>
        public Widgets For(string file)
        {
            if (!ContainsKey(file))
            {
                TryAdd(file, new Widgets { Ctrl = Ctrl });
            }
            return this[file];
        }

        /// <summary>
        /// The widgets of one sheet of a file, under "file|sheet", as <see cref="For(string, string)"/> last found them.
        /// </summary>
        public ConcurrentDictionary<string, Widgets> SheetWidgets { get; } = new ConcurrentDictionary<string, Widgets>(System.StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// The file's widgets whose formulas stand in that sheet's cells, found anew in the open workbook of that
        /// path (one instance per sheet); null when no open workbook of that path has the sheet.
        /// </summary>
        public Widgets For(string file, string sheetName)
        {
            // Finds the open workbook whose full path equals file ignoring case; a null anywhere
            // in the Ctrl chain yields no book.
            var book = Ctrl?.WP?.ActiveWorkBook?.Application.Workbooks.Cast<Workbook>()
                .FirstOrDefault(b => string.Equals(b.FullName, file, System.StringComparison.OrdinalIgnoreCase));
            // Returns null both when no workbook matched and when that workbook lacks the sheet;
            // the pattern also binds sheet for the scan below.
            if (!(book?.TryGetWorksheetByName(sheetName) is _Worksheet sheet))
            {
                return null;
            }
            // The same instance is reused for a given file and sheet, so a caller holding an
            // earlier result sees it refilled.
            var widgets = SheetWidgets.GetOrAdd(file + "|" + sheetName, _ => new Widgets { Ctrl = Ctrl });
            // Cleared before the refill so widgets whose formulas have left the sheet drop out.
            widgets.Clear();
            // Scans the sheet's whole used range and keeps only the Widget of each wrapper
            // returned.
            widgets.AddRange(Ctrl.AddinTasks.GetCurrentWidgets(file, sheet.UsedRange, int.MaxValue, true).WidgetsWrap.Select(w => w.Widget));
            return widgets;
        }

        /// <summary>
        /// Delegates to each file's collection in turn.
        /// </summary>
        public void CleanAllData()
        {
            foreach (var widgets in Values)
            {
                widgets.CleanAllData();
            }
        }

        public Widgets For(ICallContext context)
        {
            return For(context.FilePath);
        }

        /// <summary>
        /// A snapshot of the file keys taken at the time of the call.
        /// </summary>
        public List<string> AllFiles => Keys.ToList();

        /// <summary>
        /// Schema ids of every file's widgets whose config is not a new formula; an id appearing in
        /// several files is listed once per occurrence.
        /// </summary>
        public List<int> AllNonFunctionWidgetIds
        {
            get
            {
                var ret = new List<int>();
                foreach (var widget in Values)
                {
                    ret.AddRange(widget.Values.Where(a => !WidgetHelpers.IsNewFormula(a.Config)).Select(o=>o.SchemaId));
                }
                return ret;
            }
        }

        /// <summary>
        /// Each file's own function ids, concatenated without removing duplicates.
        /// </summary>
        public List<int> AllFunctionWidgetIds
        {
            get
            {
                var ret = new List<int>();
                foreach (var widget in Values)
                {
                    ret.AddRange(widget.AllFunctionWidgetIds);
                }
                return ret;
            }
        }
    }
}
