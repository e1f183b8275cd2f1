/*
 * Declares the events a listener can subscribe to: before and after a data change, and before a
 * data fill.
 */
using AddinInterfaces.Interfaces.Data;
using AddinInterfaces.Models.DynamicRanges;

namespace AddinInterfaces.Interfaces
{
    public interface IDynamicRangeEventsSubscriber
    {
        event DynamicRangeSchemasDelegate BeforeDataChange;
        event DynamicRangeSchemasDelegate AfterDataChange;

        event DynamicRangeDataDelegate BeforeDataFill;
    }
}
