using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Gives access to the filter storage.
    /// </summary>
    public interface IFilters
    {
        IFilterStorage Storage { get; set; }
        FilterValues GetFilter(string file, FilterBaseInfo filterInfo);

        /// <summary>Applies new filter values and refreshes what depends on them; false when a stage failed.</summary>
        System.Threading.Tasks.Task<bool> UpdateValues_Async(ICallContext callContext, FilterValues newValues, bool forceUpdate = false);
    }
}
