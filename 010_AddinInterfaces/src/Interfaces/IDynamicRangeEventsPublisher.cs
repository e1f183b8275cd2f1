/*
 * Raises dynamic range events before and after a data refresh for a list of schemas, and before a
 * data fill with the new data and args.
 */
using AddinInterfaces.Interfaces.Data;
using AddinInterfaces.Models.DynamicRanges;
using System.Collections.Generic;

namespace AddinInterfaces.Interfaces
{
    public interface IDynamicRangeEventsPublisher
    {
        void RaiseBeforeDynamicRangeDataRefresh(ICallContext context, List<DynamicRangeSchema> schemas);

        void RaiseAfterDynamicRangeDataRefresh(ICallContext context, List<DynamicRangeSchema> schemas);

        void RaiseBeforeDynamicRangeDataFill(ICallContext context, DynamicRangesSchemas schemas, DynamicRangesData newDatas, DynamicRangeArgs args);        

    }
}
