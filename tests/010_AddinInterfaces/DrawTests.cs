/*
 * Tests that draw onto a worksheet from a host built by BackendRun.Excel for each test: dynamic
 * ranges are named and looked up again by id; new-implementation tables are written from backend
 * JSON, then redrawn over the earlier table with fewer rows; and a published chart item keeps its
 * object name on update. Table turns JSON into a widget's flat data, which WidgetDraw then writes
 * into the sheet.
 */
using System.Collections.Generic;
using AddinAPI.RunningAppContexts;
using AddinInterfaces.Draw;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Widgets;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using Moq;
using Tests.AddinAPI;
using Xunit;

namespace Tests.AddinInterfaces
{
    public class DrawTests
    {
        /// <summary>
        /// The static constructor sets up the logger once for the class, in the temp directory,
        /// before any test in it runs.
        /// </summary>
        static DrawTests() => global::DotNetUtils.LogHelper.InitLogger("AddinInterfacesTests", System.IO.Path.GetTempPath());

        [Fact]
        public void DynamicRangeIsNamedAndFoundAgain()
        {
            var host = BackendRun.Excel("a.xlsx");
            var sheet = (Worksheet)host.Sh;
            var context = new CallContext(new ManagedFileServerData(null), null) { RunningApp = host };
            // Both constructor arguments are null, so naming and finding a range needs only the
            // call context and the sheet's ranges.
            var draw = new DynamicRangeDraw(null, null);

            Assert.True(draw.CreateDynamicRange(context, new DynamicRangeSchema { Id = 7 },
                new SelectedRange(sheet.Range["A2:C4"]), new SelectedRange(sheet.Range["D2:D4"])));

            SelectedRange list = null, formula = null;
            // The lookup goes by schema id 7 alone and fills both ref arguments with the ranges
            // given at creation.
            Assert.True(draw.GetDynamicRangeInfo(context, 7, ref list, ref formula));
            Assert.Equal("$A$2:$C$4", list.Range.Address.ToString());
            Assert.Equal("$D$2:$D$4", formula.Range.Address.ToString());
        }

        [Fact]
        public void UnknownDynamicRangeIsNotFound()
        {
            var host = BackendRun.Excel("a.xlsx");
            var sheet = (Worksheet)host.Sh;
            var draw = new DynamicRangeDraw(null, null);
            // Both ranges start non-null so that the test shows a failed lookup resets them to
            // null.
            SelectedRange list = new SelectedRange(sheet.Range["A1"]), formula = list;

            // Id 8 was never created on this host, so the lookup returns false.
            Assert.False(draw.GetDynamicRangeInfo(new CallContext(new ManagedFileServerData(null), null) { RunningApp = host }, 8, ref list, ref formula));
            Assert.Null(list);
            Assert.Null(formula);
        }

