/*
 * Runs the agent's evaluate and list commands through Run, with a BackendRun's control objects and
 * a Moq mock in place of the widget data provider or the data storage, and checks the JSON answer.
 * A loaded widget is put in the provider's cache for book.xlsx, the file path that run.Call()
 * gives. The mocked fetch supplies only the missing value. Each test starts and disposes its own
 * BackendRun.
 */
using System.Collections.Generic;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using ExcelExtensions.FeatureFlags;
using Moq;
using Talvezo.DotNet.ServerModels;
using Tests.AddinAPI;
using Xunit;

namespace Tests.AddinMenu
{
    // The agent's evaluate commands: a loaded function's line and a metric call, fetched through the
    // widget data provider (mocked) when the widget's cache lacks them; the dynamic ranges the document stores.
    public partial class MenuHandlerTests
    {
        /// <summary>
        /// Widgets is a real FileWidgets bound to run.Ctrl. SetupGet returns that same instance on
        /// every read, so the widget added here is the one the handler finds later.
        /// </summary>
        private static Mock<IWidgetDataProvider> LoadedWidgets(BackendRun run, Widget widget)
        {
            var wp = new Mock<IWidgetDataProvider>();
            wp.SetupGet(w => w.Widgets).Returns(new FileWidgets { Ctrl = run.Ctrl });
            run.Ctrl.WP = wp.Object;
            wp.Object.Widgets.For("book.xlsx")[widget.Key] = widget;
            return wp;
        }

        /// <summary>
        /// Builds processed data with one block under clientKey, holding one row per entry, keyed
        /// by row member. The handler reads the value it answers from here.
        /// </summary>
        private static WidgetProcessedData Block(string clientKey, Dictionary<string, object> rows)
        {
            var data = new WidgetProcessedData();
            data.FlatDataNew[clientKey] = new FlatDataCaseSensitive();
            foreach (var row in rows) data.FlatDataNew[clientKey][row.Key] = row.Value;
            return data;
        }

        [Fact]
        public void EvaluateDrGetFetchesTheMissingLineOnlyAndKeepsTheFunctionsQueries()
        {
            using (var run = new BackendRun())
            {
                var function = new Widget("book.xlsx", "f1", WidgetKind.Function)
                {
                    Config = new WidgetConfig { Key = "f1", NewFormula = true, TableMode = false },
                    Schema = new WidgetSchema { Id = 1, Name = "Sales" }
                };
                // The function already holds one query, q1 (Region EU at A1). The test checks that
                // this query is not part of the fetch and is kept afterwards.
                function.RequestDataQueries.AddFromParams("q1", new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("Region", "EU") }, "A1", DataProcessingExtensions.DefaultAgg);
                var wp = LoadedWidgets(run, function);
                // A line's key joins the field name and the aggregation with
                // NewFunctionHelpers.Sep, so fieldName [Year] maps to "Year", Sep, DefaultAgg.
                var clientKey = "Year" + NewFunctionHelpers.Sep + DataProcessingExtensions.DefaultAgg;
                List<string> asked = null;
                // The callback copies the query keys at the moment of the fetch. This shows which
                // queries were asked while the handler had swapped them.
                wp.Setup(w => w.GetWidgetData(It.IsAny<ICallContext>(), function, FunctionFetchScope.Test, null))
                    .Callback(() => asked = new List<string>(function.RequestDataQueries.Keys))
                    .ReturnsAsync(Block(clientKey, new Dictionary<string, object> { ["2024"] = 42d }));

                var result = Run(run, run.Call(), "agent.evaluate_drget", new Dictionary<string, string> { ["functionName"] = "Sales", ["fieldName"] = "[Year]", ["rowMember"] = "2024" });

                Assert.Null((string)result["error"]);
                // Only the missing line's key was asked, not q1.
                Assert.Equal(new[] { clientKey }, asked);
                Assert.Equal(42d, (double)result["value"]);
                Assert.Equal("=DR.GET(Sales,\"[Year]\",\"2024\")", (string)result["formula"]);
                // After the fetch, the function's queries are back to q1 alone.
                Assert.Equal(new[] { "q1" }, function.RequestDataQueries.Keys);
            }
        }

        [Fact]
        public void EvaluateDrMetricReadsTheValueOfTheCallsCoordinate()
        {
            using (var run = new BackendRun())
            {
                var loaded = new Widget("book.xlsx", 9, 0, WidgetKind.Metric) { Schema = new WidgetSchema { Id = 9, Name = "Revenue" }, Config = new WidgetConfig { WidgetName = "Revenue", Metric = true } };
                var wp = LoadedWidgets(run, loaded);
                // The matcher requires a widget other than the loaded metric, so the value must be
                // fetched through a widget built for the call. The conditions Department=Sales
                // pick the Sales row, 7.5, over Ops.
                wp.Setup(w => w.GetWidgetData(It.IsAny<ICallContext>(), It.Is<Widget>(m => m != loaded), null))
                    .ReturnsAsync(Block("agent_evaluate_drmetric", new Dictionary<string, object> { ["Sales"] = 7.5, ["Ops"] = 1d }));
                // The flags are static. Only excel_metric_functions is turned on, and the finally
                // block clears them so the setting does not leak into other tests.
                MetricFeatureFlags.Initialize(flag => flag == "excel_metric_functions");
                try
                {
                    var result = Run(run, run.Call(), "agent.evaluate_drmetric", new Dictionary<string, string> { ["metricId"] = "9", ["timeFrame"] = "ytd", ["conditions"] = "{\"Department\":\"Sales\"}" });

                    Assert.Equal(7.5, (double)result["value"]);
                    // The time frame given as "ytd" is answered in capitals and becomes the
                    // formula's suffix, DR.METRIC.YTD.
                    Assert.Equal("YTD", (string)result["timeFrame"]);
                    Assert.Equal("=DR.METRIC.YTD(Revenue,\"Department\",\"Sales\")", (string)result["formula"]);
                }
                finally
                {
                    MetricFeatureFlags.Initialize(null);
                }
            }
        }

        [Fact]
        public void ListDynamicRangesFlagsTheRangesWithAForecastModule()
        {
            using (var run = new BackendRun())
            {
                var context = run.Call();
                var storage = new Mock<IDataStorage>();
                // The stored list holds a null between two ranges. A count of 2 shows the null is
                // skipped, and hasGsheets is true only for the range that has a forecast module.
                storage.Setup(d => d.GetDynamicRanges(context.RunningApp.Document)).Returns(new DynamicRangesStorage
                {
                    new DynamicRangeStorage { Id = 1, Name = "Plan", ForecastModule = new Talvezo.DotNet.Models.ForecastModule.ForecastModuleMetadata() },
                    null,
                    new DynamicRangeStorage { Id = 2, Name = "Actuals" }
                });
                run.Ctrl.DataStorage = storage.Object;

                var result = Run(run, context, "agent.list_dynamic_ranges");

                Assert.Equal(2, (int)result["count"]);
                Assert.True((bool)result["items"][0]["hasGsheets"]);
                Assert.False((bool)result["items"][1]["hasGsheets"]);
            }
        }
    }
}
