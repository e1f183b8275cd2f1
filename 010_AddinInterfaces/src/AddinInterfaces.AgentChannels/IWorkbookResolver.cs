using Microsoft.Office.Interop.Excel;

namespace AddinInterfaces.AgentChannels
{
    /// <summary>
    /// Finds the open workbook an agent request names and brings its sheet and cell forward.
    /// </summary>
    public interface IWorkbookResolver
    {
        Workbook ResolveByFileName(string fileName);
        void ActivateWorkbook(Workbook wb);
        bool ActivateSheet(Workbook wb, string sheetName);
        bool SelectRange(Workbook wb, string cellAddress);
    }
}
