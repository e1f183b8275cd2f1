using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Talvezo.DotNet.Models.ReportBuilder;

namespace TalveZo.DotNet.Infra.Abstracts
{
    /// <summary>
    /// The workbook styles a report creates for its theme.
    /// </summary>
    public interface IReportStylesHandler
    {
        void DeleteReportStyles(Workbook workbook, int reportId);
        bool UpdateReportCustomStyleNames(Workbook workbook, int reportId, IDictionary<string, ReportBuilderCellStyleData> styleDatasMap);
        bool IsReportStyle(string styleName, int reportId);
    }
}
