using System.Collections.Generic;
using Talvezo.DotNet.Models.ReportBuilder;

namespace TalveZo.DotNet.Infra.Abstracts
{
    /// <summary>
    /// Applies the server's report/budget commands to the workbook.
    /// </summary>
    public interface IReportCommandsActivator<TWorkbook>
    {
        bool ApplyCommands(TWorkbook workbook, List<ReportAndCommands> reports);
        bool ApplyCommands(TWorkbook workbook, ReportAndCommands reportAndCommands);
    }
}
