using System.Collections.Generic;

namespace AddinInterfaces.Models.Filebox
{
    /// <summary>The filebox tree: folders and files, each naming its parent.</summary>
    public class DocumentMiniList : List<DocumentMini>
    {
    }
}
