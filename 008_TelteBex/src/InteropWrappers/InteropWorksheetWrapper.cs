/*
 * Reads a worksheet's parent workbook and its name through Excel interop, returning null for a
 * null sheet or when the call throws.
 */
using System;
using TalveZo.DotNet.Infra.Abstracts;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using ExcelStyle = Microsoft.Office.Interop.Excel.Style;
using ExcelWorkbook = Microsoft.Office.Interop.Excel.Workbook;
using ExcelWorksheet = Microsoft.Office.Interop.Excel.Worksheet;
using ExcelRange = Microsoft.Office.Interop.Excel.Range;

namespace TelteBex.InteropWrappers
{
    public class InteropWorksheetWrapper : IWorksheetWrapper<ExcelWorkbook, ExcelWorksheet, ExcelRange>
    {
        public ExcelWorkbook GetWorkbook(ExcelWorksheet ws)
        {
            try
            {
                // The as cast yields null when the parent is not a workbook.
                return ws?.Parent as ExcelWorkbook;
            }
            catch
            {
                return null;
            }
        }

        public string GetName(ExcelWorksheet ws)
        {
            try
            {
                // Any COM failure while reading the name is swallowed and reported as null.
                return ws?.Name;
            }
            catch
            {
                return null;
            }
        }
    }
}
