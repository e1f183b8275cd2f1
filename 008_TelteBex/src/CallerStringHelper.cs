using System.Text;

namespace TelteBex
{
    /// <summary>
    /// Builds the "Sheet!Cell" text that identifies a calling cell, e.g. "Sheet1!C6".
    /// </summary>
    public class CallerStringHelper : ICallerStringHelper
    {
        public string GetCallingCellString(string sheetName, string columnLetter, int row)
        {
            return $"{sheetName}!{columnLetter}{row}";
        }

        public string GetCallingCellString(string sheetName, string cellReference)
        {
            return $"{sheetName}!{cellReference}";
        }

        /// <summary>
        /// One-based column number to its letters: 1 gives "A", 27 gives "AA".
        /// </summary>
        public string GetColumnLetter(int col)
        {
            var letters = new StringBuilder();
            while (col > 0)
            {
                int rem = (col - 1) % 26;
                letters.Insert(0, (char)('A' + rem));
                col = (col - 1) / 26;
            }
            return letters.ToString();
        }

        /// <summary>
        /// Excel's xlSheetNm answers "[Book1.xlsx]Sheet1"; the workbook part is dropped, giving "Sheet1".
        /// </summary>
        public static string ReconstructSheetName(string sheetName, string workbookName)
        {
            if (string.IsNullOrEmpty(sheetName))
            {
                return sheetName;
            }
            if (!string.IsNullOrEmpty(workbookName) && sheetName.StartsWith($"[{workbookName}]"))
            {
                return sheetName.Substring(workbookName.Length + 2);
            }
            int close = sheetName.StartsWith("[") ? sheetName.IndexOf(']') : -1;
            return close >= 0 ? sheetName.Substring(close + 1) : sheetName;
        }
    }
}
