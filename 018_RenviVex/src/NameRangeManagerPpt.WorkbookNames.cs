/*
 * Supplies the workbook-name members for presentations as constant results that use none of their
 * arguments. Lookups return false, null, zero or an empty sequence, and changes report false or do
 * nothing. CleanRefNamesAndPrimeCache is the one exception: it returns true without invoking
 * either progress callback.
 */
namespace RenviVex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using AddinInterfaces.Models;
    using Excel = Microsoft.Office.Interop.Excel;

    // The workbook-name members only the Excel add-in calls: a presentation has no workbook names,
    // so they keep and find nothing.
    public partial class NameRangeManagerPpt
    {
        /// <summary>
        /// False for delete, rename, set and add alike, so a caller sees each change as not made.
        /// </summary>
        public bool SafeDeleteName(Excel.Workbook workbook, string namedRange, bool clearContents = true) => false;
        public bool SafeRenameName(Excel.Workbook workbook, string oldName, string newName) => false;
        public bool SetNamedValue(Excel.Workbook workbook, string namedRange, string value) => false;
        public bool TryAddNamedValue(Excel.Workbook workbook, string name, string value) => false;
        /// <summary>
        /// Null rather than an empty string, the same answer a caller gets when no value is found.
        /// </summary>
        public string TryGetNamedValueAsString(Excel.Workbook workbook, string namedRange) => null;
        public bool DoesNameRefersToRange(Excel.Workbook workbook, string namedRange) => false;
        public void ClearNameCache(Excel.Workbook workbook) { }
        public void SyncWorksheetNames(Excel.Workbook workbook, Excel._Worksheet worksheet) { }
        /// <summary>
        /// The predicate is never invoked, since nothing is enumerated.
        /// </summary>
        public IEnumerable<string> GetNameValuesByPredicate(Excel.Workbook workbook, Func<string, bool> predicate) => Enumerable.Empty<string>();
        public IEnumerable<Excel.Name> GetNamesByNameRegex(Excel.Workbook workbook, Regex regex) => Enumerable.Empty<Excel.Name>();
        public IEnumerable<NameWithValue> GetNamesWithValuesByValueRegex(Excel.Workbook workbook, Regex regex) => Enumerable.Empty<NameWithValue>();
        public IEnumerable<Excel.Name> GetWorksheetNamesByPredicate(Excel.Workbook workbook, Excel.Worksheet worksheet, Func<string, bool> predicate) => Enumerable.Empty<Excel.Name>();
        public IEnumerable<Excel.Name> GetWorksheetNamesByRegex(Excel.Workbook workbook, Excel._Worksheet worksheet, string pattern) => Enumerable.Empty<Excel.Name>();
        /// <summary>
        /// A new list on each call, unlike the shared empty sequences above, so a caller may add to
        /// it. matchingRegex is ignored.
        /// </summary>
        public List<string> GetNamesRangesFromRange(Excel.Workbook workbook, Excel.Range range, Regex matchingRegex = null) => new List<string>();
        /// <summary>
        /// A count of zero, matching the empty sequences the other lookups return.
        /// </summary>
        public int GetWorkbookNamesCount(Excel.Workbook workbook) => 0;
        public bool IsExistsNamedValueContains(Excel.Workbook workbook, Excel._Worksheet worksheet, string substring) => false;
        /// <summary>
        /// True with neither callback invoked and the token never checked, so a cancelled token
        /// still reports success.
        /// </summary>
        public bool CleanRefNamesAndPrimeCache(Excel.Workbook workbook, CancellationToken cancellationToken, Action<int, int> onScanProgress, Action<int, int> onDeleteProgress) => true;
    }
}
