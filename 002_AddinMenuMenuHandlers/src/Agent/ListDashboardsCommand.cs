/*
 * Loads the dashboards from the publish-objects API and returns their ids and names with a count.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;

namespace AddinMenu.MenuHandlers.Agent
{
    [MenuHandler(Names = new string[] { "agent.list_dashboards" })]
    public class ListDashboardsCommand : MenuHandlerBase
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
            // The analytics record is tagged with the publish-management constant and travels with
            // the dashboards request.
            var analyticsData = new AnalyticsDataExcel(AnalyticsConstants.OPEN_PUBLISH_MANAGEMENT, context);
            // Only the first element of the returned tuple is used.
            var (dashboardsRaw, _) = await Ctrl.PublishObjectsAPI.GetDashboards(context, analyticsData).ConfigureAwait(false);

            // A null result is treated as an empty collection, and null entries are dropped, so
            // count always equals the number of dashboards returned.
            var items = (dashboardsRaw ?? new AddinInterfaces.Models.Dashboards())
                .Where(d => d != null)
                .Select(d => new
                {
                    id = d.Id,
                    name = d.Name
                })
                .ToList();

            context.Agent.Result = new
            {
                count = items.Count,
                dashboards = items
            };
        }
    }
}
