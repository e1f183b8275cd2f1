using System;
using System.Collections.Generic;
using System.Linq;

using Talvezo.DotNet.Utils.IO;

namespace Talvezo.DotNet.WinUtils
{
    public static class ExcelUtils
    {
        /// <summary>
        /// The extension of a CSV file.
        /// </summary>
        public static string CSV_EXT = ".csv";

        /// <summary>
        /// All known extensions of files from the Excel application.
        /// </summary>
        public static List<string> EXCEL_EXT_WILDCARDS = new List<string> { "*.xls", "*.xlsx", "*.xlsm", "*.xlsb", "*" + CSV_EXT, "*.xlst", "*.xlam", "*.xltm" };
        /// <summary>
        /// All known extensions of files from the Excel application.
        /// </summary>
        public static HashSet<string> EXCEL_EXTS = new HashSet<string>( new string[] { ".xls", ".xlsx", ".xlsm", ".xlsb", CSV_EXT, ".xlst", ".xlam", ".xltm" }, StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Returns the base 26 to base 10 value using the columns' 'letters' we see in Excel.
        /// e.g. "AA" = (1 * 26^1) + (1 * 26^0) = 27.
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static int ExcelColumnNameToNumber(string columnName)
        {
            // An empty name throws too, reported as ArgumentNullException.
            if (string.IsNullOrEmpty(columnName)) throw new ArgumentNullException("columnName");

            columnName = columnName.ToUpperInvariant();

            int sum = 0;

            for (int i = 0; i < columnName.Length; i++)
            {
                // substruct 65 to convert A to 0, and 64 to convert A to 1.
                sum *= 26;
                // Characters are not checked. Only A to Z, after upper-casing, give meaningful
                // values. For example, "AB" gives 1*26 + 2 = 28.
                sum += (columnName[i] - 65 + 1);
            }

            return sum;
        }

        public static string GetColumOnly(string cell)
        {
            // Keeps only upper-case letters, so "AB12" gives "AB" while "ab12" gives an empty
            // string.
            return new string(cell.Where(c => char.IsLetter(c) && char.IsUpper(c)).ToArray());
        }

        /// <summary>
        /// The inverse of ExcelColumnNameToNumber. For example, 28 gives modulo 1 ("B"), then
        /// (28-1)/26 = 1 gives "A", so "AB". Zero or negative input returns an empty string.
        /// </summary>
        static public string GetExcelColumnName(int columnNumber)
        {
            int dividend = columnNumber;
            string columnName = String.Empty;
            int modulo;

            while (dividend > 0)
            {
                modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = (dividend - modulo) / 26;
            }

            return columnName;
        }

        /// <summary>
        /// Indicates whether the extension is a CSV file.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static bool IsCsvFile(this string file) => FilesUtils.GetExtension(file) == CSV_EXT;

        /// <summary>
        /// Indicates whether the extension is a file with a Excel format.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private static bool IsExcelExtension(string file) => EXCEL_EXTS.Contains(FilesUtils.GetExtension(file));
        
        /// <summary>
        /// Indicates whether the file has an Excel extension and is not a temporary file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool IsExcelFile(string filePath)
        {
            return IsExcelExtension(filePath) && !FilesUtils.IsTempFile(filePath);
        }
    }
}
