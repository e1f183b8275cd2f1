/*
 * Fixed set of header names excluded from drill-down. It uses the default string comparer, so
 * matching is case-sensitive.
 */
using System.Collections.Generic;

namespace AddinMenu.MenuHandlers.DrillDown
{
    public static class DrillDownNames
    {
        public static readonly HashSet<string> EXCLUDED_HEADER_LIST = new HashSet<string>
        {
            "data_type", "format", "x", "document_id", "Tab_name", "User", "dr_file_box", "dr_file_name", "Doc_ID", "Label", "Doc_version", "table_id", "y", "formula", "Latest_In_Dim",
            "template_id", "row_number"
        };
    }
}
