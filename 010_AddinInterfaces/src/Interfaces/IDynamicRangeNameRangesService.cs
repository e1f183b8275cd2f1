/*
 * Adds, updates and removes a dynamic range's named ranges; removal needs only the schema id, the
 * others the whole schema.
 */
using AddinInterfaces.Models.DynamicRanges;

namespace AddinInterfaces.Interfaces
{
    public interface IDynamicRangeNameRangesService
    {
        void RemoveDynamicSchemaNameRanges(ICallContext context, int schemaId);

        void AddDynamicRangeNameRanges(ICallContext context, DynamicRangeSchema schema);


        void UpdateDynamicRangeNameRanges(ICallContext context, DynamicRangeSchema schema);

    }
}
