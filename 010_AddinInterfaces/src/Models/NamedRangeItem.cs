/*
 * Pairs a name with an Excel workbook Name, displayed as its name and formula, e.g. "Sales
 * (=Sheet1!$A$1)".
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace AddinInterfaces.Models
{
    public class NamedRangeItem
    {
        public string Name { get; set; }
        public Name Object { get; set; }

        public string DisplayName => $"{Object.Name} ({Object.RefersTo})";
    }

    public class NamedRangeItems : List<NamedRangeItem>
    {
    }
}
