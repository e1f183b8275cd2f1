using System.Collections.Generic;

namespace AddinInterfaces.Models.Lookups
{
    /// <summary>The documents with lookups (server: documents v2 without versions).</summary>
    public class LookupFilesModel : List<LookupFileModel>
    {
    }
}
