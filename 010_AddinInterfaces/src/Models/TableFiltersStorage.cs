/*
 * Serializable holders of stored filter values per table; GetByFilterId returns the first entry
 * with the given id, or null, and needs FilterStorageValues to be set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class TableFiltersStorage
    {
        [DataMember]
        public List<FiltersStorageValues> FilterStorageValues { get; set; }

        public FiltersStorageValues GetByFilterId(int id)
        {
            return FilterStorageValues.FirstOrDefault(a => a.Id == id);
        }
    }

    [DataContract]
    public class TableFiltersStorages : List<TableFiltersStorage>
    {
    }
}
