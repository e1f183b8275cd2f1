using System.Threading.Tasks;
using AddinInterfaces.Interfaces.Highlight;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Draws, removes and refreshes the highlight shape of one object.
    /// </summary>
    public interface IHighlightHelper
    {
        Task<bool> Highlight(IHighlightObject obj);
        Task<bool> RemoveHighlight(IHighlightObject obj);
        Task<bool> RefreshHighlight(IHighlightObject obj);
        Task<bool> ClearHighlights(Microsoft.Office.Interop.Excel.Workbook wb, string nameContains, string worksheetName = null);
    }
}
