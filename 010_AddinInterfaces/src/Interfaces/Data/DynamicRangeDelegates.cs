/*
 * Delegate types for dynamic-range notifications, each taking the call context first.
 * IServerDynamicRangesDataProvider uses the schema delegate for both its added and deleted events,
 * and the updated delegate for its update event.
 */
using System.Collections.Generic;
using AddinInterfaces.Models.DynamicRanges;

namespace AddinInterfaces.Interfaces.Data
{
    public delegate void DynamicRangeSchemasDelegate(ICallContext context, List<DynamicRangeSchema> schemas);
    /// <summary>
    /// Carries the schemas and the new data as separate collections, along with the arguments of
    /// the request that produced them.
    /// </summary>
    public delegate void DynamicRangeDataDelegate(ICallContext context, DynamicRangesSchemas schemas, DynamicRangesData newDatas, DynamicRangeArgs args);
    public delegate void DynamicRangeSchemaDelegate(ICallContext context, DynamicRangeSchema schema);
    public delegate void DynamicRangeSchemaUpdatedDelegate(ICallContext context, DynamicRangeSchema schema, DynamicRangeSchemaUpdatedArgs args);
}
