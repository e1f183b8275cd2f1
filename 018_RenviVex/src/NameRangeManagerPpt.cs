/*
 * Reads and writes named values on the presentation open in the running application by handing
 * them to an injected custom-parts handler. The set and get paths both resolve the presentation
 * from the call context first. If no presentation is found, they return false or the type's
 * default. They log any exception and swallow it rather than rethrowing. The workbook-based
 * members do no work.
 */
namespace RenviVex
{
    using AddinInterfaces;
    using AddinInterfaces.Interfaces;
    using DotNetUtils;
    using Microsoft.Office.Interop.PowerPoint;
    using PowerPointExtensions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Excel = Microsoft.Office.Interop.Excel;
    using ExcelExtensions.Interfaces;

    public partial class NameRangeManagerPpt : INameRangesManager
    {
        /// <summary>
        /// Performs the actual custom-part storage for the presentation, and both value methods
        /// delegate to it.
        /// </summary>
        private readonly IPresentationCustomPartsHandler _customPartsHandler;

        public NameRangeManagerPpt(IPresentationCustomPartsHandler customPartsHandler)
        {
            _customPartsHandler = customPartsHandler;
        }

        /// <summary>
        /// Returns false when no presentation can be resolved or when anything throws, so callers
        /// get a result instead of an exception.
        /// </summary>
        public bool TrySetValue<T>(ICallContext context, string name, T value)
        {
            try
            {

                // Each null-conditional step turns a missing context, app or document into a null
                // presentation instead of a NullReferenceException.
                Presentation presentation = context?.RunningApp?.Document?.AsPresentation();

                if (presentation != null)
                {
                    return _customPartsHandler.TrySetCustomPart<T>(presentation, name, value);
                }
                return false;

            }
            catch (Exception ex)
            {
                // The failure is logged under this method's name and is not rethrown.
                ex.LogExceptionError(nameof(TrySetValue), null, true);
                return false;
            }
        }

        // A presentation has no workbook names: the members that take a workbook keep and find nothing.
        public bool AddOrUpdateNamedValue(Excel.Workbook workbook, string name, string value) => false;
        public void DeleteNameRanges(Excel.Workbook workbook, HashSet<string> namedRanges) { }
        public bool SafeDelete(Excel.Workbook workbook, Excel.Name name) => false;
        public IEnumerable<Excel.Name> GetWorksheetNamesByPrefix(Excel.Workbook workbook, Excel._Worksheet worksheet, string prefix) => Enumerable.Empty<Excel.Name>();
        public bool SetCellByNamedRange(Excel.Workbook workbook, Excel.Worksheet worksheet, string namedRange, Excel.Range range) => false;
        public bool DoesWorkbookContainName(Excel.Workbook workbook, string prefix) => false;
        public IEnumerable<string> GetAllWorkbookNameValues(Excel.Workbook workbook) => Enumerable.Empty<string>();
        public bool TryDeleteName(Excel.Workbook workbook, string namedRange) => false;
        public void TryDeleteNames(Excel.Workbook workbook, Excel.Worksheet worksheet, string namedRange, bool contains = false) { }
        public IEnumerable<Excel.Name> GetNamesByPredicate(Excel.Workbook workbook, Func<string, bool> predicate) => Enumerable.Empty<Excel.Name>();
        public bool SyncNameFromWorkbook(Excel.Workbook workbook, string namedRange) => false;

        /// <summary>
        /// A missing presentation, a failure and a stored default all come back the same, so for an
        /// int the caller sees 0 in each case.
        /// </summary>
        public T GetValue<T>(ICallContext context, string name)
        {
            try
            {

                Presentation presentation = context?.RunningApp?.Document?.AsPresentation();

                if (presentation != null)
                {
                    return _customPartsHandler.GetCustomPart<T>(presentation, name);
                }
                return default(T);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(GetValue), null, true);

                // Keeps the same result as the no-presentation case after logging.
                return default(T);
            }
        }
    }
}
