using AddinInterfaces.Interfaces;

namespace AddinInterfaces.Interfaces.Repair
{
    /// <summary>
    /// Subscribes to the end of a detached-objects repair.
    /// </summary>
    public interface IDetachedObjectsEventsSubscriber
    {
        event DetachedObjectsRepairCompleted RepairCompleted;
    }
}
