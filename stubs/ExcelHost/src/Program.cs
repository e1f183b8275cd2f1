// Stand-in for Excel loading the add-in through Excel-DNA: writes the session file pointing at the backend stand-in,
// builds the stand-in Excel with a saved workbook, calls ValsaNix.AutoOpen, reads RibbonControllerDr's GetCustomUI,
// calls OnLoad, presses each control id given on the command line, calls each worksheet function given there
// (=NAME(args)) as Excel would, types each value given there into its cell (cell=value) and adds each sheet named
// there (sheet:NAME), as a user does, and prints the workbook's cells.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using AddinAPI;
using DotNetUtils;
using ExcelDna.Integration;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using TelteBex;

namespace ExcelHost
{
    /// <summary>Excel's part, step by step; the tests start the add-in through these too.</summary>
    public static class Host
    {
        /// <summary>
        /// The add-in counts a session only while the desktop app (TalveZoSync) runs: unless it does, a process of that
        /// name is started that only waits (a copy of sleep), and ended by the caller.
        /// </summary>
        public static Process StartDesktopApp()
            => Hosts.Session.StartDesktopApp();

        /// <summary>
        /// The desktop app's part for the commands the add-in writes (stubs/Hosts/DesktopApp.cs): each one the add-in
        /// waits on is answered as a user taking the first offer, from this backend's data. Runs until stopped.
        /// </summary>
        public static void AnswerDesktopApp(CancellationTokenSource stop, string backend)
        {
            var app = new Hosts.DesktopApp(AddinUtils.AppContext.AppStoragePath, backend);
            stop.Token.Register(app.Dispose);
        }

        /// <summary>The desktop app writes these at sign-in; here they point the add-in at the backend stand-in.</summary>
        public static void WriteSession(string backend)
            => Hosts.Session.Write(backend);

        /// <summary>A saved workbook (its full name keys the add-in's file data): regions in column A, B2 selected.</summary>
        public static Workbook MakeWorkbook(ApplicationClass app, string name = "Quarterly.xlsx")
        {
            var book = app.Workbooks.Add();
            Worksheet sheet = book.ActiveSheet;
            sheet.Range["A1"].Value2 = "Region";
            sheet.Range["B1"].Value2 = "Revenue";
            sheet.Range["A2"].Value2 = "North";
            sheet.Range["A3"].Value2 = "South";
            sheet.Range["A4"].Value2 = "East";
            sheet.Range["B2"].Select();
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ExcelHost")).FullName;
            book.SaveAs(Path.Combine(folder, name));
            return book;
        }

        /// <summary>Excel-DNA's part: the add-in's AutoOpen, then the ribbon's XML and OnLoad; the open workbook is claimed on the UI thread.</summary>
        public static RibbonControllerDr Load(ApplicationClass app, out IExcelAddIn addIn, out string ribbonXml)
        {
            ExcelDnaUtil.Application = app;
            addIn = new ValsaNix();
            addIn.AutoOpen();
            var ribbon = new RibbonControllerDr();
            ribbonXml = ribbon.GetCustomUI("Microsoft.Excel.Workbook");
            ribbon.OnLoad(new Hosts.RibbonUI());
            Pump();
            return ribbon;
        }

        /// <summary>
        /// Excel's main window, whose handle is the application's Hwnd (made on this thread unless made already), and the
        /// person at the add-in's windows (stubs/Hosts/Windows.cs); a select: reply selects the range as a user does.
        /// </summary>
        public static void MakeMainWindow(ApplicationClass app)
        {
            app.Hwnd = Hosts.Windows.Main == null ? Hosts.Windows.Start("Excel") : Hosts.Windows.Main.Handle.ToInt32();
            Hosts.Windows.Select = address =>
            {
                Range range = app.Range[address];
                ((Worksheet)range.Worksheet).Activate();
                range.Select();
            };
        }

        /// <summary>A control of the ribbon XML with its tag; the window is its context, as in Excel.</summary>
        public static IRibbonControl Control(ApplicationClass app, string ribbonXml, string id) =>
            new Hosts.Control { Id = id, Tag = Regex.Match(ribbonXml, $"id='{Regex.Escape(id)}'[^>]*?tag='([^']*)'").Groups[1].Value, Context = app.ActiveWindow };

