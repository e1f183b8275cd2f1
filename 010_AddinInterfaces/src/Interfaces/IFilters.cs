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
    }
}
