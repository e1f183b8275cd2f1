/*
 * Deletes a conditional format without throwing: null input returns false, a Delete that throws is
 * logged through ExceptionUtils and returns false, and success returns true.
 */
using System;
using DotNetUtils;
using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions
{
    public static class ConditionalFormattingExtensions
    {
        public static bool TryDelete(this FormatCondition format)
        {
            try
            {
                if (format == null)
                {
                    return false;
                }

                format.Delete();
                return true;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"TryDelete FormatCondition", null);
            }

            return false;
        }
    }
}
