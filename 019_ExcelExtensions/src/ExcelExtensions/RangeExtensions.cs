using System;
using System.Collections.Generic;
using System.Linq;
using DotNetUtils;
using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions
{
    /// <summary>
    /// Safe helpers on ranges: the Try forms log and give null/false instead of throwing, since a
    /// range may point at a deleted or protected area.
    /// </summary>
    public static partial class RangeExtensions
    {
        public const string TEXT_FORMAT = "@";
        public const string DECIMAL_FORMAT = "#,##0.00";

        public static string TryGetAddress(this Range range, bool rowAbsolute, bool columnAbsolute, XlReferenceStyle referenceStyle = XlReferenceStyle.xlA1, bool external = false)
        {
            try
            {
                return range?.get_Address(rowAbsolute, columnAbsolute, referenceStyle, external);
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("TryGetAddress");
                return null;
            }
        }

        public static string TryGetAddress(this Range range)
        {
            try
            {
                return range?.get_Address();
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("TryGetAddress");
                return null;
            }
        }

        /// <summary>
        /// The addresses of every cell of the range, as Range.Address gives them ("$A$1").
        /// </summary>
        public static HashSet<string> TryGetAddresses(this Range range)
        {
            var ret = new HashSet<string>();
            try
            {
                if (range == null) return ret;
                foreach (Range cell in range.Cells)
                {
                    ret.Add(cell.TryGetAddress());
                }
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("TryGetAddresses");
            }
            return ret;
        }

        /// <summary>
        /// Names the range (a workbook name). A blank name or a failure gives false.
        /// </summary>
        public static bool TrySetName(this Range range, string name)
        {
            if (range == null || string.IsNullOrWhiteSpace(name)) return false;
            try
            {
                range.Name = name;
                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn($"TrySetName {name}");
                return false;
            }
        }

        /// <summary>
        /// The workbook name that refers to the range, or null.
        /// </summary>
        public static string TryGetName(this Range range)
        {
            try
            {
                return (range?.Name as Name)?.Name;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool TrySetFormat(this Range range, string format)
        {
            if (range == null || string.IsNullOrEmpty(format)) return false;
            try
            {
                range.NumberFormat = format;
                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn($"TrySetFormat {format}");
                return false;
            }
        }

        public static bool TrySetDecimalFormat(this Range range) => range.TrySetFormat(DECIMAL_FORMAT);

        public static bool TrySetValue(this Range range, object value)
        {
            try
            {
                if (range == null) return false;
                range.Value = value;
                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("TrySetValue");
                return false;
            }
        }

        public static string TryGetFormula(this Range range)
        {
            try
            {
                return range == null ? null : Convert.ToString(range.Formula);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The cell's text, or "" for an empty or unreadable cell.
        /// </summary>
        public static string StringValue(this Range range)
        {
            try
            {
                return Convert.ToString(range?.Value2) ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// True for no range or a range without cells.
        /// </summary>
        public static bool IsNullOrEmpty(this Range range)
        {
            try
            {
                return range == null || range.Count == 0;
            }
            catch (Exception)
            {
                return true;
            }
        }

        public static bool IsSameRange(this Range range, Range other)
        {
            if (range == null || other == null) return range == other;
            return range.Worksheet?.Name == other.Worksheet?.Name && range.TryGetAddress() == other.TryGetAddress();
        }

        public static Range FirstCell(this Range range) => range?.Cells[1, 1];

        /// <summary>
        /// The part of the range that lies in the given column (letters); null when none does.
        /// </summary>
        public static Range ColumnIntersectionWithRange(this Range range, Application app, string column)
        {
            try
            {
                return app.Intersect(range, range.Worksheet.Range[$"{column}:{column}"]);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static Range GetStart(this Range range) => range.FirstCell();

        public static Range GetEnd(this Range range)
        {
            if (range == null) return null;
            return range.Cells[range.Rows.Count, range.Columns.Count];
        }

        public static Range NextRow(this Range range) => range?.Offset[1, 0];

        public static Range PrevRow(this Range range) => range?.Offset[-1, 0];

        public static Range NextCol(this Range range) => range?.Offset[0, 1];

        /// <summary>
        /// Row index of the range, 1-based, as a range of its own; null when out of the range.
        /// </summary>
        public static Range TryGetRowAsRange(this Range range, int index)
        {
            try
            {
                if (range == null || index < 1 || index > range.Rows.Count) return null;
                return range.Rows[index];
            }
            catch (Exception e)
            {
                e.LogExceptionWarn($"TryGetRowAsRange {index}");
                return null;
            }
        }

        public static Range TryGetFirstRowAsRange(this Range range) => range.TryGetRowAsRange(1);

        public static Range TryGetLastRowAsRange(this Range range) => range == null ? null : range.TryGetRowAsRange(range.Rows.Count);

        /// <summary>
        /// Deletes the sheet row of the range's index-th row, shifting the cells below up.
        /// </summary>
        public static bool TryRemoveRow(this Range range, int index)
        {
            try
            {
                var row = range.TryGetRowAsRange(index);
                if (row == null) return false;
                row.EntireRow.Delete(XlDeleteShiftDirection.xlShiftUp);
                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn($"TryRemoveRow {index}");
                return false;
            }
        }

        /// <summary>
        /// Inserts a sheet row above the range, shifting it down.
        /// </summary>
        public static bool TryInsertRow(this Range range)
        {
            try
            {
                if (range == null) return false;
                range.EntireRow.Insert(XlInsertShiftDirection.xlShiftDown);
                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("TryInsertRow");
                return false;
            }
        }

        /// <summary>
        /// A range of a single row grows up by one row (the row inserted above it) and its name is
        /// pointed at the grown range, which is returned.
        /// </summary>
        public static Range ExpendSingleRowNameRangeWithPreviousRow(this Range range, string name, bool visible)
        {
            if (range == null) return null;
            try
            {
                var grown = range.Worksheet.Range[range.Offset[-1, 0], range];
                var names = range.Worksheet.Parent.Names as Names;
                names?.Add(name, grown, visible);
                return grown;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn($"ExpendSingleRowNameRangeWithPreviousRow {name}");
                return range;
            }
        }

        public static bool TryDeleteRange(this Range range, XlDeleteShiftDirection shift)
        {
            try
            {
                range?.Delete(shift);
                return range != null;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("TryDeleteRange");
                return false;
            }
        }

        /// <summary>
        /// Copies the number format and font of the range's first row onto the target row.
        /// </summary>
        public static bool CopyRowFormattingToRange(this Range range, Range target)
        {
            try
            {
                if (range == null || target == null) return false;
                var source = range.TryGetFirstRowAsRange();
                int columns = Math.Min(source.Columns.Count, target.Columns.Count);
                for (int c = 1; c <= columns; c++)
                {
                    Range from = source.Cells[1, c];
                    Range to = target.Cells[1, c];
                    to.NumberFormat = from.NumberFormat;
                    to.Font.Bold = from.Font.Bold;
                }
                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("CopyRowFormattingToRange");
                return false;
            }
        }

        /// <summary>
        /// Grows or shrinks the area to the given number of rows (at least one) by inserting or
        /// deleting its own cells at its end (a list and the formula area beside it grow apart),
        /// points the name at the new area and returns it. A grown area's last row is copied to
        /// its new end (relative references moved), where the caller spreads it from.
        /// </summary>
        public static Range AdjustRangeRows(this Range range, string name, int rows)
        {
            if (range == null) return null;
            rows = Math.Max(1, rows);
            try
            {
                int current = range.Rows.Count;
                if (rows > current)
                {
                    range.Rows[current].Offset[1, 0].Resize[rows - current].Insert(XlInsertShiftDirection.xlShiftDown);
                    range.Rows[current].Copy(range.Rows[current].Offset[rows - current, 0]);
                }
                else if (rows < current)
                {
                    range.Rows[rows + 1].Resize[current - rows].Delete(XlDeleteShiftDirection.xlShiftUp);
                }

                var adjusted = range.Cells[1, 1].Resize[rows, range.Columns.Count];
                if (!string.IsNullOrEmpty(name))
                {
                    (range.Worksheet.Parent.Names as Names)?.Add(name, adjusted);
                }
                return adjusted;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn($"AdjustRangeRows {name} {rows}");
                return range;
            }
        }

        /// <summary>
        /// Repeats the first row (formulas and formats) over every row of the range.
        /// </summary>
        public static void ApplyFirstRowFormattingToRange(this Range range) => range.FillFromRow(range.TryGetFirstRowAsRange());

        /// <summary>
        /// Repeats the last row (formulas and formats) over every row of the range.
        /// </summary>
        public static void ApplyLastRowFormattingToRange(this Range range) => range.FillFromRow(range.TryGetLastRowAsRange());

        /// <summary>
        /// Repeats, column by column, only the first row's formula cells over the rows below.
        /// </summary>
        public static void ApplyFirstRowFormulasOnlyFormattingToRange(this Range range)
        {
            var first = range.TryGetFirstRowAsRange();
            if (first == null || range.Rows.Count < 2) return;
            for (int c = 1; c <= first.Columns.Count; c++)
            {
                try
                {
                    Range cell = first.Cells[1, c];
                    if (cell.HasFormula is bool hasFormula && hasFormula)
                    {
                        cell.AutoFill(range.Worksheet.Range[range.Cells[2, c], range.Cells[range.Rows.Count, c]]);
                    }
                }
                catch (Exception e)
                {
                    e.LogExceptionWarn($"ApplyFirstRowFormulasOnlyFormattingToRange column {c}");
                }
            }
        }

        private static void FillFromRow(this Range range, Range row)
        {
            try
            {
                if (range == null || row == null || range.Rows.Count < 2) return;
                row.AutoFill(range);
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("FillFromRow");
            }
        }

        public static bool TryClearContents(this Range range)
        {
            try
            {
                range?.ClearContents();
                return range != null;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("TryClearContents");
                return false;
            }
        }

        public static bool TryClearContentAndFormats(this Range range)
        {
            try
            {
                if (range == null) return false;
                range.ClearContents();
                range.ClearFormats();
                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("TryClearContentAndFormats");
                return false;
            }
        }

        /// <summary>
        /// Clears the cells that hold values and keeps those that hold formulas.
        /// </summary>
        public static void ClearNonFormulaContentFormRange(this Range range)
        {
            if (range == null) return;
            foreach (Range cell in range.Cells)
            {
                try
                {
                    if (!(cell.HasFormula is bool hasFormula && hasFormula))
                    {
                        cell.ClearContents();
                    }
                }
                catch (Exception e)
                {
                    e.LogExceptionWarn("ClearNonFormulaContentFormRange");
                }
            }
        }

        public static void UnMerge(this Range range)
        {
            try
            {
                if (range != null) range.MergeCells = false;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("UnMerge");
            }
        }

        public static bool TryAutoFit(this Range range)
        {
            try
            {
                range?.Columns.AutoFit();
                return range != null;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("TryAutoFit");
                return false;
            }
        }

        public static _Worksheet TryGetParentSheet(this Range range)
        {
            try
            {
                return range?.Worksheet;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gives the range a workbook name, replacing any name of that text, and returns the
        /// range; null on failure.
        /// </summary>
        public static Range TryApplyNameToRange(this Range range, Application app, string name)
        {
            try
            {
                if (range == null || string.IsNullOrWhiteSpace(name)) return null;
                app?.SafeDeleteNamedRange(name);
                range.Name = name;
                return range;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn($"TryApplyNameToRange {name}");
                return null;
            }
        }

        /// <summary>
        /// A name a range can take: letters, digits and underscores, not starting with a digit.
        /// </summary>
        public static string GetSafeRangeName(this Range range)
        {
            var address = range.TryGetAddress() ?? "";
            var chars = address.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray();
            var name = new string(chars);
            return name.Length > 0 && char.IsDigit(name[0]) ? "_" + name : name;
        }
    }
}
