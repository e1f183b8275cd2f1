using System.Threading;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Models;
using Microsoft.Office.Core;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// What one call of the add-in carries: the managed file it works on, the running host
    /// objects, the UI, its cancellation source and why it was started.
    /// </summary>
    public interface ICallContext
    {
        string FilePath { get; }
        CancellationTokenSource Cts { get; set; }
        IRunningAppContextArgs RunningApp { get; set; }
        bool UITriggered { get; set; }
        /// <summary>Tells this call's refresh apart in the refresh trace.</summary>
        string RefreshId { get; }
        IRibbonControl RibbonControl { get; set; }
        IUIContext UI { get; }
        CallContextParams CallParams { get; set; }
        object Param { get; set; }
        ApplicationEvents AppEventSource { get; set; }
        ManagedFileServerData File { get; }
        /// <summary>The agent request this call serves; null when a user started it.</summary>
        IAgentInvocationContext Agent { get; set; }
        void ReInitFile(ManagedFileServerData file);
    }
}
