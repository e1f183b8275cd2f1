using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using System.Threading.Tasks;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Filter values kept per file.
    /// </summary>
    public interface IFilterStorage
    {
        /// <summary>
        /// The id overload is async while the IFilter overload returns at once; bulk defaults to
        /// false.
        /// </summary>
        Task<FilterValues> AddOrReplaceFilter(ICallContext context, int id, FilterValues filterValues, bool bulk = false);

        FilterValues AddOrReplaceFilter(ICallContext context, IFilter tableFile, FilterValues filterValues, bool bulk = false);

        FilterValuesList For(string file);

        /// <summary>
        /// Copies the filters of one file onto another.
        /// </summary>
        void AttachFrom(string file, string toFile);

        void RecalculateAll(ICallContext context);

        Task<bool> LoadFilters(ICallContext context, TemplateTables allTemplates);

        void ResetFiltersValues(ICallContext context);
  
        void RemoveFilter(ICallContext context, int id);

        /// <summary>
        /// be sure to clone it before saving, not to change it's values
        /// </summary>
        FilterValues FindById(string file, int id);

        /// <summary>
        /// Recomputes one filter; RecalculateAll covers every filter.
        /// </summary>
        void RecalculateFilter(ICallContext context, IFilter filter);

        /// <summary>
        /// use instead of AddOrReplaceFilter - for tests
        /// </summary>
        void ReplaceFilter(ICallContext context, FilterValues filterValues);

        void ClearAll(ICallContext context);

        /// <summary>Replaces only the values of the stored filter the given values belong to; the filter itself stays.</summary>
        FilterValues ReplaceFilterValues(ICallContext context, FilterValues filterValues);
    }
}
