/*
 * Named list type for ExcelCellReference items, adding no behaviour.
 */
using System.Collections.Generic;

namespace ExcelExtensions
{
    public class ExcelCellReferences : List<ExcelCellReference>
    {
        public ExcelCellReferences()
        {
        }
    }
}
