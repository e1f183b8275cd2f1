using System.Collections.Generic;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Reads and writes named values of the document (Excel names, PowerPoint custom parts).
    /// </summary>
    public interface INameRangesManager
    {
        bool TrySetValue<T>(ICallContext context, string name, T value);
        T GetValue<T>(ICallContext context, string name);
        void TryDeleteNames(Microsoft.Office.Interop.Excel.Workbook workbook, Microsoft.Office.Interop.Excel.Worksheet worksheet, string namedRange, bool contains = false);
        bool AddOrUpdateNamedValue(Microsoft.Office.Interop.Excel.Workbook workbook, string name, string value);
        void DeleteNameRanges(Microsoft.Office.Interop.Excel.Workbook workbook, HashSet<string> namedRanges);
        bool SafeDelete(Microsoft.Office.Interop.Excel.Workbook workbook, Microsoft.Office.Interop.Excel.Name name);
        IEnumerable<Microsoft.Office.Interop.Excel.Name> GetWorksheetNamesByPrefix(Microsoft.Office.Interop.Excel.Workbook workbook, Microsoft.Office.Interop.Excel._Worksheet worksheet, string prefix);
        bool SetCellByNamedRange(Microsoft.Office.Interop.Excel.Workbook workbook, Microsoft.Office.Interop.Excel.Worksheet worksheet, string namedRange, Microsoft.Office.Interop.Excel.Range range);
        bool DoesWorkbookContainName(Microsoft.Office.Interop.Excel.Workbook workbook, string prefix);
        IEnumerable<string> GetAllWorkbookNameValues(Microsoft.Office.Interop.Excel.Workbook workbook);
        bool TryDeleteName(Microsoft.Office.Interop.Excel.Workbook workbook, string namedRange);
        IEnumerable<Microsoft.Office.Interop.Excel.Name> GetNamesByPredicate(Microsoft.Office.Interop.Excel.Workbook workbook, System.Func<string, bool> predicate);
        bool SyncNameFromWorkbook(Microsoft.Office.Interop.Excel.Workbook workbook, string namedRange);
    }
}
