/*
 * Returns one page of the add-in's capability descriptor. The page size comes from a budget tied
 * to the request and the file, and the caller's optional cursor selects the page.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.AgentChannels;

namespace AddinMenu.MenuHandlers.Agent
{
    [MenuHandler(Names = new string[] { "agent.list_commands" })]
    public class ListCommandsCommand : MenuHandlerBase
    {
        public override Bitmap? GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return null;
        }

        public override Task Do(ICallContext context)
        {
            // The budget is looked up per request id and file path and then passed to Respond,
            // which pages the default descriptor by it.
            int budget = CapabilityDescriptorPages.BudgetFor(
                context.Agent.RequestId,
                context.FilePath
            );

            context.Agent.Result = CapabilityDescriptorPages.Respond(
                CapabilityDescriptor.Default,
                AgentParams.Optional(context, "cursor", null),
                budget
            );

            return Task.CompletedTask;
        }
    }
}
