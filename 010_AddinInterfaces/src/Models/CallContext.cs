using System.Threading;
using ExcelExtensions;
using Microsoft.Office.Core;
using AddinInterfaces.Interfaces;

namespace AddinInterfaces.Models
{
    public class CallContext: ICallContext
    {
        public CallContext(ManagedFileServerData file, IUIContext ui)
        {
            File = file;
            UI = ui;
        }

        public string FilePath => File?.FilePath;

        public System.Threading.CancellationTokenSource Cts { get; set; }

        public IRunningAppContextArgs RunningApp { get; set; }
        /// <summary>
        /// Calls count as user-triggered unless this is turned off.
        /// </summary>
        public bool UITriggered { get; set; } = true;
        public IRibbonControl RibbonControl { get; set; }
        public IUIContext UI { get; }

        public CallContextParams CallParams { get; set; } = new CallContextParams()
        {
            ManageDataErrors = true,
            UseOldFunctionEndpoint = false,
        };

        public object Param { get; set; }

        public ApplicationEvents AppEventSource { get; set; }

        public AgentChannels.IAgentInvocationContext Agent { get; set; }

        public ManagedFileServerData File { get; private set; }

        /// <summary>
        /// Shares File, UI, RunningApp, event source and call parameters, but gets a fresh
        /// cancellation source, so cancelling the clone does not touch the original's token.
        /// </summary>
        public static ICallContext CloneWithNewToken(ICallContext context)
        {
            return new CallContext(context.File, context.UI)
            {
                Cts = new CancellationTokenSource(),
                RunningApp = context.RunningApp,
                AppEventSource = context.AppEventSource,
                CallParams = context.CallParams
            };
        }

        public void ReInitFile(ManagedFileServerData file)
        {
            File = file;
        }

    }

    public static class CallContextExtensions
    {
        public static int? FileBoxId(this ICallContext callContext)
        {
            // Null when the context, the file or the document is missing.
            if (callContext == null || callContext.File == null || callContext.File.Document == null) return null;
            return callContext.File.Document.id;
        }

        public static int? FileVersionId(this ICallContext callContext)
        {
            // Null when the context or the file is missing, as for FileBoxId.
            if (callContext == null || callContext.File == null) return null;
            return callContext.File.DocumentVersionId;
        }
    }

    public class CallContextParams
    {
        public bool ManageDataErrors { get; set; }
        public bool UseDataCache { get; set; }
        public bool UseOldFunctionEndpoint { get; set; }
        public bool UseDateTagAsTableFilter { get; set; }
        public bool SaveDataPayload { get; set; }
    }
}
