/*
 * Wraps an Excel range as a selected object. Name prefers the workbook name defined on the range
 * and otherwise falls back to Address. Read failures return a fallback instead of throwing.
 */
using System;
using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions
{
    /// <summary>
    /// A selected range. Its name is the workbook name that refers to it, or its address when it
    /// has none; Rename gives it a workbook name.
    /// </summary>
    public class SelectedRange : ISelectedObject
    {
        public SelectedRange(Range range)
        {
            Range = range;
        }

        public Range Range { get; }

        public string Type => "range";

        public string Address
        {
            get
            {
                try
                {
                    // Relative rows and columns with the external flag set give an address without
                    // $ signs that includes the workbook and sheet, such as
                    // "[Book1.xlsx]Sheet1!A1".
                    return Range?.get_Address(false, false, XlReferenceStyle.xlA1, true);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public string Name
        {
            get
            {
                try
                {
                    var name = Range?.Name as Name;
                    return name?.Name ?? Address;
                }
                catch (Exception)
                {
                    // When reading the range's name fails, the plain address stands in as the
                    // name.
                    return Address;
                }
            }
        }

        public bool Rename(string newName)
        {
            try
            {
                if (Range == null || string.IsNullOrWhiteSpace(newName))
                {
                    return false;
                }
                Range.Name = newName;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Select()
        {
            Range?.Select();
        }
    }
}
