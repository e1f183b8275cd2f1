// Second copies from DataError.Properties.cs, kept out of the build (Compile Remove in the project file): the first commit's
// forms of members that another form, or nothing, replaced. Each block says where the built form stands.
using System;

namespace AddinInterfaces.Models.Errors
{
    public partial class DataError
    {
        // second copy of DataError.File; the one built is in DataError.cs
        /// <summary>
        /// Errors are grouped by this file name.
        /// </summary>
        public string File { get; set; }
        // second copy of DataError.Id; the one built is in DataError.cs
        /// <summary>
        /// Generic convinence parameter to pass additional information per source.
        /// E.G For broken widget link, TableId parameter is passed. 
        /// </summary>
        public int Id { get; set; }
        // second copy of DataError.Severity; the one built is in DataError.cs
        public DataErrorSeverity Severity { get; set; }
    }
}
