using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.AgentChannels.Models;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using DotNetUtils;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Agent
{
    //  agent.batch — runs up to MaxItems sub-commands strictly in order and returns one result per sub-command,
    //  so the client can inspect each prior result without a round trip per command.
    [MenuHandler(Names = new[] { "agent.batch" })]
    public class BatchCommand : MenuHandlerBase
    {
        private const int MaxItems = 10;           // protects Excel + lock budget
        private const int MaxBatchEnvelopeChars = 30000;

        public override Bitmap GetBitmap(ICallContext context) => null;
        public override string GetLabel(ICallContext context) => "agent.batch";

        public override async Task Do(ICallContext context)
        {
            var batchAgent = context.Agent;
            var commandsJson = AgentParams.Required(context, "commands");

            JArray items;
            try
            {
                items = JArray.Parse(commandsJson);
            }
            catch (Exception ex)
            {
                throw new AgentRequiredParamException("commands", $"must be a JSON array of {{commandId, params}}: {ex.Message}");
            }

            if (items.Count == 0) throw new AgentRequiredParamException("commands", "batch is empty");
            if (items.Count > MaxItems)
                throw new AgentRequiredParamException("commands",
                    $"at most {MaxItems} sub-commands per batch (got {items.Count})");

            var wb = (Workbook)context.RunningApp.Document;
            var results = new List<Item>();
            try
            {
                for (var i = 0; i < items.Count; i++)
                {
                    // A non-object entry yields a null id here; RunItem then reports it as
                    // "missing commandId" rather than throwing.
                    var cmdId = (items[i] as JObject)?["commandId"]?.ToString();
                    // Once cancellation is requested, every remaining entry is still listed as
                    // cancelled, so the result count always equals the input count.
                    if (context.Cts.IsCancellationRequested)
                    {
                        results.Add(Item.Cancelled(cmdId));
                        continue;
                    }
                    // ConfigureAwait(true) keeps each sub-command on the captured context, so
                    // Excel calls stay on the thread they started on.
                    results.Add(await RunItem(context, wb, batchAgent, items[i] as JObject, i).ConfigureAwait(true));
                }
            }
            finally
            {
                // Sub-commands swap context.Agent, so restoring it before setting Result makes the
                // batch result land on the batch's own context.
                context.Agent = batchAgent;   // never leave a sub-command context current
            }

            // Trimming runs after all items finish because the budget applies to the whole
            // envelope, not to each item.
            TrimToBudget(results);

            // ran always equals the number of submitted entries, including cancelled and failed
            // ones.
            batchAgent.Result = new { ran = results.Count, results = results.Select(Project).ToList() };
        }

        // Runs one sub-command inside a child invocation context that inherits the parent's transport/principal/
        // request id/progress and carries its own params and Result. Failures are captured into the per-command
        // Item, matching the "collect rather than bail" contract.
        private async Task<Item> RunItem(ICallContext context, Workbook wb, IAgentInvocationContext batchAgent, JObject item, int index)
        {
            var commandId = item?["commandId"]?.ToString();

            // Blank and whitespace-only ids are rejected here, before any handler lookup or sheet
            // activation.
            if (string.IsNullOrWhiteSpace(commandId))
                return Item.Failed(commandId, AgentErrorCode.ValidationFailed, "missing commandId");
            // Ordinal comparison rejects only the exact id; this stops a batch from recursing into
            // itself.
            if (string.Equals(commandId, "agent.batch", StringComparison.Ordinal))
                return Item.Failed(commandId, AgentErrorCode.ValidationFailed, "nested batch is not allowed");

            // sub-command params coerce the same way as a top-level request's "params"
            var subParams = AgentRequestParser.CoerceParamsToken(item["params"], out var coercionError);
            if (coercionError != null)
                return Item.Failed(commandId, AgentErrorCode.ValidationFailed, coercionError);

            var handler = Ctrl.MenuManager.TryGetHandler(commandId);
            if (handler == null)
                return Item.Failed(commandId, AgentErrorCode.UnknownCommand, $"Unknown command: {commandId}");

            // Per-sub-command isolation: a sub-handler that touches the active sheet/selection (read.table,
            // read.cell) must see its own sheetName/cellAddress, not whatever the previous sibling left active.
            var subCtx = new AgentInvocationContext(
                $"{batchAgent.RequestId}#{index}", batchAgent.Transport, batchAgent.Principal, subParams,
                batchAgent.Progress);
            context.Agent = subCtx;

            // The sheet is activated before the cell is selected, so cellAddress resolves against
            // that sheet or, if sheetName is absent, the current active sheet.
            if (subParams.TryGetValue("sheetName", out var sheetName) && !string.IsNullOrWhiteSpace(sheetName))
            {
                try { ((Worksheet)wb.Sheets[sheetName]).Activate(); }
                catch { return Item.Failed(commandId, AgentErrorCode.SheetNotFound, $"Sheet not found: {sheetName}"); }
            }
            // Any failure in Range or Select is reported as an invalid address; the original
            // exception text is dropped.
            if (subParams.TryGetValue("cellAddress", out var cellAddress) && !string.IsNullOrWhiteSpace(cellAddress))
            {
                try { ((Worksheet)wb.ActiveSheet).Range[cellAddress, Type.Missing].Select(); }
                catch { return Item.Failed(commandId, AgentErrorCode.InvalidCellAddress, $"Invalid cell address: {cellAddress}"); }
            }

            // BeforeDo, Do and AfterDo all receive the outer context, whose Agent is now subCtx,
            // so they read subParams and write subCtx.Result.
            try
            {
                if (!handler.BeforeDo(context))
                    return Item.Failed(commandId, AgentErrorCode.InternalError, "BeforeDo returned false");
                await handler.Do(context).ConfigureAwait(true);
                handler.AfterDo(context);
            }
            catch (OperationCanceledException) when (context.Cts.IsCancellationRequested)
            {
                return Item.Cancelled(commandId);
            }
            catch (AgentRequiredParamException ex)
            {
                return Item.Failed(commandId, AgentErrorCode.ValidationFailed, ex.Message);
            }
            catch (Exception ex)
            {
                return Item.Failed(commandId, AgentErrorCode.InternalError, ex.Message);
            }

            object result = subCtx.Result;
            if (result != null)
            {
                // Converting to a JToken here turns a result that cannot be serialized into a
                // per-item failure instead of breaking the whole envelope later.
                try { result = Newtonsoft.Json.Linq.JToken.FromObject(result); }
                catch (Exception ex)
                {
                    return Item.Failed(commandId, AgentErrorCode.InternalError, $"result not serializable: {ex.Message}");
                }
            }

            return Item.Done(commandId, result);
        }

        // serializer-fit backstop: drop the largest data payloads until the whole envelope fits the
        // response budget; the cut item keeps its status and is flagged dataTruncated.
        private static void TrimToBudget(List<Item> results)
        {
            // Each pass marks one more item; the loop stops when the output fits or no untruncated
            // data remains, so an envelope over budget from ids and errors alone can still be
            // returned.
            while (JsonConvert.SerializeObject(results.Select(Project).ToList()).Length > MaxBatchEnvelopeChars)
            {
                // The largest payload is cut first, which lets the most items keep their data.
                var heavy = results.Where(r => r.Data != null && !r.Truncated)
                    .OrderByDescending(r => JsonConvert.SerializeObject(r.Data).Length)
                    .FirstOrDefault();
                if (heavy == null) break;
                heavy.Truncated = true;
            }
        }

        // wire projection: commandId, status; errorCode/errorMessage when set; data, or dataTruncated when cut
        private static object Project(Item r)
        {
            var o = new Dictionary<string, object> { ["commandId"] = r.CommandId, ["status"] = r.Status };
            if (r.ErrorCode != null) { o["errorCode"] = r.ErrorCode; }
            if (r.ErrorMessage != null) { o["errorMessage"] = r.ErrorMessage; }
            // A truncated item carries no data key at all; dataTruncated replaces it.
            if (r.Truncated) { o["dataTruncated"] = true; }
            else if (r.Data != null) { o["data"] = r.Data; }
            return o;
        }

        // The enum is written as its string name, with the surrounding JSON quotes trimmed off.
        private static string Wire(AgentErrorCode code) =>
            JsonConvert.SerializeObject(code, new StringEnumConverter()).Trim('"');

        private sealed class Item
        {
            private const int MaxErrorMessageChars = 1500;

            public string CommandId, Status, ErrorCode, ErrorMessage;
            public object Data;
            public bool Truncated;

            public static Item Done(string id, object data) => new Item { CommandId = id, Status = "done", Data = data };
            /// <summary>
            /// A message longer than 1500 chars is cut to 1500 plus "…"; null and empty messages
            /// pass through unchanged.
            /// </summary>
            public static Item Failed(string id, AgentErrorCode code, string message) =>
                // cap per-item error diagnostics (e.g. a long Excel/Office COMException string) so a batch of
                // failures stays within the envelope budget
                new Item
                {
                    CommandId = id, Status = "failed", ErrorCode = Wire(code),
                    ErrorMessage = (!string.IsNullOrEmpty(message) && message.Length > MaxErrorMessageChars)
                        ? message.Substring(0, MaxErrorMessageChars) + "…" : message
                };
            /// <summary>
            /// Cancelled items carry an errorCode but no message.
            /// </summary>
            public static Item Cancelled(string id) => new Item { CommandId = id, Status = "cancelled", ErrorCode = Wire(AgentErrorCode.Cancelled) };
        }
    }
}
