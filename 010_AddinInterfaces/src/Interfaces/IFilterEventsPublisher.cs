/*
 * Declares the raising side of filter events, one Raise method for each event in
 * IFilterEventsSubscriber, with the same parameters as that event's delegate.
 */
using AddinInterfaces.Models.Filters;

namespace AddinInterfaces.Interfaces
{
    public interface IFilterEventsPublisher
    {
        /// <summary>
        /// The same EnableFilterEvents flag appears on the subscriber interface.
        /// </summary>
        bool EnableFilterEvents { get; set; }
        void RaiseFilterDisplayNameChanged(ICallContext context, IRibbonObject filter, string oldDisplayName);
        void RaiseFilterRibbonRemoved(ICallContext context, IRibbonObject filter);
        void RaiseFilterRibbonAdded(ICallContext context, IRibbonObject filter);
        /// <summary>
        /// Raises what the subscriber exposes as FilterCustomOrderChanged; prev is null when no
        /// earlier order existed.
        /// </summary>
        void RaiseFilterRibbonCustomOrderChanged(ICallContext context, IRibbonObject filter, int? prev);
        /// <summary>
        /// RaiseFilterAdded and RaiseFilterRemoved share the FilterAddedRemoved delegate type.
        /// </summary>
        void RaiseFilterAdded(ICallContext context, IFilter filter);
        void RaiseFilterRemoved(ICallContext context, IFilter filter);
        void RaiseFilterValuesChanged(ICallContext context, FilterValues values);
    }
}
