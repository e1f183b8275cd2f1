/*
 * Specializes GlobalFilterStorage so that RecalculateFilter does nothing for any context or
 * filter.
 */
using AddinAPI.Filters;
using AddinInterfaces.Interfaces;
using DotNetUtils;

namespace RenviVex
{
    public class GlobalFilterStoragePP:GlobalFilterStorage
    {

        public override void RecalculateFilter(ICallContext context, IFilter filter)
        {
            return;
        }
    }
}
