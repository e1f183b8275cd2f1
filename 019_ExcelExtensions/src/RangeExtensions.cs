using System;
using System.Collections.Generic;
using System.Linq;
using DotNetUtils;
using ExcelFormulaParser;
using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions
{
    public static partial class RangeExtensions
    {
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
    }
}
