/*
 * Keeps a list of table configs looked up by widget key with an exact match; adding a config whose
 * key is already present replaces that entry's fields in place instead of adding a second entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace AddinInterfaces.Models
{
    public class TableConfigStorages : List<TableConfigStorage>
    {
        public TableConfigStorage GetByKey(string key)
        {
            return this.FirstOrDefault(k => k.WidgetKey == key);
        }

        public void AddOrUpdate(TableConfigStorage tableConfigStorage)
        {
            if (tableConfigStorage == null)
            {
                return;
            }
            var existing = GetByKey(tableConfigStorage.WidgetKey);
            if (existing == null)
            {
                Add(tableConfigStorage);
            }
            else
            {
                // The incoming fields are copied to a new list first, so clearing the existing
                // list cannot empty them when both objects share one list.
                var fields = tableConfigStorage.Fields.ToList();
                existing.Fields.Clear();
                existing.Fields.AddRange(fields);
            }
        }
    }
}
