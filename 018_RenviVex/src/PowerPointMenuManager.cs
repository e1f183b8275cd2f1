using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinManagers.Managers;
using Microsoft.Office.Core;
using PowerPointExtensions;
using System.Threading;

namespace RenviVex
{
    public class PowerPointMenuManager : MenuManager
    {
        public override ICallContext CurrentCallingContext(IRibbonControl control)
        {
            // Ribbon commands act on the active presentation; each call gets its own cancellation source.
            return new CallContext(AddinManager.WidgetDataProvider.GetOrCreateActiveFileServerData(), AddinManager.WidgetDataProvider.UiContext)
            {
                RunningApp = AddinManager.CurrentContext(),
                RibbonControl = control,
                Cts = new CancellationTokenSource()
            };
        }

        public override ICallContext CallingContextFromDocument(object document)
        {
            // The presentation's full path keys its server data.
            var filePath = document.AsPresentation().FullName;
            return new CallContext(AddinManager.WidgetDataProvider.GetOrCreateServerData(filePath), AddinManager.WidgetDataProvider.UiContext)
            {
                RunningApp = AddinManager.CurrentContext(document, filePath),
                RibbonControl = null,
                Cts = new CancellationTokenSource()
            };
        }

        /// <summary>
        /// The base BeforeDo checks Excel's calculation mode and cell edit mode, which PowerPoint has not.
        /// </summary>
        public override bool SupportsBeforeDo => false;
    }
}
