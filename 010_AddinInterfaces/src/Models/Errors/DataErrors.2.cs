using System.Collections.Generic;
using System.Linq;

namespace AddinInterfaces.Models.Errors
{
    /// <summary>
    /// Errors are the keys of a dictionary, so each entry is a distinct instance; the bool values
    /// are not read here.
    /// </summary>
    public class DataErrors
    {
        /// <summary>
        /// Errors Sequence for a specific file to remove and add.
        /// </summary>
        Dictionary<DataError, bool> errors { get; set; }
        public DataErrors()
        {
            errors = new Dictionary<DataError, bool>();
        }
        public void Add(DataError dataError)
        {
            // Adding the same instance twice throws ArgumentException.
            errors.Add(dataError, true);
        }
        public void Remove(DataError dataError)
        {
            // Removing an error that is not present does nothing.
            errors.Remove(dataError);
        }

        public List<DataError> GetErrorsList()
        {
            // Returns a copy, so the caller may change the list without touching the stored
            // errors.
            return errors.Keys.ToList();
        }
    }
}
