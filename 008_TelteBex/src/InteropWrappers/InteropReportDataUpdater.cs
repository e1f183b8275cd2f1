/*
 * Binds the generic ReportDataUpdater to Excel interop types, with Range used as both the range
 * and the cell type. All five injected collaborators are passed unchanged to the base constructor,
 * and nothing else is added.
 */
using TalveZo.DotNet.Infra.Abstracts;
using TalveZo.DotNet.Infra.Services;
using Microsoft.Office.Interop.Excel;

namespace TelteBex.InteropWrappers
{
    public class InteropReportDataUpdater : ReportDataUpdater<Workbook, Worksheet, Range, Range, Style>
    {
        public InteropReportDataUpdater(
            IReportFormulaBuilder<Worksheet> formulaBuilder,
            IWorksheetWrapper<Workbook, Worksheet, Range> worksheetWrapper,
            IRangeWrapper<Range, Worksheet, Range> rangeWrapper,
            ICellWrapper<Worksheet, Range, Style> cellWrapper,
            Talvezo.DotNet.Infra.Abstracts.IStyleWrapper<Workbook, Style> styleWrapper)
            : base(
                  formulaBuilder,
                  worksheetWrapper,
                  rangeWrapper,
                  cellWrapper,
                  styleWrapper)
        {
        }
    }
}
