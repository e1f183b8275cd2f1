/*
 * Handles agent.cancel_request by reading the required targetRequestId, logging it and returning a
 * result that echoes that id with dispatched set to true and a note that cancellation is
 * best-effort; the handler finishes synchronously.
 */
using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.AgentChannels.Models;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using DotNetUtils;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Agent
{
    //  agent.cancel_request — records a cancel request for another request id; the actual cancellation is
    //  best-effort and depends on the in-flight handler honoring its CancellationToken.
    [MenuHandler(Names = new[] { "agent.cancel_request" })]
    public class CancelRequestCommand : MenuHandlerBase
    {
        public override Bitmap GetBitmap(ICallContext context) => null;
        public override string GetLabel(ICallContext context) => "agent.cancel_request";

        public override Task Do(ICallContext context)
        {
            string targetRequestId = AgentParams.Required(context, "targetRequestId");
            LogHelper.Info($"agent.cancel_request: requested cancel of {targetRequestId}");
            context.Agent.Result = new
            {
                cancelledRequestId = targetRequestId,
                dispatched = true,
                note = "Cancellation is best-effort and depends on the in-flight handler honoring its CancellationToken"
            };
            // Do does no asynchronous work, so it returns an already-completed task instead of
            // being declared async.
            return Task.CompletedTask;
        }
    }
}
