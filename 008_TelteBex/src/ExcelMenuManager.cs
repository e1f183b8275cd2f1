using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinManagers.Managers;
using ExcelExtensions;
using Microsoft.Office.Core;
using System.Threading;

namespace TelteBex
{
    public class ExcelMenuManager : MenuManager
    {
        public override ICallContext CurrentCallingContext(IRibbonControl control)
        {
            // Server data comes from the active workbook and may be created on demand. Each call
            // gets its own cancellation source, so cancelling one command never affects another.
            var context = new CallContext(AddinManager.WidgetDataProvider.GetOrCreateActiveFileServerData(), AddinManager.WidgetDataProvider.UiContext)
            {
                RunningApp = AddinManager.CurrentContext(),

                RibbonControl = control,
                Cts = new CancellationTokenSource()
            };
            return context;
        }

        /// <summary>
        /// Creates the calling context for a feature that needs a specific document,
        /// for example opening a file from the menu while there is no active Excel document.
        /// The given document is read and passed to the created context.
        /// </summary>
        public override ICallContext CallingContextFromDocument(object document)
        {
            // The workbook's FullName serves as the server path, so the server data and the
            // running app context are keyed to this document, not to whichever workbook is active.
            var serverPath = document.AsWorkbook().FullName;
            var context = new CallContext(AddinManager.WidgetDataProvider.GetOrCreateServerData(serverPath), AddinManager.WidgetDataProvider.UiContext)
            {
                RunningApp = AddinManager.CurrentContext(document, serverPath),
                RibbonControl = null,
                Cts = new CancellationTokenSource()
            };
            return context;
        }

        public override bool SupportsBeforeDo => true;
    }
}
