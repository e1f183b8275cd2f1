using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading;
using DotNetUtils;
using ExcelFormulaParser;
using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions
{
    public static partial class RangeExtensions
    {
        public const string GENERAL_FORMAT = "General";
        public const string PERCENTAGE_FORMAT = "0.00%";

        /// <summary>Excel's volatile functions: a cell calling one is computed again at every recalculation.</summary>
        public static readonly string[] _excelVolatileFormulas = { "NOW", "TODAY", "RAND", "RANDBETWEEN", "RANDARRAY", "OFFSET", "INDIRECT", "INFO", "CELL" };

        public static Range LastCell(this Range range) => range == null ? null : (Range)range.Cells[range.Rows.Count, range.Columns.Count];

        public static Range GetLastRow(this Range range) => range?.GetRowOffset(range.Rows.Count - 1);

        public static Range GetLastColumn(this Range range) => range?.GetColumnOffset(range.Columns.Count - 1);

        /// <summary>The range's row <paramref name="offset"/> (0 is its first row, -1 the row above it), as wide as the range.</summary>
        public static Range GetRowOffset(this Range range, int offset) => ((Range)range.Rows[1]).Offset[offset, 0];

        /// <summary>The range's column <paramref name="offset"/> (0 is its first column, -1 the column left of it), as high as the range.</summary>
        public static Range GetColumnOffset(this Range range, int offset) => ((Range)range.Columns[1]).Offset[0, offset];

        public static Range GetRangeByOffset(this Range range, int rowOffset, int columnOffset) => range.Offset[rowOffset, columnOffset];

        public static Range PrevCol(this Range range) => range?.Offset[0, -1];

        /// <summary>The column numbers the range covers.</summary>
        public static HashSet<int> GetUniqueColumns(this Range range)
        {
            var columns = new HashSet<int>();
            foreach (Range area in range.Areas)
            {
                columns.UnionWith(Enumerable.Range(area.Column, area.Columns.Count));
            }

            return columns;
        }

        public static bool HasFormulaValue(this Range range)
        {
            try
            {
                return range.HasFormula is bool b && b;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>True when a cell of the range is merged (Excel answers null for a mix).</summary>
        public static bool HasMergedCells(this Range range)
        {
            try
            {
                return !(range.MergeCells is bool b) || b;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>True when the cell's data validation is a list (a drop-down); a cell without validation throws in Excel.</summary>
        public static bool IsExcelDropdownList(this Range range)
        {
            try
            {
                return Convert.ToInt32(range.Validation.Type) == (int)XlDVType.xlValidateList;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The first cell holding nothing, going down the column from the range's first cell.</summary>
        public static Range NextEmptyColumnAndRow(this Range range)
        {
            Range cell = range.FirstCell();
            while (!string.IsNullOrEmpty(Convert.ToString(cell.Value2)) || cell.HasFormulaValue())
            {
                cell = cell.NextRow();
            }

            return cell;
        }

        /// <summary>The sum of <paramref name="map"/> over the range's numbers; text and empty cells count for nothing.</summary>
        public static double SumRange(this Range range, Func<double, double> map, CancellationToken cts)
        {
            double sum = 0;
            foreach (Range cell in range.Cells)
            {
                cts.ThrowIfCancellationRequested();
                object value = cell.Value2;
                if (value is double || value is int || value is decimal)
                {
                    sum += map(Convert.ToDouble(value));
                }
            }

            return sum;
        }

        public static string TryGetParentSheetName(this Range range)
        {
            try
            {
                return range?.Worksheet.Name;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(TryGetParentSheetName));
                return null;
            }
        }

        /// <summary>Enters the formula again, so Excel computes the cell anew.</summary>
        public static bool ForceChangeFormula(this Range range)
        {
            try
            {
                range.Formula = range.Formula;
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(ForceChangeFormula));
                return false;
            }
        }

        public static bool TrySetFormula(this Range range, object formula) => Try(nameof(TrySetFormula), () => range.Formula = formula);

        /// <summary>Sets the formula as a user types it: a cell formatted as text is made General first, or Excel keeps the formula as text.</summary>
        public static bool TrySetFormulaAsTyped(Range cell, string formula)
        {
            return Try(nameof(TrySetFormulaAsTyped), () =>
            {
                if (!formula.IsNullOrWhiteSpace() && cell.NumberFormat is string format && format == TEXT_FORMAT)
                {
                    cell.NumberFormat = GENERAL_FORMAT;
                }

                cell.Formula = formula;
            });
        }

        public static bool TrySetPercentageFormat(this Range range) => range.TrySetFormat(PERCENTAGE_FORMAT);

        public static bool TryClear(this Range range) => Try(nameof(TryClear), () => range.Clear());

        public static bool TryInsertColumn(this Range range) => Try(nameof(TryInsertColumn), () => range.Insert(XlInsertShiftDirection.xlShiftToRight));

        public static bool TryLock(this Range range, bool locked) => Try(nameof(TryLock), () => range.Locked = locked);

        /// <summary>Fills the cells with the color (a Color, or an OLE color number).</summary>
        public static bool TrySetColor(this Range range, object color) => Try(nameof(TrySetColor), () => range.Interior.Color = OleColor(color));

        public static bool TrySetFontColor(this Range range, object color) => Try(nameof(TrySetFontColor), () => range.Font.Color = OleColor(color));

        public static bool TrySetColumnWidth(this Range range, double width) => Try(nameof(TrySetColumnWidth), () => range.ColumnWidth = width);

        public static bool TrySetRowHeight(this Range range, double height) => Try(nameof(TrySetRowHeight), () => range.RowHeight = height);

        private static double OleColor(object color) => color is Color c ? ColorTranslator.ToOle(c) : Convert.ToDouble(color);

        private static bool Try(string what, Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(what);
                return false;
            }
        }

        /// <summary>The full address; with cleanIllegalChars, control characters (which no address holds) are dropped.</summary>
        public static string TryGetFullAddress(this Range range, bool cleanIllegalChars)
        {
            var address = range.TryGetFullAddress();
            return cleanIllegalChars && address != null ? new string(address.Where(c => !char.IsControl(c)).ToArray()) : address;
        }

        /// <summary>The address with the workbook and sheet ("[Book1.xlsx]Sheet1!$A$1"); null when it cannot be read.</summary>
        public static string TryGetFullAddress(this Range range)
        {
            try
            {
                return range?.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true, Type.Missing);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(TryGetFullAddress));
                return null;
            }
        }

        /// <summary>
        /// The address with the sheet but not the workbook ("Sheet1!$A$1"). The sheet name is put in
        /// apostrophes when Excel needs them (<paramref name="onlyIfNeeded"/>), or always, or never
        /// (<paramref name="withApostrophe"/>), so both spellings a RefersTo may hold can be built.
        /// </summary>
        public static string TryGetFullAddressWithoutExcelName(this Range range, bool withApostrophe = true, bool onlyIfNeeded = true)
        {
            try
            {
                if (range == null)
                {
                    return null;
                }

                string sheet = range.Worksheet.Name;
                bool quote = withApostrophe && (!onlyIfNeeded || sheet.Any(c => !char.IsLetterOrDigit(c) && c != '_' && c != '.'));
                string name = quote ? $"'{sheet.Replace("'", "''")}'" : sheet;
                return name + "!" + range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(TryGetFullAddressWithoutExcelName));
                return null;
            }
        }

        /// <summary>
        /// The calls of the function <paramref name="name"/> in the cell's formula, each with the text
        /// of its first argument; null when the cell holds no formula or no such call.
        /// </summary>
        public static FunctionExtractResultList TryGetFormulaAndToken(this Range cell, string name)
        {
            return cell.TryGetFormulaAndTokens(new[] { name });
        }

        /// <summary>
        /// The calls of any of the functions <paramref name="names"/> (case ignored) in the cell's
        /// formula, in the order they are written; null when there is none.
        /// </summary>
        public static FunctionExtractResultList TryGetFormulaAndTokens(this Range cell, IEnumerable<string> names)
        {
            try
            {
                if (cell == null || names == null || !(cell.HasFormula is bool hasFormula) || !hasFormula)
                {
                    return null;
                }

                var formula = new ExcelFormula(Convert.ToString(cell.Formula));
                var result = new FunctionExtractResultList { Formula = formula };
                var wanted = new HashSet<string>(names.Where(n => n != null), StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < formula.Count; i++)
                {
                    var token = formula[i];
                    if (token.Type == ExcelFormulaTokenType.Function && token.Subtype == ExcelFormulaTokenSubtype.Start && wanted.Contains(token.Value))
                    {
                        result.Add(new FunctionExtractResult { Token = token, FirstParam = FirstArgument(formula, i) });
                    }
                }

                return result.Count == 0 ? null : result;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(TryGetFormulaAndTokens));
                return null;
            }
        }

        /// <summary>The text of the tokens of the function's first argument (a text operand without its quotes).</summary>
        private static string FirstArgument(ExcelFormula formula, int start)
        {
            var text = new System.Text.StringBuilder();
            int depth = 0;
            for (int i = start + 1; i < formula.Count; i++)
            {
                var token = formula[i];
                if (depth == 0 && (token.Type == ExcelFormulaTokenType.Argument || token.Subtype == ExcelFormulaTokenSubtype.Stop))
                {
                    break;
                }

                if (token.Subtype == ExcelFormulaTokenSubtype.Start) depth++;
                if (token.Subtype == ExcelFormulaTokenSubtype.Stop) depth--;
                if (token.Type == ExcelFormulaTokenType.Function && token.Subtype == ExcelFormulaTokenSubtype.Start) text.Append(token.Value).Append('(');
                else if (token.Subtype == ExcelFormulaTokenSubtype.Start) text.Append('(');
                else if (token.Subtype == ExcelFormulaTokenSubtype.Stop) text.Append(')');
                else if (token.Type != ExcelFormulaTokenType.Whitespace) text.Append(token.Value);
            }

            return text.ToString();
        }

        /// <summary>
        /// Inserts a sheet row above the range, shifting it down; the new row takes its format from the row above, or else from the row below.
        /// </summary>
        public static bool TryInsertRow(this Range range, bool formatFromAbove) => Try(nameof(TryInsertRow), () =>
            range.EntireRow.Insert(XlInsertShiftDirection.xlShiftDown, formatFromAbove ? XlInsertFormatOrigin.xlFormatFromLeftOrAbove : XlInsertFormatOrigin.xlFormatFromRightOrBelow));

        /// <summary>
        /// Freezes the panes of the cell's sheet above and left of the cell (Excel freezes at the window's active cell).
        /// </summary>
        public static bool FreezePanes(this Range cell) => Try(nameof(FreezePanes), () =>
        {
            cell.Worksheet.Activate();
            var window = cell.Application.ActiveWindow;
            window.FreezePanes = false;
            cell.Select();
            window.FreezePanes = true;
        });
    }
}
