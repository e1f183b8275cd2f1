// Stand-in for the VSTO runtime (Microsoft.Office.Tools, Microsoft.VisualStudio.Tools.Applications.Runtime): the factory a VSTO
// add-in is handed, the add-in base class the runtime starts through IEntryPoint, and the ribbon collection base.
using System;
using Microsoft.Office.Core;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    /// <summary>How the runtime starts and stops an add-in: Initialize, FinishInitialization, OnStartup; OnShutdown at the end.</summary>
    public interface IEntryPoint
    {
        void Initialize(IServiceProvider hostContext);
        void FinishInitialization();
        void OnStartup();
        void OnShutdown();
    }
}

namespace Microsoft.Office.Tools
{
    public interface Factory
    {
        Ribbon.RibbonFactory GetRibbonFactory();
    }

    /// <summary>
    /// An add-in as the runtime runs it: it finds the host's objects through the service provider the host
    /// hands in, raises Startup and Shutdown, and gives Office its ribbon object when asked for IRibbonExtensibility.
    /// </summary>
    public abstract class AddInBase : IEntryPoint
    {
        private readonly IServiceProvider _services;
        private IRibbonExtensibility _ribbon;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            Factory = factory;
            _services = serviceProvider;
        }

        public Factory Factory { get; }
        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected virtual void Initialize() { }

        /// <summary>The host's object of that type (the application), from the host's services.</summary>
        protected T GetHostItem<T>(Type type, string primaryCookie) => (T)_services?.GetService(type);

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;

        /// <summary>What Office asks the add-in for: its ribbon object for IRibbonExtensibility, else nothing.</summary>
        public object RequestService(Guid serviceGuid)
            => serviceGuid == typeof(IRibbonExtensibility).GUID ? _ribbon ?? (_ribbon = CreateRibbonExtensibilityObject()) : null;

        void IEntryPoint.Initialize(IServiceProvider hostContext) => Initialize();
        void IEntryPoint.FinishInitialization() { }
        void IEntryPoint.OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        void IEntryPoint.OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    /// <summary>Makes the ribbon objects of a VSTO add-in; this add-in builds its ribbon from XML and asks it for nothing.</summary>
    public interface RibbonFactory { }

    /// <summary>The designer ribbons of an add-in (Globals.Ribbons); made with the runtime's ribbon factory.</summary>
    public abstract class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory) { Factory = factory; }
        protected RibbonFactory Factory { get; }
    }
}
