using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using ExcelExtensions;
using Excel = Microsoft.Office.Interop.Excel;

namespace TelteBex.NameRanges
{
    /// <summary>
    /// Reads and writes date settings as OLE Automation serial numbers in workbook defined names,
    /// also accepting a name that refers to a single cell.
    /// </summary>
    public class DateTimeNameRangeHandler : NameRangeHandlerBase, INameRangesHandler<DateTime>
    {
        public DateTimeNameRangeHandler(Func<Excel.Workbook, string, string, bool> setNameValue) : base(setNameValue)
        {
        }
        /// <summary>
        /// Returns DateTime.MinValue when there is no workbook, no such name, or no date in range;
        /// a missing name is not logged, but a reference or unreadable value is.
        /// </summary>
        public DateTime GetValue(ICallContext context, string nameRange)
        {
            var wb = context?.RunningApp?.Document?.AsWorkbook();
            var nameRef = wb?.TryGetNamedValue(nameRange);
            DatePickerValueKind kind;
            // The referenced cell is only evaluated when the name's value is not a number, so
            // constants never touch a range.
            var value = ParseDateValue(nameRef?.Value, () => ReadReferencedCell(nameRef), out kind);
            if (kind == DatePickerValueKind.CellReference
                || kind == DatePickerValueKind.Unreadable)
            {
                // A workbook whose FullName cannot be read shares the empty key, so its reports
                // are deduplicated together.
                ReportUnexpectedValue(TryGetWorkbookKey(wb), nameRange, kind);
            }
            return value;
        }
        /// <summary>
        /// Resolves a defined name's value to a date, reading a referenced cell only when the
        /// defined name itself is not a constant serial date.
        /// <para>
        /// A defined name normally holds a constant, e.g. <c>"=46142.758761576"</c>. When it holds
        /// a formula instead, the raw value does not parse as a number and the referenced range
        /// is evaluated: a numeric <c>Value2</c> in the serial-date window is accepted. Anything
        /// else (text, logical, error, empty, non-date number, or an unreadable reference) leaves
        /// the date at <see cref="DateTime.MinValue"/>.
        /// </para>
        /// <para>
        /// <paramref name="readReferencedCell"/> is invoked at most once, and only when the value
        /// is not a number; the constant path never evaluates a range.
        /// </para>
        /// </summary>
        /// <param name="nameValue">The defined name's <see cref="Excel.Name.Value"/>; <c>null</c> when the name is absent.</param>
        /// <param name="readReferencedCell">Evaluates the range a reference formula points at.</param>
        /// <param name="kind">Where the accepted date was found: <see cref="DatePickerValueKind.Absent"/> when the name is missing, <see cref="DatePickerValueKind.Unreadable"/> when no date was accepted.</param>
        internal static DateTime ParseDateValue(string nameValue, Func<object> readReferencedCell, out DatePickerValueKind kind)
        {
            if (nameValue == null)
            {
                kind = DatePickerValueKind.Absent;
                return DateTime.MinValue;
            }
            var raw = GetRawValue(nameValue);
            // An empty constant such as "=" strips to nothing and counts as unreadable rather than
            // absent.
            if (raw.IsNullOrWhiteSpace())
            {
                kind = DatePickerValueKind.Unreadable;
                return DateTime.MinValue;
            }
            // Invariant culture is needed because the writer formats with invariant culture; under
            // a comma-decimal locale "46142.75" would otherwise fail to parse.
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial))
            {
                return Accept(serial, DatePickerValueKind.Constant, out kind);
            }
            object raw2;
            try
            {
                raw2 = readReferencedCell();
            }
            catch (Exception)
            {
                kind = DatePickerValueKind.Unreadable;
                return DateTime.MinValue;
            }
            // Only a double is accepted, so text that looks like a date, a boolean, an error code
            // or an empty cell (null) all end up unreadable.
            if (!(raw2 is double referenced))
            {
                kind = DatePickerValueKind.Unreadable;
                return DateTime.MinValue;
            }
            return Accept(referenced, DatePickerValueKind.CellReference, out kind);
        }

        /// <summary>
        /// Overload without <paramref name="kind"/>, kept for callers that do not need to know
        /// where the date was found.
        /// </summary>
        internal static DateTime ParseDateValue(string nameValue, Func<object> readReferencedCell)
        {
            DatePickerValueKind unused;
            return ParseDateValue(nameValue, readReferencedCell, out unused);
        }

        // One line per workbook, date name range and shape.
        private static readonly object ReportedLock = new object();
        /// <summary>
        /// Keys live for the process lifetime and are compared case-insensitively, so paths
        /// differing only in case share one entry.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Logs - once per workbook, name range and shape - a date name found in a shape other
        /// than the constant the add-in writes: a reference formula or an unreadable value.
        /// </summary>
        internal static void ReportUnexpectedValue(string workbookKey, string nameRange, DatePickerValueKind kind)
        {
            string shape;
            switch (kind)
            {
                case DatePickerValueKind.CellReference:
                    shape = "cell_reference";
                    break;
                case DatePickerValueKind.Unreadable:
                    shape = "unreadable";
                    break;
                default:
                    return;
            }
            lock (ReportedLock)
            {
                // The Add result decides under the lock; logging happens outside it so the lock is
                // held only for the set update.
                if (!Reported.Add(workbookKey + "|" + nameRange + "|" + shape))
                {
                    return;
                }
            }
            LogHelper.Info($"Reference date name {nameRange} is not the date constant the add-in writes: kind={shape}");
        }

        private static DateTime Accept(double serial, DatePickerValueKind found, out DatePickerValueKind kind)
        {
            // Written as negated comparisons so NaN fails both tests and is rejected; the window
            // is 1 Jan 1900 (serial 2) up to but excluding 1 Jan 2101 (serial 73051).
            if (!(serial >= MinSerial) || !(serial < MaxSerialExclusive))
            {
                kind = DatePickerValueKind.Unreadable;
                return DateTime.MinValue;
            }
            kind = found;
            return DateTime.FromOADate(serial);
        }

        /// <summary>
        /// The value of the single cell a defined name refers to, or <c>null</c> when it refers
        /// to no range or to more than one cell.
        /// </summary>
        internal static object ReadReferencedCell(Excel.Name name)
        {
            Excel.Range refersTo = null;
            try
            {
                refersTo = name?.RefersToRange;
                // CountLarge arrives as an object from COM and can exceed int range on whole-sheet
                // references, hence the Int64 conversion.
                if (refersTo == null || Convert.ToInt64(refersTo.CountLarge, CultureInfo.InvariantCulture) != 1)
                {
                    return null;
                }
                return refersTo.Value2;
            }
            finally
            {
                // Releases the range RCW deterministically so Excel is not kept holding the
                // reference; the cell value was already copied out.
                if (refersTo != null && Marshal.IsComObject(refersTo))
                {
                    Marshal.ReleaseComObject(refersTo);
                }
            }
        }

        private static string TryGetWorkbookKey(Excel.Workbook wb)
        {
            try
            {
                // FullName can throw on COM failure, which is reported as an empty key rather than
                // interrupting the read.
                return wb?.FullName ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static readonly double MinSerial = new DateTime(1900, 1, 1).ToOADate();

        /// <summary>
        /// One past 31 Dec 2100.
        /// </summary>
        private static readonly double MaxSerialExclusive = new DateTime(2101, 1, 1).ToOADate();

        public bool TrySetValue(ICallContext context, string nameRange, DateTime valueToSet)
        {
            // Invariant culture keeps the decimal point fixed, e.g. 1 Apr 2026 18:12:37 becomes
            // "46142.758761576" in every locale.
            string stringValue = valueToSet.ToOADate().ToString(CultureInfo.InvariantCulture);
            return TrySetStringValue(context, nameRange, stringValue);
        }
    }
}
