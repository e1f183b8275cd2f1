/*
 * Resolves a workbook name to its single cell, shifts from it by the source's row and column
 * offsets, and returns that cell's A1 address with anchor signs re-applied from the source's
 * anchoring flags. Missing or negative offsets, no workbook, a name not covering exactly one cell,
 * or any exception yield null.
 */
using System;
using System.Text.RegularExpressions;
using Talvezo.DotNet.Infra.Constants;
using TalveZo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Models.ReportBuilder;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace TelteBex.InteropWrappers
{
    public class InteropOffsetAddressProvider : IOffsetAddressProvider<Worksheet>
    {
        private readonly InteropWorksheetWrapper _worksheetWrapper;

        public InteropOffsetAddressProvider()
        {
            _worksheetWrapper = new InteropWorksheetWrapper();
        }

        public string GetOffsetAddress(
            Worksheet worksheet,
            string nameRange,
            ReportBuilderFormulaAddress source)
        {
            try
            {
                // Offsets only move down and right; zero offsets address the named cell itself.
                if (source.RowOffset == null || source.RowOffset < 0 ||
                    source.ColumnOffset == null || source.ColumnOffset < 0)
                {
                    return null;
                }

                var workbook = _worksheetWrapper.GetWorkbook(worksheet);
                if (workbook == null)
                {
                    return null;
                }

                var namedRange = workbook.TryGetNamedValue(nameRange).SafeGetRange(); 
                // Names that span several cells, or that do not resolve to a range, yield null.
                if (namedRange?.FirstCell() == null || namedRange.Columns.Count != 1 || namedRange.Rows.Count != 1)
                {
                    return null;
                }

                var firstCell = namedRange.FirstCell();
                var range = firstCell != null
                    ? worksheet.Cells
                        .Item[firstCell.Row + source.RowOffset, firstCell.Column + source.ColumnOffset] as Range
                    : null;

                // With the absolute-reference arguments left missing, Excel anchors both parts:
                // named cell B3 with row offset 4 and column offset 2 gives $D$7.
                var cellAddress = range?.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1);

                if (string.IsNullOrWhiteSpace(cellAddress))
                {
                    return cellAddress;
                }

                // Addresses not shaped as column letters followed by row digits are returned as
                // Excel gave them.
                if (!new Regex(@"\" + CellAddressConstants.AnchorSign + "?[A-Z]+\\" +
                               CellAddressConstants.AnchorSign + "?\\d+").IsMatch(cellAddress))
                {
                    return cellAddress;
                }

                // For $D$7 with only the row anchored, the result is D, then the anchor sign, then
                // 7.
                var columnAnchorSign = source.IsColumnAnchored ? CellAddressConstants.AnchorSign : string.Empty;
                var column = Regex.Match(cellAddress, @"[A-Z]+").Value;
                var rowAnchorSign = source.IsRowAnchored ? CellAddressConstants.AnchorSign : string.Empty;
                var row = Regex.Match(cellAddress, @"\d+");
                return columnAnchorSign + column + rowAnchorSign + row;
            }
            catch (Exception e)
            {
                // Failures are logged before null is returned.
                e.LogExceptionError(GetType().Name + ".GetOffsetAddress  - Failed!", null, true);
                return null;
            }
        }
    }
}
