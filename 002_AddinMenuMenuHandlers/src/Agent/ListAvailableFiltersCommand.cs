/*
 * Fetches the catalog of filters available to the caller and returns each filter's id, name, type
 * and fields in the agent result.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;

namespace AddinMenu.MenuHandlers.Agent
{
    [MenuHandler(Names = new string[] { "agent.list_available_filters" })]
    public class ListAvailableFiltersCommand : MenuHandlerBase
    {
        public override Bitmap? GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return null;
        }

        public override async Task Do(ICallContext context)
        {
            var filters = await Ctrl.API.GetAvailableFilters(context);
            if (filters == null)
            {
                // The error result still carries an empty filters array, so a consumer can read
                // filters in both the success and the failure shape.
                context.Agent.Result = new { data = (object)null, error = "could not fetch the available-filters catalog", filters = new object[] { } };
                return;
            }

            // A filter whose Fields is null keeps null here rather than an empty list.
            context.Agent.Result = new
            {
                filters = filters.Select(f => new
                {
                    id = f.Id,
                    name = f.Name,
                    type = f.Type,
                    fields = f.Fields?.Select(fld => new { id = fld.Id, name = fld.Name }).ToList(),
                }).ToList(),
                warnings = new object[] { }
            };
        }
    }
}
