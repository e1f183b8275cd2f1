/*
 * Answers the agent command that lists the global filters stored for the current file path. For
 * each filter it returns the id, the name and the selected values, along with an empty warnings
 * array. Do runs synchronously.
 */
using System.Linq;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Models.Filters;

namespace AddinMenu.MenuHandlers.Agent
{
    [MenuHandler(Names = new[] { "agent.list_filters" })]
    public class ListFiltersCommand : MenuHandlerBase
    {
        public override System.Drawing.Bitmap GetBitmap(AddinInterfaces.Interfaces.ICallContext context)
        {
            return null;
        }

        public override string GetLabel(AddinInterfaces.Interfaces.ICallContext context)
        {
            return "agent.list_filters";
        }

        // An entry whose Filter is null is still listed, with null filterId and name but its
        // values kept.
        public override Task Do(AddinInterfaces.Interfaces.ICallContext context)
        {
            // read-only: the store is local.
            var filters = Ctrl.WP.GlobalFilterStorage.For(context.FilePath)
                .Select(fv => new
                {
                    filterId = fv.Filter?.Id,
                    name = fv.Filter?.Name,
                    values = fv.Values
                })
                .ToList();
            // warnings is always empty here, matching the result shape of the filebox listing.
            context.Agent.Result = new { items = filters, warnings = new object[0] };
            return Task.CompletedTask;
        }
    }
}
