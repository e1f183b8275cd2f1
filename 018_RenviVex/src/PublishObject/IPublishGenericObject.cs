using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;

namespace RenviVex.PublishObject
{
    /// <summary>
    /// Publishes one linked shape of a given meta value type (picture, values).
    /// </summary>
    interface IPublishGenericObject
    {
        Task<bool> HandlePublish(ICallContext context, object shapeObj, object metaObj, string storagePath, ControlObjects controlObjects);
    }
}
