using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.DrillDown
{
    public abstract partial class DrillDownBase :
        MenuHandlerBase
    {
        /// <summary>
        /// Fills the drill-down context with the metric's source template and,
        /// for a calculated metric, its operands paired with their own source
        /// templates. A failed catalogue or template lookup never fails the drill.
        /// </summary>
        protected async Task ResolveMetricsContextAsync(DrillDownContext drillDownContext)
        {
            var context = drillDownContext.Context;
            var metricWidget = drillDownContext.MetricWidget;
            var metric = metricWidget?.Schema;
            if (metric == null)
            {
                return;
            }
            var operandsSchemas = new List<WidgetSchema>();

            if (metric.IsCalculatedMetric && !metric.MetricOperandIds.IsNullOrEmpty())
            {
                var wp = Ctrl.WP.Widgets.For(context);

                // Operand ids that have no schema in the session are gathered so one GetMetrics
                // call can fetch them all.
                var missingIds = new List<int>();
                foreach (var id in metric.MetricOperandIds)
                {
                    var schemaInSessionByIdOnly = wp?.GetWidgetByKey(WidgetBaseInfo.BuildWidgetKey(id))?.Schema; // Same id but with any level
                    if (schemaInSessionByIdOnly == null) // Key not found, should fetch new data
                    {
                        missingIds.Add(id);
                    }

                    // A null is added as well, so operandsSchemas keeps the same index as
                    // MetricOperandIds; the fill loops below depend on that pairing.
                    operandsSchemas.Add(schemaInSessionByIdOnly);
                }

                if (missingIds.Any())
                {
                    try
                    {
                        // Fetching all operands endpoint
                        var schemaWidgetOperands = (await Ctrl.FunctionsAPI.GetMetrics(context, missingIds).ConfigureAwait(false)).Item1;

                        // Only null slots are filled, looked up by the operand id at the same
                        // index; an id the server does not return stays null.
                        for (var i = 0; i < operandsSchemas.Count; i++)
                        {
                            if (operandsSchemas[i] == null)
                            {
                                operandsSchemas[i] = schemaWidgetOperands?.FirstOrDefault(o => o.Id == metric.MetricOperandIds[i]); // Fetch new operand
                            }
                        }
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        LogHelper.Warn(
                            "DrillDown: the operand catalog could not be read (" + e.GetType().Name +
                            "); operands are labelled by id. StackTrace=" + e.StackTrace);
                        LogHelper.Debug($"DrillDown: the operand catalog could not be read: {e}");

                        // The operands stay id-labelled at the bottom of this chain.
                    }
                }
                
                // For missings: Ids will be replaced as names and if cannot be retrieved by the endpoint by Id and/or name
                for (var i = 0; i < operandsSchemas.Count; i++)
                {
                    if (operandsSchemas[i] == null)
                    {
                        operandsSchemas[i] = new WidgetSchema
                        {
                            Id = metric.MetricOperandIds[i],
                            Name = $"Metric {metric.MetricOperandIds[i]}",
                        };
                    }
                }
            }

            // Operand and metric template ids are fetched together in one call. Missing ids read
            // as 0 and are dropped with other non-positive ids, and duplicates are removed so a
            // shared template is requested once.
            var templates = await ResolveTemplatesAsync(context, operandsSchemas.Select(o => o.MetricSourceTemplateId.GetValueOrDefault()).Concat(new[] { metric.MetricSourceTemplateId.GetValueOrDefault() }).Where(id => id > 0).Distinct().ToList()).ConfigureAwait(false);
            drillDownContext.MetricSourceTemplate = TemplateOf(metric.MetricSourceTemplateId);
            drillDownContext.MetricOperands = operandsSchemas.Select(o => (o, TemplateOf(o.MetricSourceTemplateId))).ToList();

            // Returns null when the id is absent or its template was not resolved, so callers must
            // accept a null template.
            TemplateTable TemplateOf(int? id)
            {
                return id.HasValue && templates.TryGetValue(id.Value, out var template) ? template : null;
            }
        }
    }
}
