/*
 * Builds relative API paths for Excel tables: list, data, schema and clone by ID, plus a batch
 * lookup.
 */
using System.Collections.Generic;
using System.Linq;
using SyncInterfaces.Urls;

namespace AddinAPI.Urls
{
    public class TableUrls : BaseUrls
    {
        public TableUrls(string machine) : base(machine) { }

        public string AllTables => "api/extables";
        public string ExcelTableData(int tableId) => $"api/extables/{tableId}/data";
        public string CloneExcelTable(int tableId, string suffix) => $"api/extables/{tableId}/clone?suffix={suffix}";
        public string ExcelTableSchema(int tableId) => $"api/extables/{tableId}";

        /// <summary>
        /// Each ID repeats the parameter, so [4, 9] gives api/extables?id=4&amp;id=9.
        /// </summary>
        public string TablesByIds(List<int> ids) => "api/extables?id=" + string.Join("&id=", ids);
    }
}
