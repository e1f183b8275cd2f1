// Stand-in for the Excel-DNA host library (ExcelDna.Integration): what the add-in calls, run against the Office stand-in's Excel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Office.Interop.Excel;

namespace ExcelDna.Integration
{
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public ExcelFunctionAttribute() { }
        public ExcelFunctionAttribute(string description) { Description = description; }
        public string Name;
        public string Description;
        public string Category;
        public bool IsHidden;
        public bool IsMacroType;
        public bool IsThreadSafe;
        public bool IsVolatile;
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class ExcelArgumentAttribute : Attribute
    {
        public ExcelArgumentAttribute() { }
        public ExcelArgumentAttribute(string description) { Description = description; }
        public string Name;
        public string Description;
    }

    /// <summary>The error values a worksheet function returns.</summary>
    public enum ExcelError : short
    {
        ExcelErrorNull = 0, ExcelErrorDiv0 = 7, ExcelErrorValue = 15, ExcelErrorRef = 23, ExcelErrorName = 29,
        ExcelErrorNum = 36, ExcelErrorNA = 42, ExcelErrorGettingData = 43,
    }

    public sealed class ExcelMissing
    {
        public static readonly ExcelMissing Value = new ExcelMissing();
        private ExcelMissing() { }
    }

    public sealed class ExcelEmpty
    {
        public static readonly ExcelEmpty Value = new ExcelEmpty();
        private ExcelEmpty() { }
    }

    public static class ExcelDnaUtil
    {
        private static object _application;

        /// <summary>The host's Excel application: the Office stand-in's, made on first use unless the host program sets one.</summary>
        public static object Application
        {
            get => _application ?? (_application = new ApplicationClass());
            set => _application = value;
        }
    }

    public delegate void ExcelAction();

    public static class ExcelAsyncUtil
    {
        /// <summary>Runs the action later, on the host's synchronization context when there is one, else on a pool thread.</summary>
        public static void QueueAsMacro(ExcelAction action) => QueueAsMacro(_ => action(), null);

        public static void QueueAsMacro(SendOrPostCallback callback, object state)
        {
            var context = SynchronizationContext.Current;
            if (context != null) context.Post(callback, state);
            else ThreadPool.QueueUserWorkItem(s => callback(s), state);
        }
    }

    /// <summary>A block of cells on a sheet (rows and columns 0-based); the sheet id is the stand-in's number for the worksheet.</summary>
    public class ExcelReference
    {
        private static readonly List<Worksheet> Sheets = new List<Worksheet>();

        public ExcelReference(int rowFirst, int rowLast, int columnFirst, int columnLast, IntPtr sheetId)
        {
            RowFirst = rowFirst; RowLast = rowLast; ColumnFirst = columnFirst; ColumnLast = columnLast; SheetId = sheetId;
        }

        /// <summary>The reference of a cell range of the Office stand-in.</summary>
        public ExcelReference(Range range)
            : this(range.Row - 1, range.Row + range.Rows.Count - 2, range.Column - 1, range.Column + range.Columns.Count - 2, IdOf(range.Worksheet)) { }

        public int RowFirst { get; }
        public int RowLast { get; }
        public int ColumnFirst { get; }
        public int ColumnLast { get; }
        public IntPtr SheetId { get; }

        private static IntPtr IdOf(Worksheet sheet)
        {
            lock (Sheets)
            {
                int i = Sheets.IndexOf(sheet);
                if (i < 0) { Sheets.Add(sheet); i = Sheets.Count - 1; }
                return new IntPtr(i + 1);
            }
        }

        internal Worksheet Sheet
        {
            get { lock (Sheets) return Sheets.ElementAtOrDefault(SheetId.ToInt32() - 1); }
        }

        internal Range Range => Sheet?.Range[Sheet.Cells[RowFirst + 1, ColumnFirst + 1], Sheet.Cells[RowLast + 1, ColumnLast + 1]];

        public object GetValue()
        {
            var value = (object)Range?.Value2;
            if (value == null) return ExcelEmpty.Value;
            return value is int i && CellErrors.Is(i) ? (object)(ExcelError)(short)(i + 2146826288) : value;
        }
    }

    public static class XlCall
    {
        public const int xlfCaller = 89, xlfAddress = 219, xlfGetDocument = 188, xlSheetNm = 16389;

        /// <summary>The cell whose worksheet function is being computed; the host program sets it around each call.</summary>
        [ThreadStatic] public static ExcelReference Caller;

        /// <summary>
        /// Unlike Excel-DNA, which serves any function number and throws XlCallException on
        /// failure, this stub handles four numbers, returns error values on failure and throws
        /// NotSupportedException for every other number.
        /// </summary>
        public static object Excel(int xlFunction, params object[] parameters)
        {
            switch (xlFunction)
            {
                case xlfCaller:
                    return (object)Caller ?? ExcelError.ExcelErrorRef;
                case xlSheetNm:
                    var sheet = (parameters.FirstOrDefault() as ExcelReference)?.Sheet;
                    return sheet == null ? (object)ExcelError.ExcelErrorRef : $"[{((Workbook)sheet.Parent).Name}]{sheet.Name}";
                case xlfAddress:
                    // Only the row and column are read, and ADDRESS's other arguments are ignored,
                    // so the result is always an absolute A1-style address.
                    return "$" + Microsoft.Office.Interop.Excel.Rect.ColumnName(Convert.ToInt32(parameters[1])) + "$" + Convert.ToInt32(parameters[0]);
                case xlfGetDocument:
                    var name = Convert.ToString(parameters.ElementAtOrDefault(1));
                    var bracket = name.IndexOf(']');
                    var bookName = bracket > 0 ? name.Substring(1, bracket - 1) : name;
                    var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
                    var book = app.Workbooks.Cast<Workbook>().FirstOrDefault(b => string.Equals(b.Name, bookName, StringComparison.OrdinalIgnoreCase)) ?? app.ActiveWorkbook;
                    if (book == null) return ExcelError.ExcelErrorValue;
                    // Of GET.DOCUMENT's type numbers, only 2 (the path) and 88 (the name) are
                    // answered here; all others give #VALUE!.
                    switch (Convert.ToInt32(parameters[0]))
                    {
                        case 2: return book.Path;
                        case 88: return book.Name;
                        default: return ExcelError.ExcelErrorValue;
                    }
                default:
                    throw new NotSupportedException($"XlCall.Excel({xlFunction}) is not part of this stand-in.");
            }
        }
    }

    /// <summary>A ribbon add-in class: Excel asks it for its XML and tells it of shutdown.</summary>
    public abstract class ExcelRibbon : Microsoft.Office.Core.IRibbonExtensibility
    {
        public virtual string GetCustomUI(string RibbonID) => null;
        public virtual void OnBeginShutdown(ref Array custom) { }
    }
}
