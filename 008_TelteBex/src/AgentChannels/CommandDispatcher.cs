/*
 * Runs agent commands against open workbooks. Execute moves the work onto the UI context and
 * returns a task that Run completes. Run checks the request in order (command id, workbook,
 * cancellation, handler), then prepares the workbook, sheet and cell and attaches an agent context
 * to the workbook's call context. It then drives the handler's BeforeDo, Do and AfterDo and turns
 * the stored result into JSON. Every outcome comes back as an AgentCommandResponse whose sequence
 * is the number of progress reports sent so far; exceptions from Run still reach the task as
 * faults.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.AgentChannels.Models;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace TelteBex.AgentChannels
{
    /// <summary>
    /// Runs an agent request as the menu handler registered under its command id (the agent.*
    /// handlers of AddinMenu), on the UI context, in a call context of the request's workbook
    /// whose Agent carries the request's parameters; the handler's Result is the answer's data.
    /// A sheetName / cellAddress parameter activates that sheet and selects that cell first.
    /// </summary>
    public class CommandDispatcher : ICommandDispatcher
    {
        private readonly IMenuManager _menuManager;
        private readonly IWorkbookResolver _resolver;
        private readonly SynchronizationContext _uiContext;

        public CommandDispatcher(IMenuManager menuManager, IWorkbookResolver resolver, SynchronizationContext uiContext)
        {
            _menuManager = menuManager ?? throw new ArgumentNullException(nameof(menuManager));
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
            // _uiContext may be null, in which case Execute runs each request on the calling
            // thread.
            _uiContext = uiContext;
        }

        public Task<AgentCommandResponse> Execute(AgentCommandRequest request, CommandOrigin origin,
            Action<AgentCommandResponse> onProgress, CancellationToken cancellationToken)
        {
            var completion = new TaskCompletionSource<AgentCommandResponse>();
            // An async lambda used as a SendOrPostCallback is async void, so nothing outside could
            // observe an exception it throws. The try/catch routes both the result and any
            // exception into the TaskCompletionSource instead.
            SendOrPostCallback run = async _ =>
            {
                try
                {
                    completion.TrySetResult(await Run(request, origin, onProgress, cancellationToken));
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
            };
            // With no UI context, or when already on it, Run starts at once on this thread.
            // Otherwise it is queued with Post, and the returned task completes only after the UI
            // thread has run it.
            if (_uiContext == null || _uiContext == SynchronizationContext.Current)
                run(null);
            else
                _uiContext.Post(run, null);
            return completion.Task;
        }

        private async Task<AgentCommandResponse> Run(AgentCommandRequest request, CommandOrigin origin,
            Action<AgentCommandResponse> onProgress, CancellationToken cancellationToken)
        {
            // The request id falls back to the origin's correlation id. A null request gets an
            // empty parameter set and ends in the missing-commandId failure instead of throwing.
            var requestId = request?.RequestId ?? origin?.CorrelationId;
            var commandId = request?.CommandId;
            var parameters = request?.Params ?? new System.Collections.Generic.Dictionary<string, string>();

            parameters.TryGetValue("fileName", out var fileName);
            // A workbook the origin has already resolved wins over the lookup by fileName. wbName
            // falls back to the requested file name so that failures still report which file was
            // asked for.
            Excel.Workbook wb = origin?.PreResolvedWorkbook ?? _resolver.ResolveByFileName(fileName);
            var wbName = wb?.Name ?? fileName;

            // Failures before the handler runs all carry sequence 0, because no progress can have
            // been reported yet.
            if (string.IsNullOrWhiteSpace(commandId))
                return AgentCommandResponse.Failed(requestId, commandId, wbName, 0, AgentErrorCode.InvalidRequest, "missing commandId");
            if (wb == null)
                return AgentCommandResponse.Failed(requestId, commandId, wbName, 0, AgentErrorCode.InvalidRequest, $"No open workbook named '{fileName}'");
            if (cancellationToken.IsCancellationRequested)
                return AgentCommandResponse.Cancelled(requestId, commandId, wbName, 0);

            var handler = _menuManager.TryGetHandler(commandId);
            if (handler == null)
                return AgentCommandResponse.Failed(requestId, commandId, wbName, 0, AgentErrorCode.UnknownCommand, $"Unknown command: {commandId}");

            // The sheet and cell are applied only after the workbook is activated. Blank sheetName
            // or cellAddress values are ignored, and an unknown sheet returns before cellAddress
            // is looked at.
            _resolver.ActivateWorkbook(wb);
            if (parameters.TryGetValue("sheetName", out var sheetName) && !string.IsNullOrWhiteSpace(sheetName)
                && !_resolver.ActivateSheet(wb, sheetName))
                return AgentCommandResponse.Failed(requestId, commandId, wbName, 0, AgentErrorCode.SheetNotFound, $"Sheet not found: {sheetName}");
            if (parameters.TryGetValue("cellAddress", out var cellAddress) && !string.IsNullOrWhiteSpace(cellAddress)
                && !_resolver.SelectRange(wb, cellAddress))
                return AgentCommandResponse.Failed(requestId, commandId, wbName, 0, AgentErrorCode.InvalidCellAddress, $"Invalid cell address: {cellAddress}");

            var context = _menuManager.CallingContextFromDocument(wb);
            if (context == null)
                return AgentCommandResponse.Failed(requestId, commandId, wbName, 0, AgentErrorCode.Internal, "The workbook has no call context");

            // Interlocked.Increment gives each progress report its own number, even when Report is
            // called from several threads. Later responses reuse the last value, so after two
            // reports a Completed response carries sequence 2.
            var sequence = 0;
            var progress = new CallbackProgress(data =>
                onProgress?.Invoke(AgentCommandResponse.InProgress(requestId, commandId, wbName, Interlocked.Increment(ref sequence), data)));
            var agent = new AgentInvocationContext(requestId, origin?.Transport, null, parameters, progress);
            context.Agent = agent;
            // An existing Cts on the context is reused; either way the using below disposes it
            // when this request ends.
            if (context.Cts == null)
                context.Cts = new CancellationTokenSource();

            using (context.Cts)
            using (cancellationToken.Register(() => { try { context.Cts.Cancel(); } catch (ObjectDisposedException) { } }))
            {
                try
                {
                    if (!handler.BeforeDo(context))
                        return AgentCommandResponse.Failed(requestId, commandId, wbName, sequence, AgentErrorCode.Internal, "The command declined to run (BeforeDo)");
                    await handler.Do(context);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested || context.Cts.IsCancellationRequested)
                {
                    // Only a cancellation with one of the two tokens actually set becomes
                    // Cancelled; any other OperationCanceledException falls through to the
                    // Internal failure below.
                    return AgentCommandResponse.Cancelled(requestId, commandId, wbName, sequence);
                }
                catch (AgentRequiredParamException ex)
                {
                    // A required agent parameter that is missing is reported as ValidationFailed,
                    // using the exception's message.
                    return AgentCommandResponse.Failed(requestId, commandId, wbName, sequence, AgentErrorCode.ValidationFailed, ex.Message);
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"CommandDispatcher: {commandId} failed: {ex}");
                    return AgentCommandResponse.Failed(requestId, commandId, wbName, sequence, AgentErrorCode.Internal, ex.Message);
                }
                finally
                {
                    // AfterDo runs on every exit from the try, including a declined BeforeDo and
                    // each caught exception, and it runs before Cts is disposed.
                    handler.AfterDo(context);
                }
            }

            // The handler reports its answer through context.Agent, which is this same agent
            // object; a null Result completes with no data.
            object data = agent.Result;
            if (data != null)
            {
                // A result that cannot be serialized fails here rather than in the outbox write.
                try { data = JToken.FromObject(data); }
                catch (Exception ex)
                {
                    return AgentCommandResponse.Failed(requestId, commandId, wbName, sequence, AgentErrorCode.Internal, $"result not serializable: {ex.Message}");
                }
            }
            return AgentCommandResponse.Completed(requestId, commandId, wbName, sequence, data);
        }

        /// <summary>Hands each progress report on at once, on the reporting thread.</summary>
        private sealed class CallbackProgress : IProgress<object>
        {
            private readonly Action<object> _report;
            public CallbackProgress(Action<object> report) => _report = report;
            public void Report(object value) => _report(value);
        }
    }
}
