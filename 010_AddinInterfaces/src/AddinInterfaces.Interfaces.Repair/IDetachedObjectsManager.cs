using System.Collections.Generic;
using System.Threading.Tasks;

namespace AddinInterfaces.Interfaces.Repair
{
    /// <summary>
    /// Routes detached objects to the repair handler registered for their type.
    /// </summary>
    public interface IDetachedObjectsManager
    {
        List<IDetachedObject> GetDetachedObjects(ICallContext context, string worksheet = null);
        Task<bool> RepairDetachedObjects(ICallContext context, List<IDetachedObject> detachedObjects);
        Task<bool> RemoveDetachedObjects(ICallContext context, List<IDetachedObject> detachedObjects);
        void RegisterHandler(IRepairObjectsHandler handler);
    }
}
