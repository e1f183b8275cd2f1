/*
 * Declares the kinds of content a date-picker name can hold and the contract for reading, setting,
 * adding and deleting defined names at workbook or worksheet scope. Most write operations report
 * their outcome as a bool.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace TelteBex.NameRanges
{
    /// <summary>
    /// What kind of content a date-picker name resolves to.
    /// </summary>
    public enum DatePickerValueKind
    {
        /// <summary>
        /// Absent is 0, so an unset DatePickerValueKind reads as Absent.
        /// </summary>
        Absent,
        Constant,
        CellReference,
        Unreadable
    }

    public interface ISafeNameActionHandler
    {
        /// <summary>
        /// maxRetries defaults to 5 when the caller omits it.
        /// </summary>
        bool SetNamedValueWithRetry(Workbook workbook, string namedRange, string value, int maxRetries = 5);
        bool TryDeleteName(Workbook workbook, string namedRange);
        bool SafeDelete(Workbook workbook, Name name);
        bool SetCellByNamedRange(Workbook workbook, Worksheet worksheet, string namedRange, Range range);
        Name TryGetWorkbookName(Workbook workbook, string namedRange);
        string TryGetRefersTo(Workbook workbook, string namedRange);
        Name TryGetWorksheetName(Worksheet worksheet, string namedRange);
        string TryGetNameText(Name name, string operation);
        /// <summary>
        /// refersToList is a HashSet, so duplicate references collapse. cleanUndefinedRef defaults
        /// to true.
        /// </summary>
        void AddOrCreateRangeToNamedRange(Workbook workbook, string namedRangeName, HashSet<string> refersToList, string worksheetName, bool cleanUndefinedRef = true);
        /// <summary>
        /// Takes the definition in R1C1 notation, while AddOrUpdateNamedRefersTo takes it as
        /// refersTo.
        /// </summary>
        bool AddOrUpdateNamedRefersToR1C1(Workbook workbook, string namedRange, object refersToR1C1);
        bool AddOrUpdateNamedRefersTo(Workbook workbook, string namedRange, object refersTo);
        bool AddOrUpdateNamedValue(Workbook workbook, string name, string value);
        bool TryAddNamedValue(Workbook workbook, string name, string value);
    }
}
