/*
 * Metric widgets get MetricDataRoutes built on the given Urls; every other WidgetKind falls back
 * to FunctionDataRoutes.
 */
using AddinInterfaces.Models.Widgets;


using SyncInterfaces.Models;
using Talvezo.DotNet.ServerModels;

namespace AddinAPI.API
{
    // Select the widget data route for a widget kind.
    public static class WidgetDataRouting
    {
        public static IWidgetDataRoutes For(WidgetKind kind, SyncInterfaces.Models.Urls urls)
        {
            return kind == WidgetKind.Metric
                ? (IWidgetDataRoutes)new MetricDataRoutes(urls)
                : new FunctionDataRoutes(urls);
        }
    }
}
