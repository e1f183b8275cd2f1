using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AddinInterfaces.Interfaces.Repair
{
    /// <summary>
    /// Collects, repairs and removes the detached objects of one object type.
    /// </summary>
    public interface IRepairObjectsHandler
    {
        Task<bool> Repair(ICallContext context, IDetachedObject obj);
        Task<bool> Remove(ICallContext context, IDetachedObject obj);
        List<IDetachedObject> GetDetachedObjects(ICallContext context, string worksheet = null);
        Type GetDetachObjectType();
        string AnalyticsStr { get; }
    }
}
