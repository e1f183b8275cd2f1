/*
 * Answers an agent request for the template catalog in one of two modes, chosen by templateId. The
 * catalog is fetched once through Ctrl.API.GetTemplates, and a null catalog ends the call with an
 * error result. A positive templateId returns that template's non-hidden fields, split into pages
 * by a character budget and a cursor. Otherwise it returns one summary per template, split into
 * pages by page number and page size. Every branch writes its answer to context.Agent.Result,
 * which always carries error and warnings keys.
 */
using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Tables;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// agent.list_templates — lets the server agent discover the user's templates
    /// before calling getTemplate. Returns a paginated list of
    /// { id, name, dataModel, fieldsCount } plus the
    /// pagination envelope. With templateId: returns that one template WITH its
    /// visible fields [{ id, name, type }], cursor-paginated over the fields.
    /// </summary>
    [MenuHandler(Names = new[] { "agent.list_templates" })]
    public class ListTemplatesCommand : MenuHandlerBase
    {
        private const int DefaultPageSize = 20;
        private const int MaxPageSize = 100;

        // Character budget for one page of fields.
        private const int FieldsCharBudget = 20000;

        public override System.Drawing.Bitmap GetBitmap(ICallContext context) => null;

        public override string GetLabel(ICallContext context) => "agent.list_templates";

        public override async Task Do(ICallContext context)
        {
            TemplateCatalog catalog = await Ctrl.API.GetTemplates(context).ConfigureAwait(true);
            if (catalog == null)
            {
                context.Agent.Result = new { data = (object)null, error = "could not fetch the templates catalog", warnings = new object[0] };
                return;
            }

            // A missing templateId defaults to 0, so zero or a negative value selects the summary
            // list.
            int templateId = AgentParams.OptionalInt(context, "templateId", 0);
            if (templateId > 0)
            {
                // Drill-down: that one template WITH its visible fields, cursor-paginated.
                var t = catalog.FirstOrDefault(x => x != null && x.Id == templateId);
                if (t == null)
                {
                    context.Agent.Result = new
                    {
                        data = (object)null,
                        error = $"no template with id {templateId} — list the templates without " +
                                "templateId to see which ids exist",
                        warnings = new object[0]
                    };
                    return;
                }

                var fields = (t.Fields ?? new List<AddinInterfaces.Models.Tables.TemplateFieldItem>())
                    .Where(f => f != null && f.IsHidden != true)
                    .Select(f => new { id = f.Id, name = f.Name, type = f.Type })
                    .ToList();

                // A negative cursor is clamped to 0. A cursor at or past the field count gives an
                // empty page and a null nextCursor.
                int cursor = Math.Max(0, AgentParams.OptionalInt(context, "cursor", 0));
                var pageFields = new List<object>();
                int chars = 0;
                int i = cursor;
                for (; i < fields.Count; i++)
                {
                    // Each field's cost is its serialized JSON length plus one.
                    int cost = JsonConvert.SerializeObject(fields[i]).Length + 1;
                    // The Count > 0 check always admits the first field, even one over budget, so
                    // the cursor always advances. For example, with fields costing 6001 each,
                    // three fit (18003) and a fourth would reach 24004, so the loop stops and
                    // nextCursor is cursor + 3.
                    if (pageFields.Count > 0 && chars + cost > FieldsCharBudget)
                    {
                        break;
                    }
                    pageFields.Add(fields[i]);
                    chars += cost;
                }

                // nextCursor is the index where the loop stopped, and it is null once every
                // remaining field fits.
                context.Agent.Result = new
                {
                    fieldTotal = fields.Count,
                    cursor = cursor,
                    nextCursor = i < fields.Count ? (int?)i : null,
                    count = pageFields.Count,
                    templates = new[] { new { id = t.Id, name = t.Name, dataModel = t.DataModel, fields = pageFields } },
                    error = (string)null,
                    warnings = new object[0]
                };
                return;
            }

            int page = Math.Max(1, AgentParams.OptionalInt(context, "page", 1));
            // pageSize is clamped to the range 1 to 100, so 500 becomes 100 and 0 becomes 1.
            int pageSize = Math.Min(MaxPageSize, Math.Max(1, AgentParams.OptionalInt(context, "pageSize", DefaultPageSize)));

            var items = catalog
                .Where(t => t != null)
                .Select(t => new
                {
                    id = t.Id,
                    name = t.Name,
                    dataModel = t.DataModel,
                    fieldsCount = (t.Fields ?? new List<AddinInterfaces.Models.Tables.TemplateFieldItem>()).Count(f => f != null && f.IsHidden != true)
                })
                .ToList();

            int total = items.Count;
            // For example, 45 templates with pageSize 20 give 3 pages, and page 3 skips 40 and
            // returns 5.
            int totalPages = (int)Math.Ceiling(total / (double)pageSize);
            // A page past totalPages returns empty items instead of an error. This includes every
            // page when the catalog is empty.
            var pageItems = page <= totalPages
                ? items.Skip((page - 1) * pageSize).Take(pageSize).ToList()
                : items.Take(0).ToList();

            context.Agent.Result = new
            {
                total = total,
                page = page,
                pageSize = pageSize,
                totalPages = totalPages,
                count = pageItems.Count,
                items = pageItems,
                error = (string)null,
                warnings = new object[0]
            };
        }
    }
}
