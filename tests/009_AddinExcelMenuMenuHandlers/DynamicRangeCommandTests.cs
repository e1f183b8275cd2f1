/*
 * Drives the menu manager's "create_dynamic_range" handler with an agent context naming the range,
 * its list and formula cells, a function, a dimension field and two values. The constructor wires
 * mocked APIs returning one dynamic range schema (id 5, field Account) and one function schema (id
 * 9, "Sales"). Create decides whether the storage Update succeeds, runs the handler and returns
 * the context. One test checks the headers and formulas written and a single CreateDynamicRange
 * call. The other checks that a failed Update leaves the cells empty, skips creation and says so
 * in the agent result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Data;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Refresh;
using DotNetUtils;
using Moq;
using Xunit;

namespace Tests.AddinExcelMenu
{
    /// <summary>
    /// The agent's "create_dynamic_range" as the menu manager holds it: period headers and DR.GET formulas written to the
    /// stand-in workbook, the schema stored, the range created; a failed storage write takes the written cells back.
    /// </summary>
    public class DynamicRangeCommandTests
    {
        private readonly ExcelMenuRun _run = new ExcelMenuRun();
        private readonly Mock<IServerDynamicRangesDataProvider> _data = new Mock<IServerDynamicRangesDataProvider>();
        /// <summary>
        /// A single schema instance is shared: the mocked Update returns this same object, so the
        /// first test can read the ListRange the handler set on it.
        /// </summary>
        private readonly DynamicRangeSchema _schema = new DynamicRangeSchema { Id = 5, Name = "Accounts", Fields = new AxisList { new Axis { Name = "Account" } } };

        public DynamicRangeCommandTests()
        {
            var api = new Mock<IDynamicRangesAPI>();
            api.Setup(a => a.GetSchemas(It.IsAny<ICallContext>(), It.IsAny<List<int>>(), It.IsAny<AnalyticsData>()))
               .ReturnsAsync((new DynamicRangesSchemas { _schema }, new MultiParamResultHttp { Success = true }));
            var functions = new Mock<IFunctionsAPI>();
            functions.Setup(f => f.GetFunctions(It.IsAny<ICallContext>()))
                     .ReturnsAsync((new WidgetSchemas { new WidgetSchema { Id = 9, Name = "Sales" } }, new MultiParamResultHttp { Success = true }));
            _run.Ctrl.DynamicRangesAPI = api.Object;
            _run.Ctrl.FunctionsAPI = functions.Object;
            _run.Ctrl.DynamicRangesData = _data.Object;
            _run.Ctrl.Draw = new Mock<IDrawManager>().Object;
        }

        private async Task<ICallContext> Create(bool stored)
        {
            // Update matches only this schema with a false last argument. Its callback checks the
            // refresh origin while the call is made, and the Success flag is the only thing that
            // differs between the two tests.
            _data.Setup(d => d.Update(It.IsAny<ICallContext>(), _schema, It.IsAny<AnalyticsData>(), false))
                 .Callback<ICallContext, DynamicRangeSchema, AnalyticsData, bool>((c, s, a, n) => Assert.Equal("DynamicRangeCreation", ((RefreshContextParams)c.Param).RefreshOrigin))
                 .ReturnsAsync((_schema, new MultiParamResultHttp { Success = stored }));
            var context = _run.Menu.CurrentCallingContext(null);
            // "Jan, Feb" becomes the headers B1 and C1, and "sales" is matched to the function
            // schema named "Sales", which is the name that appears in the written formula.
            context.Agent = new AgentInvocationContext("r1", "test", "agent", new Dictionary<string, string>
            {
                ["dynamicRangeName"] = "accounts", ["listRange"] = "A2:A3", ["formulaRange"] = "B2:C3",
                ["formulaFunctionName"] = "sales", ["formulaDimensionField"] = "Month", ["formulaDimensionValues"] = "Jan, Feb"
            }, null);
            await _run.Menu.TryGetHandler("create_dynamic_range").Do(context);
            return context;
        }

        [Fact]
        public async Task WritesHeadersAndFormulasThenCreatesTheRange()
        {
            var context = await Create(stored: true);

            var sheet = _run.Sheet;
            Assert.Equal("Jan", (string)sheet.Range["B1"].Value2);
            Assert.Equal("Feb", (string)sheet.Range["C1"].Value2);
            // Traced for C2: $A2 fixes the column so each row takes its own account from A, and
            // C$1 fixes the row so each column takes its period header. With B2:C3 this gives four
            // formulas, each pairing a row's account with a column's month.
            Assert.Equal("=@DR.GET(Sales,\"[Account]\",$A2,\"[Month]\",C$1)", (string)sheet.Range["C2"].Formula);
            Assert.Equal("$A$2:$A$3", _schema.ListRange.Range.Address);
            _data.Verify(d => d.CreateDynamicRange(context, _schema, _schema.ListRange, _schema.FormulaRange, true), Times.Once);
            // Param held RefreshContextParams during Update and is null once the handler finishes
            // successfully.
            Assert.Null(context.Param);
            Assert.NotNull(context.Agent.Result);
        }

        [Fact]
        public async Task AFailedStorageWriteClearsWhatWasWritten()
        {
            var context = await Create(stored: false);

            var sheet = _run.Sheet;
            // With Update reporting failure, the header cell and the formula cell written before
            // it are empty again.
            Assert.Null(sheet.Range["B1"].Value2);
            Assert.True(string.IsNullOrEmpty((string)sheet.Range["B2"].Formula));
            // CreateDynamicRange is matched with any arguments, so no call at all may reach it
            // after a failed write.
            _data.Verify(d => d.CreateDynamicRange(It.IsAny<ICallContext>(), It.IsAny<DynamicRangeSchema>(), It.IsAny<global::ExcelExtensions.SelectedRange>(), It.IsAny<global::ExcelExtensions.SelectedRange>(), It.IsAny<bool>()), Times.Never);
            Assert.Contains("not saved", context.Agent.Result.ToString());
        }
    }
}
