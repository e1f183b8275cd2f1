using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;
using Office = Microsoft.Office.Core;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;

namespace RenviVex
{
    /// <summary>
    /// The add-in's entry point, made by the VSTO runtime with the factory it hands in. It keeps the
    /// host's application, hands Office the ribbon controller, and on startup takes the UI thread's
    /// synchronization context that the ribbon's UI context posts to.
    /// </summary>
    public sealed partial class ThisAddIn : AddInBase
    {
        internal PowerPointApp Application;

        private RibbonController _ribbon;

        public static SynchronizationContext WinFormsSyncContext { get; private set; }

        public ThisAddIn(Factory factory, IServiceProvider serviceProvider) : base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            Globals.Factory = factory;
        }

        protected override void Initialize()
        {
            base.Initialize();
            Application = GetHostItem<PowerPointApp>(typeof(PowerPointApp), "Application");
            Globals.ThisAddIn = this;
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        protected override Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return _ribbon = new RibbonController { App = Application };
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            WinFormsSyncContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            _ribbon?.Dispose();
        }
    }

    /// <summary>The add-in's designer ribbons: none, its ribbon is the XML of RibbonController.</summary>
    internal sealed partial class ThisRibbonCollection : RibbonCollectionBase
    {
        internal ThisRibbonCollection(RibbonFactory factory) : base(factory)
        {
        }
    }
}
