/*
 * Classifies an exception by comparing its HResult with the NAME_NOT_FOUND constant; AppExtensions
 * uses this to separate missing names from other errors.
 */
using System;
using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions
{
    public static class ExcelExceptions
    {
        public const int NAME_NOT_FOUND = unchecked((int) 0x800A03EC);

        public static bool IsNameNotFound(this Exception e)
        {
            if (e.HResult == NAME_NOT_FOUND)
            {
                return true;
            }

            return false;
        }
    }
}
