using System.Collections.Generic;
using System.Linq;

namespace AddinInterfaces.Models.Errors
{
    /// <summary>
    /// Adds and removes single errors in the sequence of a file, under their Key.
    /// </summary>
    public partial class DataErrors
    {
        public void Add(DataError dataError)
        {
            // Adding an error whose key is already stored throws ArgumentException.
            Add(dataError.Key, dataError);
        }
        public void Remove(DataError dataError)
        {
            // Removing an error that is not present does nothing.
            Remove(dataError.Key);
        }

        public List<DataError> GetErrorsList()
        {
            // Returns a copy, so the caller may change the list without touching the stored
            // errors.
            return Values.ToList();
        }
    }
}
