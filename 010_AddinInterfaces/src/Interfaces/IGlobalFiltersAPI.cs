/*
 * Fetches global filters one at a time or as a list, each answer paired with a
 * MultiParamResultHttp, and clears the cache wholesale or for one filter.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AddinInterfaces.Models.Filters;
using DotNetUtils;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// The server's global filters, cached once fetched.
    /// </summary>
    public interface IGlobalFiltersAPI
    {
        Task<(GlobalFilter, MultiParamResultHttp)> GetGlobalFilter(ICallContext context, int id, bool useCache);
        Task<(GlobalFilterList, MultiParamResultHttp)> GetGlobalFilters(ICallContext context, List<int> ids);
        void DeleteAllCache();
        void DeleteFilterMemoryCache(FilterBase filter);
    }
}
