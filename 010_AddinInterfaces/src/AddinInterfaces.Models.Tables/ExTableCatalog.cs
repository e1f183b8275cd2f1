using System.Collections.Generic;

namespace AddinInterfaces.Models.Tables
{
    /// <summary>The DR Excel tables defined on the templates the user can access.</summary>
    public class ExTableCatalog : List<ExTableCatalogItem>
    {
    }
}
