using Talvezo.DotNet.Models.ReportBuilder;

// The callers name this interface under this casing of the namespace (Talvezo, not TalveZo).
namespace Talvezo.DotNet.Infra.Abstracts
{
    public interface IStyleWrapper<TWorkbook, TStyle>
    {
        /// <summary>The workbook's style of that name, created or updated from the style data.</summary>
        TStyle AddOrUpdateStyle(TWorkbook workbook, string styleName, ReportBuilderCellStyleData styleData);
    }
}
