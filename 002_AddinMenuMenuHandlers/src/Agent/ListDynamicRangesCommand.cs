/*
 * Answers the agent command that lists the dynamic ranges stored in the current document. It
 * returns a count and one flag summary per range as context.Agent.Result. Do works synchronously:
 * it reads the document storage, shapes the items and returns a completed task.
 */
using System.Linq;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;

namespace AddinMenu.MenuHandlers.Agent
{
    // Metadata-only listing of the dynamic ranges registered in this document.
    // No portal fetch, no versions — agents use this to discover what to refresh/load.
    [MenuHandler(Names = new[] { "agent.list_dynamic_ranges" })]
    public class ListDynamicRangesCommand : MenuHandlerBase
    {
        public override System.Drawing.Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return "agent.list_dynamic_ranges";
        }

        public override Task Do(ICallContext context)
        {
            // A null storage result becomes an empty collection and null entries are skipped, so
            // the agent gets count 0 and an empty items list. hasGsheets is true whenever a
            // forecast module is attached.
            var ranges = (Ctrl.DataStorage.GetDynamicRanges(context.RunningApp.Document)
                          ?? new AddinInterfaces.Models.DynamicRanges.DynamicRangesStorage())
                .Where(s => s != null)
                .Select(s => new
                {
                    id = s.Id,
                    name = s.Name,
                    suppressZeros = s.SuppressZeros,
                    disableCategoryUpdate = s.DisableCategoryUpdate,
                    disablePlanningMode = s.DisablePlanningMode,
                    hasGsheets = s.ForecastModule != null
                })
                .ToList();

            context.Agent.Result = new
            {
                count = ranges.Count,
                items = ranges
            };

            return Task.CompletedTask;
        }
    }
}
