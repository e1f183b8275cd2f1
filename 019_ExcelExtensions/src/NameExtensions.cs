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

        /// <summary>True when the name refers to cells of that sheet ("Sheet1!..." or "'My Sheet'!...").</summary>
        public static bool ContainsSheetName(this Name name, string sheetName)
        {
            try
            {
                string refersTo = Convert.ToString(name?.RefersTo);
                return refersTo != null && (refersTo.IndexOf(sheetName + "!", StringComparison.OrdinalIgnoreCase) >= 0
                    || refersTo.IndexOf("'" + sheetName.Replace("'", "''") + "'!", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>True when the name's RefersTo begins with that sheet, plain or quoted ("=Sheet1!..." or "='My Sheet'!...").</summary>
        public static bool RefersToSheet(this Name name, string sheetName)
        {
            string refersTo = name.RefersTo?.ToString();
            return refersTo != null && (refersTo.StartsWith($"={sheetName}!", StringComparison.OrdinalIgnoreCase)
                || refersTo.StartsWith($"='{sheetName.Replace("'", "''")}'!", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>True when the name refers to a deleted sheet or cells (#REF!).</summary>
        public static bool ContainsDeletedSheetName(this Name name)
        {
            try
            {
                return Convert.ToString(name?.RefersTo)?.Contains("#REF!") == true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Points the name at an address of a sheet ("='My Sheet'!$A$1:$B$2").</summary>
        public static bool TrySetAddress(this Name name, string sheetName, string address)
        {
            try
            {
                name.RefersTo = $"='{sheetName.Replace("'", "''")}'!{address}";
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
