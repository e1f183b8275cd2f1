/*
 * Highlight operations across object types, with handlers added by RegisterHandler. Lookups and
 * refreshes take an optional object Type and worksheet name, both null by default.
 */
using System;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;

namespace AddinInterfaces.Interfaces.Highlight
{
    /// <summary>
    /// The highlights drawn over the add-in's objects in the document.
    /// </summary>
    public interface IHighlightObjectsManager
    {
        Task<bool> RefreshHighlights(ICallContext context, Type highlightObjectType = null, string worksheet = null);
        void End();
        System.Collections.Generic.List<IHighlightObject> GetObjectsToHighlight(ICallContext context, Type highlightObjectType = null, string worksheet = null);
        /// <summary>
        /// Takes an explicit list, e.g. one returned by GetObjectsToHighlight, and reports a bool
        /// through a task.
        /// </summary>
        Task<bool> HighlightObjects(ICallContext context, System.Collections.Generic.List<IHighlightObject> objectsList);
        Task<bool> RemoveHighlightFromObjects(ICallContext context, System.Collections.Generic.List<IHighlightObject> objectsList);
        System.Collections.Generic.IEnumerable<string> GetAllHighlightNamesPrefixes();
        void RegisterHandler(IHighlightObjectsHandler handler);
    }
}
