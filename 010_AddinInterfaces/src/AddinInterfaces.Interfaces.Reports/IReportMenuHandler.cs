using AddinInterfaces.Models.Reports;
using System.Threading.Tasks;

namespace AddinInterfaces.Interfaces.Reports
{
    /// <summary>The report builder handler other handlers hand a generated report to.</summary>
    public interface IReportMenuHandler
    {
        Task<bool> TryAddReport(ICallContext context, ReportExternalInfo info);
    }
}
