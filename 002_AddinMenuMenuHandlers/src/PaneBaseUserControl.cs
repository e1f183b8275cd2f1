/*
 * COM-visible base user control for task panes. It holds the shared controller objects and the
 * file the pane belongs to, and builds a call context from them. Ctrl must be set before
 * CurrentRunningApp or CurrentContext is used.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers
{
    [ComVisible(true)]
    public partial class PaneBaseUserControl : UserControl
    { 
        public ControlObjects Ctrl { get; set; }
        public string File { get; set; }

        public PaneBaseUserControl()
        {
            InitializeComponent();
        }

        protected IRunningAppContextArgs CurrentRunningApp => Ctrl.AddinManager.CurrentContext();


         protected virtual CallContext CurrentContext()
        {
            // Server data comes from the stored File, not from the running app's file as in the
            // menu-side version.
            CallContext result = new CallContext(Ctrl.AddinManager.WidgetDataProvider.GetOrCreateServerData(File), Ctrl.AddinManager.WidgetDataProvider.UiContext)
            {
                RunningApp = CurrentRunningApp,
                RibbonControl = null,   
                Cts = new CancellationTokenSource()
            };
            return result;
        }
    }
}