        /// <summary>
        /// Field ids 1 and 2 match the axes of the schema in Table; two data rows under a header
        /// fill A1:B3 when drawn.
        /// </summary>
        private const string TableJson = @"{""fields"": [
            {""field"": 1, ""field_name"": ""Region"", ""type"": ""Text"", ""value"": ""Region""},
            {""field"": 2, ""field_name"": ""Amount"", ""type"": ""Float"", ""value"": ""Amount""}],
            ""data"": [[""North"", 10.5], [""South"", 3.0]]}";

        /// <summary>
        /// Builds widget 12 with a two-axis schema and a new-table config keyed by the widget's own
        /// key, then converts the JSON against that schema into the flat data the draw writes.
        /// </summary>
        private static Widget Table(ICallContext context, string json)
        {
            var schema = new WidgetSchema { Id = 12, __FunctionFields = new AxisList { new Axis { Id = 1, Name = "Region", Type = "Text" }, new Axis { Id = 2, Name = "Amount", Type = "Float" } } };
            var table = new Widget("a.xlsx", 12, 0, true) { Schema = schema };
            table.Config = new WidgetConfig { Key = table.Key, NewTable = true, TableVersion = TableVersion.NewImpl };
            table.BuildFlatData(global::AddinInterfaces.DataProcessingExtensions.ToDataTableAndUniqueValuesTableNew(context, json, table.Schema, null));
            return table;
        }

        [Fact]
        public void NewTableWritesHeaderAndRowsIntoTheSheet()
        {
            var host = BackendRun.Excel("a.xlsx");
            var sheet = (Worksheet)host.Sh;
            // The same mocked UI context type is passed to the call context and to
            // WidgetDraw.Create; the other services are empty mocks.
            var context = new CallContext(new ManagedFileServerData(null), new Mock<IUIContext>().Object) { RunningApp = host };
            var draw = WidgetDraw.Create(new Mock<IUIContext>().Object, new Mock<ICustomFunctions>().Object, host,
                new Mock<IAddinTasks>().Object, new Mock<IDataStorage>().Object, null, false, true, TableVersion.NewImpl);
            draw.Widget = Table(context, TableJson);

            Assert.True(draw.Draw());

            Assert.Equal("Region", sheet.Range["A1"].Value2);
            Assert.Equal("Amount", sheet.Range["B1"].Value2);
            Assert.Equal("South", sheet.Range["A3"].Value2);
            Assert.Equal(3.0, sheet.Range["B3"].Value2);
            // The drawn range becomes the sheet's first ListObject, named with the widget's list
            // name.
            Assert.Equal(draw.Widget.ListName, sheet.ListObjects[1].Name);
        }

        /// <summary>
        /// Same arguments as the inline Create above, so each draw in the tests below is a fresh
        /// WidgetDraw on the same host.
        /// </summary>
        private static WidgetDraw NewTableDraw(ExcelAppContextArgs host) =>
            WidgetDraw.Create(new Mock<IUIContext>().Object, new Mock<ICustomFunctions>().Object, host,
                new Mock<IAddinTasks>().Object, new Mock<IDataStorage>().Object, null, false, true, TableVersion.NewImpl);

        [Fact]
        public void EmptyResultShrinksTheDrawnTableAndClearsItsRows()
        {
            var host = BackendRun.Excel("a.xlsx");
            var sheet = (Worksheet)host.Sh;
            var context = new CallContext(new ManagedFileServerData(null), new Mock<IUIContext>().Object) { RunningApp = host };
            var first = NewTableDraw(host);
            first.Widget = Table(context, TableJson);
            Assert.True(first.Draw());

            var redraw = NewTableDraw(host);
            // An empty JSON array gives no rows; drawing it over the earlier table must still
            // succeed.
            redraw.Widget = Table(context, "[]");
            Assert.True(redraw.Draw());

            Assert.Equal("Region", sheet.Range["A1"].Value2);
            // The one row left under the header is blank, and the old second data row is cleared.
            Assert.Equal("", sheet.Range["A2"].Text);
            Assert.Null(sheet.Range["A3"].Value2);
            // Header plus one empty data row: the list shrinks from three rows to two.
            Assert.Equal(2, sheet.ListObjects[1].Range.Rows.Count);
        }

        [Fact]
        public void ShorterResultKeepsTheUsersCellsBesideTheTable()
        {
            var host = BackendRun.Excel("a.xlsx");
            var sheet = (Worksheet)host.Sh;
            var context = new CallContext(new ManagedFileServerData(null), new Mock<IUIContext>().Object) { RunningApp = host };
            var first = NewTableDraw(host);
            first.Widget = Table(context, TableJson);
            Assert.True(first.Draw());
            // C3 is outside the two-column table (A:B), on a row the first draw filled.
            sheet.Range["C3"].Value2 = "note";

            var redraw = NewTableDraw(host);
            // Dropping the South row leaves one data row, so row 3 no longer belongs to the table.
            redraw.Widget = Table(context, TableJson.Replace(@", [""South"", 3.0]", ""));
            Assert.True(redraw.Draw());

            // The table's old row is cleared while the user's cell beside it stays.
            Assert.Null(sheet.Range["A3"].Value2);
            Assert.Equal("note", sheet.Range["C3"].Value2);
        }

        // Updating a published chart item with its own chart (re-selected) keeps the chart's object named after the item.
        [Fact]
        public void PublishedChartUpdatedWithItsOwnChartKeepsTheItemsName()
        {
            // The chart object's Name is a settable mock property starting at the item's name, and
            // the chart's Parent returns it, so any rename by Update would show.
            var chartObject = new Mock<ChartObject>();
            chartObject.SetupProperty(o => o.Name, "DR_PUBv2_1");
            var chart = new Mock<Chart>();
            chart.Setup(c => c.Parent).Returns(chartObject.Object);
            var item = new PublishChartItem { Name = "DR_PUBv2_1", Object = chart.Object, Type = PublishSelectorType.chart };

            // The selection is the item's own chart, with a null first argument.
            Assert.True(PublishObjectDraw.Update(null, item, new SelectedChart(chart.Object)));

            Assert.Equal("DR_PUBv2_1", chartObject.Object.Name);
        }
    }
}
