using Excel = Microsoft.Office.Interop.Excel;

namespace AddinInterfaces.Interfaces.WorksheetManager
{
    /// <summary>
    /// Copies a sheet inside a workbook under a new name, after a given sheet.
    /// </summary>
    public interface IWorksheetManager
    {
        Excel._Worksheet CloneWorksheet(Excel.Workbook workbook, Excel._Worksheet sheetToCopy, Excel._Worksheet insertAfter,
            string newName, bool visible = true, bool stripDuplicateSheetScopedNames = true);
    }
}
