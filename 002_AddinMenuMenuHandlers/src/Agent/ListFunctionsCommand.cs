/*
 * Answers the agent.list_functions command by fetching the functions catalog, dropping entries
 * without a name, reducing each one to its id, name and dimension name, and storing one page of
 * them with paging totals as the agent result. Page and page size come from optional parameters
 * and are clamped before the fetch.
 */
using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using AddinMenu;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Paginated KPI view. The agent pages a slim id+name list of the
    /// functions catalog through the chat.
    /// </summary>
    [MenuHandler(Names = new string[] { "agent.list_functions" })]
    public class ListFunctionsCommand : MenuHandlerBase
    {
        private const int DefaultPageSize = 20;
        private const int MaxPageSize = 100;

        public override Bitmap GetBitmap(ICallContext context) => null;

        public override string GetLabel(ICallContext context) => "agent.list_functions";

        public override async Task Do(ICallContext context)
        {
            var page = System.Math.Max(
                1, AgentParams.OptionalInt(context, "page", 1));
            // The page size is clamped to 1..100, so a request for 500 becomes 100 and a request
            // for 0 becomes 1.
            var pageSize = System.Math.Min(MaxPageSize, System.Math.Max(
                1, AgentParams.OptionalInt(context, "pageSize",
                    DefaultPageSize)));

            (WidgetSchemas Schemas, DotNetUtils.MultiParamResultHttp Result) =
                await Ctrl.FunctionsAPI.GetFunctions(context)
                    .ConfigureAwait(false);

            // Only a null catalog counts as a failure; an empty catalog passes through and yields
            // total 0.
            if (Schemas == null)
            {
                context.Agent.Result = new
                {
                    error = "The functions catalog could not be retrieved."
                };
                return;
            }

            var all = Schemas
                .Where(s => s != null && !string.IsNullOrEmpty(s.Name))
                .Select(s => new
                {
                    id = s.Id,
                    name = s.Name,
                    dimension_name = s.DimensionField?.Name
                })
                .ToList();

            var total = all.Count;
            // For example, 45 items at a page size of 20 give a page count of 3, and page 3
            // returns 5 items.
            var pageCount = (int)System.Math.Ceiling(total / (double)pageSize);
            // A page past the page count returns an empty list rather than an error. With an empty
            // catalog the page count is 0, so page 1 is empty too.
            var items = page > pageCount
                ? all.Take(0).ToList()
                : all.Skip((page - 1) * pageSize).Take(pageSize).ToList();

            context.Agent.Result = new
            {
                total,
                page,
                page_size = pageSize,
                page_count = pageCount,
                returned = items.Count,
                items
            };
        }
    }
}
