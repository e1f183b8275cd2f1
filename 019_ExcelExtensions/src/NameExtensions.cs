using System;
using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions
{
    public static partial class NameExtensions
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
    }
}
