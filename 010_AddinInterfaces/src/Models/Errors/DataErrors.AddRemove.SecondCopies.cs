// Second copies from DataErrors.AddRemove.cs, kept out of the build (Compile Remove in the project file): the first commit's
// forms of members that another form, or nothing, replaced. Each block says where the built form stands.
using System.Collections.Generic;
using System.Linq;

namespace AddinInterfaces.Models.Errors
{
    public partial class DataErrors
    {
        // the first form of DataErrors.errors and its constructor; the class built is the Dictionary<string, DataError> of DataErrors.cs
        /// <summary>
        /// Errors Sequence for a specific file to remove and add.
        /// </summary>
        Dictionary<DataError, bool> errors { get; set; }
        public DataErrors()
        {
            errors = new Dictionary<DataError, bool>();
        }
    }
}
