using System;
using DotNetUtils;
using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions
{
    public static class NameExtensions
    {
        /// <summary>The range the name refers to; null when it refers to none (a #REF! or a constant).</summary>
        public static Range SafeGetRange(this Name name)
        {
            try
            {
                return name?.RefersToRange;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool SafeDelete(this Name name)
        {
            try
            {
                name?.Delete();
                return name != null;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(SafeDelete));
                return false;
            }
        }
    }
}
