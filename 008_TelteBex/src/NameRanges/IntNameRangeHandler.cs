/*
 * Reads and writes integer values kept in Excel defined names, parsing the string the base class
 * returns and formatting the integer as a string when writing.
 */
using System;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelExtensions;

namespace TelteBex.NameRanges
{
    public class IntNameRangeHandler : NameRangeHandlerBase, INameRangesHandler<int>
    {
        public IntNameRangeHandler(Func<Excel.Workbook, string, string, bool> setNameValue) : base(setNameValue)
        {
        }
        public int GetValue(ICallContext context, string nameRange)
        {
            var stringValue = GetValueAsString(context, nameRange);
            if (stringValue == null)
            {
                return int.MinValue;
            }

            // Both a missing name and unparseable text yield int.MinValue, so a stored
            // int.MinValue reads the same as a failure.
            return int.TryParse(stringValue, out var intValue) ? intValue : int.MinValue;
        }

        public bool TrySetValue(ICallContext context, string nameRange, int valueToSet)
        {
            // ToString() without a culture formats with the current culture.
            string stringValueToSet = valueToSet.ToString();
            return TrySetStringValue(context, nameRange, stringValueToSet);
        }
    }
}
