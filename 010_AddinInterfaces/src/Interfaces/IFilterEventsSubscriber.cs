/*
 * Declares the listening side of filter events, paired member for member with
 * IFilterEventsPublisher.
 */
namespace AddinInterfaces.Interfaces
{
    public interface IFilterEventsSubscriber
    {
        bool EnableFilterEvents { get; set; }
        event FilterDisplayNameChanged FilterDisplayNameChanged;
        event FilterRibbonRemoved FilterRibbonRemoved;
        event FilterRibbonAdded FilterRibbonAdded;
        event FilterValuesChanged FilterValuesChanged;
        event FilterCustomOrderChanged FilterCustomOrderChanged;
        /// <summary>
        /// FilterAdded and FilterRemoved share the FilterAddedRemoved delegate, so a single handler
        /// method can serve both.
        /// </summary>
        event FilterAddedRemoved FilterAdded;
        event FilterAddedRemoved FilterRemoved;
    }
}
