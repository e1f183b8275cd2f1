using System;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelExtensions;

namespace TelteBex.NameRanges
{
    public abstract class NameRangeHandlerBase
    {
        internal Func<Excel.Workbook, string, string, bool> _setNameValue;
        public NameRangeHandlerBase(Func<Excel.Workbook, string, string, bool> setNameValue)
        {
            _setNameValue = setNameValue;
        }

        /// <summary>
        /// Returns true even when no write was needed; any failure, including a false-returning or
        /// throwing writer, is swallowed as false only when it throws.
        /// </summary>
        protected bool TrySetStringValue(ICallContext context, string nameRange, string stringValueToSet)
        {
            try
            {
                // Read the current value first and skip the write when it already matches.
                var wb = context.RunningApp.Document.AsWorkbook();
                var nameRef = wb.TryGetNamedValue(nameRange);
                // A missing name is always written; the comparison is case-insensitive on the
                // stripped value, so text settings differing only in case are not rewritten.
                if (nameRef?.Value == null
                    || !GetRawValue(nameRef.Value).CmpNoCase(stringValueToSet))
                {
                    _setNameValue.Invoke(wb, nameRange, stringValueToSet);
                }
                return true;
            }
            catch
            {
                // Return false instead of throwing exception to make sure that the works flow is not interrupted.
                return false;
            }
        }

        protected string GetValueAsString(ICallContext context, string nameRange)
        {
            var workbook = context?.RunningApp?.Document?.AsWorkbook();
            var nameRef = workbook?.TryGetNamedValue(nameRange);

            return GetRawValue(nameRef?.Value);
        }

        protected static string GetRawValue(string value)
        {
            // Removes every '=' rather than only the leading one, and quotes are cleared
            // afterwards, so a text value containing '=' loses it on read.
            return value.IsNullOrWhiteSpace() ? value : value.Replace("=", "").ClearQuotes();
        }
    }
}
