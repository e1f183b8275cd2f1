/*
 * Declares helpers that build a calling-cell string from sheet, column and row, or from a cell
 * reference, and map column numbers to letters.
 */
namespace TelteBex
{
    public interface ICallerStringHelper
    {
        string GetCallingCellString(string sheetName, string columnLetter, int row);
        string GetCallingCellString(string sheetName, string cellReference);
        string GetColumnLetter(int col);
    }
}
