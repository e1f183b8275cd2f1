using System.Collections.Generic;

namespace AddinInterfaces.Models.Tables
{
    /// <summary>The templates the user can access (server: templates catalog).</summary>
    public class TemplateCatalog : List<TemplateItem>
    {
    }
}
