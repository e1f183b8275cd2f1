/*
 * Works on the defined names of an Excel workbook: setting and reading their values, finding them
 * by prefix, predicate or regex at workbook or worksheet level, and renaming, syncing and deleting
 * them. Apart from the generic TrySetValue and GetValue, which take an ICallContext, every method
 * takes the Workbook directly. Most Safe, Set and Try methods return bool as their success flag.
 * TryDeleteNames returns nothing, and TryGetNamedValueAsString returns the value as text.
 */
using System.Collections.Generic;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Reads and writes named values of the document (Excel names, PowerPoint custom parts).
    /// </summary>
    public interface INameRangesManager
    {
        /// <summary>
        /// T lets this pair carry a value of any type, and the context, not a Workbook, picks the
        /// document.
        /// </summary>
        bool TrySetValue<T>(ICallContext context, string name, T value);
        T GetValue<T>(ICallContext context, string name);
        bool AddOrUpdateNamedValue(Microsoft.Office.Interop.Excel.Workbook workbook, string name, string value);
        void DeleteNameRanges(Microsoft.Office.Interop.Excel.Workbook workbook, HashSet<string> namedRanges);
        bool SafeDelete(Microsoft.Office.Interop.Excel.Workbook workbook, Microsoft.Office.Interop.Excel.Name name);
        /// <summary>
        /// Takes _Worksheet, as do GetWorksheetNamesByRegex, SyncWorksheetNames and
        /// IsExistsNamedValueContains. In the Excel interop, Worksheet derives from _Worksheet, so
        /// a Worksheet can be passed here, but the Worksheet-typed methods need a cast from
        /// _Worksheet.
        /// </summary>
        IEnumerable<Microsoft.Office.Interop.Excel.Name> GetWorksheetNamesByPrefix(Microsoft.Office.Interop.Excel.Workbook workbook, Microsoft.Office.Interop.Excel._Worksheet worksheet, string prefix);
        /// <summary>
        /// contains is false when omitted. Likewise, clearContents defaults to true in
        /// SafeDeleteName, and matchingRegex defaults to null in GetNamesRangesFromRange.
        /// </summary>
        void TryDeleteNames(Microsoft.Office.Interop.Excel.Workbook workbook, Microsoft.Office.Interop.Excel.Worksheet worksheet, string namedRange, bool contains = false);
        bool SafeDeleteName(Microsoft.Office.Interop.Excel.Workbook workbook, string namedRange, bool clearContents = true);
        bool SafeRenameName(Microsoft.Office.Interop.Excel.Workbook workbook, string oldName, string newName);
        bool SetNamedValue(Microsoft.Office.Interop.Excel.Workbook workbook, string namedRange, string value);
        bool TryAddNamedValue(Microsoft.Office.Interop.Excel.Workbook workbook, string name, string value);
        string TryGetNamedValueAsString(Microsoft.Office.Interop.Excel.Workbook workbook, string namedRange);
        bool DoesNameRefersToRange(Microsoft.Office.Interop.Excel.Workbook workbook, string namedRange);
        void ClearNameCache(Microsoft.Office.Interop.Excel.Workbook workbook);
        void SyncWorksheetNames(Microsoft.Office.Interop.Excel.Workbook workbook, Microsoft.Office.Interop.Excel._Worksheet worksheet);
        System.Collections.Generic.IEnumerable<string> GetNameValuesByPredicate(Microsoft.Office.Interop.Excel.Workbook workbook, System.Func<string, bool> predicate);
        System.Collections.Generic.IEnumerable<Microsoft.Office.Interop.Excel.Name> GetNamesByNameRegex(Microsoft.Office.Interop.Excel.Workbook workbook, System.Text.RegularExpressions.Regex regex);
        /// <summary>
        /// Returns NameWithValue items rather than interop Name objects, and its regex is named for
        /// the value, where the regex of GetNamesByNameRegex is named for the name.
        /// </summary>
        System.Collections.Generic.IEnumerable<AddinInterfaces.Models.NameWithValue> GetNamesWithValuesByValueRegex(Microsoft.Office.Interop.Excel.Workbook workbook, System.Text.RegularExpressions.Regex regex);
        System.Collections.Generic.IEnumerable<Microsoft.Office.Interop.Excel.Name> GetWorksheetNamesByPredicate(Microsoft.Office.Interop.Excel.Workbook workbook, Microsoft.Office.Interop.Excel.Worksheet worksheet, System.Func<string, bool> predicate);
        System.Collections.Generic.IEnumerable<Microsoft.Office.Interop.Excel.Name> GetWorksheetNamesByRegex(Microsoft.Office.Interop.Excel.Workbook workbook, Microsoft.Office.Interop.Excel._Worksheet worksheet, string pattern);
        System.Collections.Generic.List<string> GetNamesRangesFromRange(Microsoft.Office.Interop.Excel.Workbook workbook, Microsoft.Office.Interop.Excel.Range range, System.Text.RegularExpressions.Regex matchingRegex = null);
        bool SetCellByNamedRange(Microsoft.Office.Interop.Excel.Workbook workbook, Microsoft.Office.Interop.Excel.Worksheet worksheet, string namedRange, Microsoft.Office.Interop.Excel.Range range);
        bool DoesWorkbookContainName(Microsoft.Office.Interop.Excel.Workbook workbook, string prefix);
        IEnumerable<string> GetAllWorkbookNameValues(Microsoft.Office.Interop.Excel.Workbook workbook);
        bool TryDeleteName(Microsoft.Office.Interop.Excel.Workbook workbook, string namedRange);
        IEnumerable<Microsoft.Office.Interop.Excel.Name> GetNamesByPredicate(Microsoft.Office.Interop.Excel.Workbook workbook, System.Func<string, bool> predicate);
        bool SyncNameFromWorkbook(Microsoft.Office.Interop.Excel.Workbook workbook, string namedRange);
        int GetWorkbookNamesCount(Microsoft.Office.Interop.Excel.Workbook workbook);
        /// <summary>
        /// Takes a cancellation token and two progress callbacks of two ints each, named for the
        /// scan phase and the delete phase, and returns bool.
        /// </summary>
        bool CleanRefNamesAndPrimeCache(Microsoft.Office.Interop.Excel.Workbook workbook, System.Threading.CancellationToken cancellationToken, System.Action<int, int> onScanProgress, System.Action<int, int> onDeleteProgress);
        bool IsExistsNamedValueContains(Microsoft.Office.Interop.Excel.Workbook workbook, Microsoft.Office.Interop.Excel._Worksheet worksheet, string substring);
    }
}
