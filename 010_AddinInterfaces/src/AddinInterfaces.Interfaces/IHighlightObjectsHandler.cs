using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces.Highlight;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Finds and highlights the objects of one highlight object type; the highlight manager keeps
    /// one handler per type.
    /// </summary>
    public interface IHighlightObjectsHandler
    {
        List<IHighlightObject> GetHighlightObjects(ICallContext context, string worksheetName = null);
        Task<bool> Highlight(ICallContext context, IHighlightObject obj, IHighlightHelper helper);
        Task<bool> RemoveHighlight(ICallContext context, IHighlightObject obj, IHighlightHelper helper);
        Task<bool> RefreshHighlight(ICallContext context, IHighlightObject obj, IHighlightHelper helper);
        Task<bool> ClearHighlights(ICallContext context, IHighlightHelper helper, string worksheet = null);
        Type GetHighlightObjectType();
        string GetHighlightNamePrefix();
    }
}
