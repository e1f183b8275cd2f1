using ExcelDna.Integration;
using AddinInterfaces.AgentChannels;
using System;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace TelteBex.AgentChannels
{
    /// <summary>
    /// Resolves a downloaded file name to the open workbook in Excel. Match rule:
    /// a workbook matches when its <c>Name</c> or its <c>FullName</c> equals
    /// the file name (OrdinalIgnoreCase). The first match wins.
    /// </summary>
    public class ExcelWorkbookResolver : IWorkbookResolver
    {
        /// <summary>
        /// Null, empty or whitespace names return null without touching Excel; no match also yields
        /// null. Matching FullName lets a caller pass a full path instead of a bare file name.
        /// </summary>
        public Excel.Workbook ResolveByFileName(string fileName) =>
            string.IsNullOrWhiteSpace(fileName) ? null : ((Excel.Application)ExcelDnaUtil.Application).Workbooks
                .Cast<Excel.Workbook>()
                .FirstOrDefault(wb =>
                    string.Equals(wb.Name, fileName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(wb.FullName, fileName, StringComparison.OrdinalIgnoreCase));

        public void ActivateWorkbook(Excel.Workbook wb) => wb.Activate();

        public bool ActivateSheet(Excel.Workbook wb, string sheetName)
        {
            // A missing sheet name, or a sheet that is not a worksheet (the cast fails), returns
            // false instead of throwing.
            try { ((Excel.Worksheet)wb.Sheets[sheetName]).Activate(); return true; }
            catch { return false; }
        }

        public bool SelectRange(Excel.Workbook wb, string cellAddress)
        {
            // Selects on whatever sheet is active in wb, so call ActivateSheet first; an invalid
            // address or a non-worksheet active sheet returns false.
            try { ((Excel._Worksheet)wb.ActiveSheet).Range[cellAddress].Select(); return true; }
            catch { return false; }
        }
    }
}