        /// <summary>What Office would show of the control: it and each container above it that has a getVisible, with the ribbon's answer.</summary>
        public static (string Id, bool Visible)[] Visibility(RibbonControllerDr ribbon, ApplicationClass app, string ribbonXml, string id) =>
            Hosts.Session.Visibility(ribbonXml, id, c => ribbon.OnRibbonVisible(Control(app, ribbonXml, c)));

        /// <summary>A button calls OnRibbonClick, a toggle button OnRibbonCheckboxDo with its new state; then the UI thread is pumped.</summary>
        public static void Press(RibbonControllerDr ribbon, string ribbonXml, IRibbonControl control)
        {
            if (ribbonXml.Contains($"<toggleButton id='{control.Id}'"))
                ribbon.OnRibbonCheckboxDo(control, !ribbon.OnRibbonCheckBoxGetPressed(control));
            else
                ribbon.OnRibbonClick(control);
            Pump();
        }

        /// <summary>
        /// OnRibbonClick is async void, as Office wants: the host pumps the UI thread's messages (where the
        /// handler's continuations are posted) for PRESS_WAIT_MS, 3000 by default.
        /// </summary>
        public static void Pump()
        {
            var until = DateTime.Now.AddMilliseconds(int.TryParse(Environment.GetEnvironmentVariable("PRESS_WAIT_MS"), out var ms) ? ms : 3000);
            while (DateTime.Now < until)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>The worksheet function registered under this name (ExcelFunction's Name, else the method's).</summary>
        public static MethodInfo Function(string name) => typeof(NewCustomFunctions).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(m => m.GetCustomAttribute<ExcelFunctionAttribute>() is ExcelFunctionAttribute a && string.Equals(a.Name ?? m.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Enters "=NAME(args)" into the cell (the active cell unless "B5=NAME(args)" names one) and calls the function
        /// as Excel does: the cell is the caller, the arguments are literals, references (their values) or
        /// nested worksheet functions, converted to the parameters' types.
        /// </summary>
        public static object Calculate(ApplicationClass app, string entry)
        {
            var at = entry.IndexOf('=');
            Range cell = at > 0 ? app.Range[entry.Substring(0, at)] : app.ActiveCell;
            var formula = entry.Substring(at);
            cell.Formula = formula;
            XlCall.Caller = new ExcelReference(cell);
            try { return Keep(cell, Evaluate(app, formula.Substring(1), cell.Worksheet.Name)); }
            finally { XlCall.Caller = null; }
        }

        /// <summary>A sheet added after the last one under this name, as a user (or an agent) adds one; Excel activates it.</summary>
        public static Worksheet AddSheet(Workbook book, string name)
        {
            Worksheet sheet = book.Worksheets.Add(After: book.Worksheets[book.Worksheets.Count]);
            sheet.Name = name;
            return sheet;
        }

        /// <summary>A value typed into a cell ("Sheet!A2" or "A2"): Excel raises SheetChange, as when a user types it.</summary>
        public static void Type(ApplicationClass app, string cell, string value) => app.Range[cell].Value2 = value;

        /// <summary>The values the host last calculated for the workbook's worksheet-function cells, by address.</summary>
        public static readonly System.Collections.Generic.Dictionary<string, object> Calculated = new System.Collections.Generic.Dictionary<string, object>();

        /// <summary>
        /// Excel's recalculation: each cell whose formula calls a worksheet function of the add-in is calculated with
        /// that cell as the caller (the formula is left as it is); each value is kept in its cell and in <see cref="Calculated"/>.
        /// </summary>
        public static void Recalculate(ApplicationClass app)
        {
            foreach (Worksheet sheet in app.ActiveWorkbook.Worksheets)
                foreach (Range cell in sheet.UsedRange.Cells)
                {
                    var formula = (bool)cell.HasFormula ? Convert.ToString(cell.Formula) : "";
                    var call = Regex.Match(formula, @"^=@?([\w.]+)\(");
                    if (!call.Success || Function(call.Groups[1].Value) == null)
                        continue;
                    XlCall.Caller = new ExcelReference(cell);
                    try { Calculated[$"{sheet.Name}!{cell.get_Address(false, false)}"] = Keep(cell, Evaluate(app, formula.Substring(1), sheet.Name)); }
                    finally { XlCall.Caller = null; }
                }
        }

        /// <summary>
        /// Excel keeps a function's result in its cell, as Excel-DNA hands it over: an error as its error value, a number
        /// as a double, an array's first element, nothing as 0.
        /// </summary>
        private static object Keep(Range cell, object value)
        {
            ((RangeObject)cell).SetCalculated(Held(value));
            return value;
        }

        private static object Held(object value) =>
            value is Array a ? Held(a.Cast<object>().FirstOrDefault())
            : value is ExcelError e ? CellErrors.Null + (int)e
            : value == null || value is ExcelEmpty || value is ExcelMissing ? 0.0
            : value is int || value is long || value is short || value is float || value is decimal ? Convert.ToDouble(value) : value;

        /// <summary>A workbook name that holds a constant (as the add-in's control names do) gives that constant, as in Excel.</summary>
        private static object NameConstant(ApplicationClass app, string text)
        {
            foreach (Name name in app.ActiveWorkbook.Names)
                if (string.Equals(name.Name, text, StringComparison.OrdinalIgnoreCase))
                    return Convert.ToString(name.RefersTo).TrimStart('=').Trim('"');
            return null;
        }

        /// <summary>A reference without a sheet stands on the caller's sheet (sheetName), as in Excel.</summary>
        private static object Evaluate(ApplicationClass app, string text, string sheetName)
        {
            text = text.Trim();
            if (text.Length == 0) return ExcelMissing.Value;
            if (text.StartsWith("\"")) return text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
            if (bool.TryParse(text, out var b)) return b;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            var call = Regex.Match(text, @"^@?([\w.]+)\((.*)\)$", RegexOptions.Singleline);
            if (call.Success)
            {
                var method = Function(call.Groups[1].Value);
                if (method == null) return ExcelError.ExcelErrorName;
                var ps = method.GetParameters();
                var args = Split(call.Groups[2].Value).Select(a => Evaluate(app, a, sheetName)).ToList();
                try
                {
                    return method.Invoke(null, ps.Select((p, i) => Coerce(i < args.Count ? args[i] : ExcelMissing.Value, p.ParameterType)).ToArray());
                }
                catch (TargetInvocationException ex)
                {
                    Console.WriteLine($"  {call.Groups[1].Value} threw {ex.InnerException}");
                    return ExcelError.ExcelErrorValue;
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException)
                {
                    return ExcelError.ExcelErrorValue;
                }
            }
            var found = app.Evaluate(Regex.IsMatch(text, @"^\$?[A-Za-z]{1,3}\$?\d+(:\$?[A-Za-z]{1,3}\$?\d+)?$") ? $"'{sheetName}'!{text}" : text);
            if (!(found is Range range)) return NameConstant(app, text) ?? ExcelError.ExcelErrorName;
            if (range.Count == 1) return CellValue(range.Value2);
            var values = new object[range.Rows.Count, range.Columns.Count];
            for (int r = 0; r < values.GetLength(0); r++)
                for (int c = 0; c < values.GetLength(1); c++)
                    values[r, c] = CellValue(range.Cells[r + 1, c + 1].Value2);
            return values;
        }

        private static object CellValue(object value) =>
            value == null ? ExcelEmpty.Value : CellErrors.Is(value) ? (object)(ExcelError)(short)((int)value + 2146826288) : value;

        /// <summary>What Excel-DNA hands a parameter: objects as they are, a missing or empty argument as the type's blank.</summary>
        private static object Coerce(object value, Type type)
        {
            if (type == typeof(object)) return value;
            if (value is ExcelMissing || value is ExcelEmpty) return type == typeof(string) ? "" : Activator.CreateInstance(type);
            if (value is ExcelError) throw new InvalidCastException();
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>The arguments of a call: split at the commas outside quotes and parentheses.</summary>
        private static System.Collections.Generic.List<string> Split(string args)
        {
            var parts = new System.Collections.Generic.List<string>();
            var current = new StringBuilder();
            int depth = 0;
            bool quoted = false;
            foreach (var ch in args)
            {
                if (ch == '"') quoted = !quoted;
                else if (!quoted && ch == '(') depth++;
                else if (!quoted && ch == ')') depth--;
                else if (!quoted && depth == 0 && ch == ',') { parts.Add(current.ToString()); current.Clear(); continue; }
                current.Append(ch);
            }
            if (parts.Count > 0 || current.ToString().Trim().Length > 0) parts.Add(current.ToString());
            return parts;
        }

        public static string Show(object value) =>
            value is Array a ? "{" + string.Join("; ", a.Cast<object>().Select(Show)) + "}"
            : value is ExcelError e ? e.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    static class Program
    {
        /// <summary>
        /// Usage: ExcelHost [backend base address] (control-id | [cell]=NAME(args) | cell=value | sheet:NAME) [window:A,B | select:RANGE] ...  A value
        /// (anything but NAME(args)) is typed into the cell ("Sheet!A2"); sheet:NAME adds a sheet of that name; window: and select: answer the windows
        /// the argument before them opens (stubs/Hosts/Windows.cs).  The address defaults to
        /// BACKEND_URL; without one the backend stand-in (stubs/Backend) is started in this process on BACKEND_PORT, else 5081.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            LogHelper.InitLogger("ExcelHost", Path.GetTempPath());
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var backend = Hosts.Session.BackendAddress(args, out var server);
            var desktopApp = Host.StartDesktopApp();
            Host.WriteSession(backend);
            Console.WriteLine($"backend: {backend}");

            var app = new ApplicationClass();
            Host.MakeMainWindow(app);
            // The saved workbook is opened once the add-in is loaded, as a user opens it in Excel.
            var saved = Host.MakeWorkbook(app);
            var path = saved.FullName;
            saved.Close(false);
            var ribbon = Host.Load(app, out var addIn, out var xml);
            var book = app.Workbooks.Open(path);
            Host.Pump();
            app.Recalculating += () => Host.Recalculate(app);
            var stopDesktop = new CancellationTokenSource();
            Host.AnswerDesktopApp(stopDesktop, backend);
            Console.WriteLine($"ribbon XML: {xml.Length} chars");

            // window:… and select:… answer the add-in's windows opened by the argument before them.
            foreach (var arg in Hosts.Windows.Steps(args.Where(a => !a.StartsWith("http")).ToList()))
            {
                if (arg.StartsWith("sheet:"))
                {
                    Host.AddSheet(book, arg.Substring(6));
                    Host.Pump();
                    Console.WriteLine($"sheet {arg.Substring(6)} added");
                    continue;
                }
                var typed = Regex.Match(arg, @"^([^=]+)=(?![\w.]+\()(.*)$", RegexOptions.Singleline);
                if (typed.Success)
                {
                    // Anything but a worksheet function is typed into the cell as a value; the add-in's answers come in the pump.
                    Host.Type(app, typed.Groups[1].Value, typed.Groups[2].Value);
                    Host.Pump();
                    Console.WriteLine($"typed into {typed.Groups[1].Value}: {typed.Groups[2].Value}");
                    continue;
                }
                if (arg.Contains("="))
                {
                    // Excel calls the function again once the add-in has its data and recalculates.
                    var first = Host.Calculate(app, arg);
                    Host.Pump();
                    Console.WriteLine($"calc {arg}: {Host.Show(first)}, then {Host.Show(Host.Calculate(app, arg))}");
                    continue;
                }
                var control = Host.Control(app, xml, arg);
                Console.WriteLine($"press {arg}: label '{ribbon.OnRibbonGetLabel(control)}', enabled {ribbon.OnRibbonEnabled(control)}, "
                    + Hosts.Session.Shown(Host.Visibility(ribbon, app, xml, arg)));
                Host.Press(ribbon, xml, control);
            }

            Print(book);
            Array custom = new object[0];
            ribbon.OnBeginShutdown(ref custom);
            addIn.AutoClose();
            server?.Dispose();
            stopDesktop.Cancel();
            desktopApp?.Kill();
            return 0;
        }

        static void Print(Workbook book)
        {
            Console.WriteLine($"workbook {book.FullName}");
            foreach (Worksheet sheet in book.Worksheets)
            {
                Console.WriteLine($"  sheet {sheet.Name}");
                foreach (Range cell in sheet.UsedRange.Cells)
                {
                    if ((bool)cell.HasFormula || cell.Value2 != null)
                        Console.WriteLine($"    {cell.get_Address(false, false)} {((bool)cell.HasFormula ? cell.Formula : Host.Show(cell.Value2))}"
                            + (Host.Calculated.TryGetValue($"{sheet.Name}!{cell.get_Address(false, false)}", out var value) ? $" -> {Host.Show(value)}" : ""));
                }
            }
            foreach (Name name in book.Names)
                Console.WriteLine($"  name {name.Name} = {name.RefersTo}");
        }
    }
}
