using System.Threading.Tasks;
using AddinInterfaces.Interfaces;

namespace AddinMenu.MenuHandlers.Logic
{
    /// <summary>
    /// Base of the Excel handlers that move the open workbook to another document's version:
    /// the download replaces the open file with that document's latest version.
    /// </summary>
    public abstract class LatestNotLatestExcel : DownloadDocumentBase
    {
        /// <summary>Downloads the latest version of the document over the open file and reopens it.</summary>
        protected Task<bool> DoDownload(ICallContext context, int documentId)
        {
            return DoDownloadWithVersion(context, documentId, 0);
        }
    }
}
