using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Models.Filebox;

namespace AddinMenu.MenuHandlers.Agent
{
    [MenuHandler(Names = new[] { "agent.list_filebox_options" })]
    public class ListFileboxOptionsCommand : MenuHandlerBase
    {
        public override System.Drawing.Bitmap GetBitmap(AddinInterfaces.Interfaces.ICallContext context)
        {
            return null;
        }

        public override string GetLabel(AddinInterfaces.Interfaces.ICallContext context)
        {
            return "agent.list_filebox_options";
        }

        public override async Task Do(AddinInterfaces.Interfaces.ICallContext context)
        {
            // Fetch both sources up front so the agent can decide which to use.
            DocumentMiniList tree = await Ctrl.API.GetFileboxTree(context).ConfigureAwait(true);
            // The two fetches run one after the other, not in parallel. If either throws, no
            // Result is set.
            var tags = await Ctrl.API.GetDocumentVersionTags(context).ConfigureAwait(true);

            // Reshape into named anonymous objects so parentId / name / values are
            // self-describing — no reliance on positional meaning.
            context.Agent.Result = new
            {
                fileboxes = tree?.Select(FileboxOption).ToList(),
                tags = tags?.Select(t => new
                {
                    id = t.id,
                    name = t.name,
                    type = t.type,
                    values = (List<object>)t.values,
                    // Only record-date ("date") tags are date-typed; agents write a
                    // start/end date-range JSON for these (multi-value capable).
                    dateFormat = t.type == "DATE" ? "unix_seconds" : null,
                    // Forecast tag (name-based): a two-int "past+future" representation.
                    forecastDatesFormat = ConnectTagResolver.IsForecastTagName(t.name) ? "<past>+<future>" : null,
                })
                .ToList(),
                warnings = new object[0]
            };
        }

        // kinds and reportFormat are added only when one of them is set. Otherwise the entry has
        // just the five base fields, which keeps plain folders and files compact.
        private static object FileboxOption(DocumentMini d)
        {
            if (d.Kinds != null || d.ReportFormat != null)
                return new
                {
                    id = d.Id,
                    name = d.Name,
                    parentId = d.Parent,
                    isFolder = d.IsFolder,
                    useType = d.UseType,
                    kinds = d.Kinds,
                    reportFormat = d.ReportFormat
                };

            return new
            {
                id = d.Id,
                name = d.Name,
                parentId = d.Parent,
                isFolder = d.IsFolder,
                useType = d.UseType
            };
        }
    }
}
