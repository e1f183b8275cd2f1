using System.Threading.Tasks;
using AddinInterfaces.Interfaces;

namespace AddinInterfaces.Interfaces.Repair
{
    /// <summary>
    /// Raises the end of a detached-objects repair.
    /// </summary>
    public interface IDetachedObjectsEventsPublisher
    {
        Task RaiseRepairCompleted(ICallContext context);
    }
}
