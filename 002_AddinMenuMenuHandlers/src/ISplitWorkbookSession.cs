using System.Windows.Forms;

namespace AddinMenu.MenuHandlers
{
    /// <summary>Excel lifecycle collaborator for the split-workbook flow.</summary>
    public interface ISplitWorkbookSession
    {
        /// <summary>Opens a saved workbook.</summary>
        void CloseActiveWorkbook(AddinInterfaces.Interfaces.ICallContext context);
        object OpenWorkbook(string path);
        /// <summary>Refreshes all links of the workbook.</summary>
        void TryRefreshAll(object workbook);
        /// <summary>Saves a copy of the workbook to the given path.</summary>
        void SaveCopyAs(object workbook, string path);
        /// <summary>Closes the workbook and releases it.</summary>
        void CloseAndClean(object workbook);
    }
}
