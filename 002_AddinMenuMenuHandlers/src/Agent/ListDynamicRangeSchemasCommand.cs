/*
 * Handles the agent command that lists the dynamic-range schema catalog one page at a time. Do
 * requests schemas through the dynamic-ranges API with an empty id list and an analytics record,
 * and a failed fetch yields an error result. Otherwise it reduces each schema to a compact axis
 * summary, clamps the paging parameters and writes the chosen page into context.Agent.Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using ExcelExtensions;

namespace AddinMenu.MenuHandlers.Agent
{
    [MenuHandler(Names = new[] { "agent.list_dynamic_range_schemas" })]
    public class ListDynamicRangeSchemasCommand : MenuHandlerBase
    {
        // Used when the agent omits pageSize; explicit values are clamped to 1..MaxPageSize, so 0
        // becomes 1 and 500 becomes 100.
        private const int DefaultPageSize = 20;
        private const int MaxPageSize = 100;

        public override System.Drawing.Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return "agent.list_dynamic_range_schemas";
        }

        public override async Task Do(ICallContext context)
        {
            // A failed fetch must never be mistaken for "no schemas exist".
            var (schemas, result) = await Ctrl.DynamicRangesAPI.GetSchemas(context,
                new List<int>(),
                new AnalyticsDataExcel(AnalyticsConstants.DYNAMIC_RANGE_SCHEMA_LOAD, context))
                .ConfigureAwait(false);

            if (!result.Success)
            {
                // The failure result keeps the same field set as the success result, with zero
                // counts and null items, so the agent only needs to check error.
                context.Agent.Result = new
                {
                    totalCount = 0,
                    page = 0,
                    pageSize = 0,
                    totalPages = 0,
                    count = 0,
                    items = (object)null,
                    error = "could not fetch the dynamic-range schema catalog — do NOT treat this as an empty catalog or create a schema in response; retry the listing first"
                };
                return;
            }

            // Page numbers are 1-based; 0 or negative input is treated as page 1.
            int page = Math.Max(1, AgentParams.OptionalInt(context, "page", 1));
            int pageSize = Math.Min(MaxPageSize, Math.Max(1,
                AgentParams.OptionalInt(context, "pageSize", DefaultPageSize)));

            // A null catalog or null entries give an empty or shorter list rather than an
            // exception. axisCount counts every field, but axes keeps only non-empty names, so the
            // two can differ.
            var all = (schemas ?? new DynamicRangesSchemas())
                .Where(s => s != null)
                .Select(s => new
                {
                    id = s.Id,
                    templateId = s.TemplateId,
                    name = s.Name,
                    // compact axis summary only — an agent picks a schema to LOAD it;
                    // it never needs a schema's report definitions in the catalog result
                    axisCount = s.Fields?.Count ?? 0,
                    axes = (s.Fields?.Select(f => f?.Name).Where(n => !string.IsNullOrEmpty(n)).ToList())
                        ?? new List<string>(),
                    hasRange = s.ListRange != null && !s.ListRange.Range.IsNullOrEmpty()
                })
                .ToList();

            int totalCount = all.Count;
            // With 45 schemas and pageSize 20, totalPages is ceil(2.25) = 3; with no schemas it is
            // 0.
            int totalPages = (int)Math.Ceiling(totalCount / (double)pageSize);
            // Page 3 of that example skips 40 and returns 5 items. A page past the end, including
            // page 1 of an empty catalog, returns an empty list rather than an error.
            var pageItems = page <= totalPages
                ? all.Skip((page - 1) * pageSize).Take(pageSize).ToList()
                : all.Take(0).ToList();

            // error is set to null here, which tells the agent this is a successful listing.
            context.Agent.Result = new
            {
                totalCount,
                page,
                pageSize,
                totalPages,
                count = pageItems.Count,
                items = pageItems,
                error = (string)null
            };
        }
    }
}
