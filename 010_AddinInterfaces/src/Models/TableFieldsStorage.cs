/*
 * Plain containers for a table's field layout with no logic: TableConfigStorage ties a widget key
 * to its TableFieldsStorage list, and each TableFieldStorage holds one field's id, formatted name,
 * axis type, formats, value, pivot flag and named range as settable properties.
 */
using System.Collections.Generic;
using DotNetUtils;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace AddinInterfaces.Models
{
    public class TableFieldsStorage : List<TableFieldStorage>
    {
        public TableFieldsStorage()
        {
            
        }

        public TableFieldsStorage(IEnumerable<TableFieldStorage> tables) : base(tables)
        {

        }
    }

    public class TableConfigStorage
    {
        public string WidgetKey { get; set; }
        public TableFieldsStorage Fields { get; set; }
    }

    public class TableFieldStorage
    {
        public string FormattedName { get; set; }
        public string AxisType { get; set; }
        public string ValuesFormat { get; set; }
        public bool IsPivot { get; set; }
        public string Value { get; set; }
        public string LabelFormat { get; set; }
        public int FieldId { get; set; }
        public string NamedRange { get; set; }
    }
}
