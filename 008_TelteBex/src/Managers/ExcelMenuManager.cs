/*
 * Builds the call contexts that menu and ribbon actions run with in Excel, either for the active
 * workbook when a ribbon control fires or for a given document. Each pairs that file's server data
 * with the shared UI context.
 */
using System.Windows.Forms;
using AddinInterfaces.Models;
using AddinManagers.Managers;
using ExcelExtensions;
using Microsoft.Office.Core;
using SyncInterfaces;
using SyncInterfaces.Models;

namespace TelteBex.Managers
{
    public class ExcelMenuManager : MenuManager
    {
        public override AddinInterfaces.Interfaces.ICallContext CurrentCallingContext(IRibbonControl control)
        {
            return new CallContext(AddinManager.WidgetDataProvider.GetOrCreateActiveFileServerData(), AddinManager.WidgetDataProvider.UiContext) { RunningApp = AddinManager.CurrentContext(), RibbonControl = control, Cts = new System.Threading.CancellationTokenSource() };
        }
        public override AddinInterfaces.Interfaces.ICallContext CallingContextFromDocument(object document)
        {
            // The workbook's full name keys both the server data and the running-app context; each
            // call context gets its own new CancellationTokenSource.
            var filePath = document.AsWorkbook().FullName;
            return new CallContext(AddinManager.WidgetDataProvider.GetOrCreateServerData(filePath), AddinManager.WidgetDataProvider.UiContext) { RunningApp = AddinManager.CurrentContext(document, filePath), RibbonControl = null, Cts = new System.Threading.CancellationTokenSource() };
        }
        public override bool SupportsBeforeDo { get { return true; } }
    }
}
