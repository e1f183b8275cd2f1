using System.Threading.Tasks;

namespace AddinInterfaces.Interfaces.Reports
{
    /// <summary>
    /// Puts the global filters of a report or budget answer on the workbook's ribbon.
    /// </summary>
    public interface IReportFiltersHandler
    {
        Task<bool> HandleFilters(ICallContext context, Talvezo.DotNet.Models.Filters.Filters filters);
    }
}
