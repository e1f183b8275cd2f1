/*
 * Clicks the add-function and table ribbon buttons through the menu manager on the workbook of a
 * BackendRun, whose server backs the desktop app's answers. The constructor sets the controller's
 * shared members, then creates the call context and the menu. Each test then adds the data
 * provider it needs to the same controller before clicking, and afterwards checks the workbook and
 * the calls made on the Moq mocks. Dispose releases the run after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AddinAPI;
using AddinAPI.API;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Data;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using AddinManagers.Managers;
using Microsoft.Office.Interop.Excel;
using Moq;
using Tests.AddinAPI;
using Xunit;

namespace Tests.AddinMenu
{
    // The function and table handlers as the add-in reaches them: built by the menu manager, clicked
    // on a stand-in workbook; the desktop app's stand-in answers its window from the backend stand-in.
    // AddinUtils.AppContext is static and the PowerPoint add-in's start sets it too: run apart from that collection's tests.
    [Collection("PowerPoint add-in")]
    public class FunctionsAndTablesTests : IDisposable
    {
        /// <summary>
        /// Owns the backend server and the controller the menu is built on; it is disposed in
        /// Dispose.
        /// </summary>
        private readonly BackendRun _run = new BackendRun();
        /// <summary>
        /// Kept as a field so a test can add setups, such as ActiveCell, after the menu is built.
        /// </summary>
        private readonly Mock<IWidgetDataProvider> _wp = new Mock<IWidgetDataProvider>();
        private readonly ICallContext _context;
        private readonly MenuManager _menu;

        public FunctionsAndTablesTests()
        {
            _run.DesktopApp(); // the user picks the backend's first function (Revenue, 101) or table (201)
            var rm = new Mock<IResourceManager>();
            // Each resource key comes back with a ' {0}' placeholder appended, so text formatted
            // from resources has a slot for its argument.
            rm.Setup(r => r.GetString(It.IsAny<string>())).Returns<string>(s => s + " {0}");
            _wp.SetupGet(w => w.Widgets).Returns(new FileWidgets { Ctrl = _run.Ctrl });
            _run.Ctrl.WP = _wp.Object;
            _run.Ctrl.RM = rm.Object;
            _run.Ctrl.API = new Mock<IDRApi>().Object;
            _run.Ctrl.Alerts = new Mock<IAlertsManager>().Object;
            _run.Ctrl.DataStorage = new Mock<IDataStorage>().Object;
            _run.Ctrl.DatePickerManager = new Mock<IDatePickerManager>().Object;
            // The context is created only after the controller is wired, and the menu is built
            // from both.
            _context = _run.Call();
            _menu = MenuHandlerTests.Build(_run.Ctrl, _context);
        }

        public void Dispose() => _run.Dispose();

        /// <summary>
        /// Read again on each use, since a handler can add and activate a new sheet, as the table
        /// tests expect.
        /// </summary>
        private Worksheet Sheet => (Worksheet)((Workbook)_context.RunningApp.Document).ActiveSheet;

        [Fact]
        public async Task AddFunctionWritesTheChosenFunctionBelowTheActiveCellAndRefreshes()
        {
            var functions = new Mock<IServerDataProvider>();
            var widget = new Widget("book.xlsx", 101, 0) { Config = new WidgetConfig { WidgetName = "Revenue" } };
            // Only AddOrUpdate for function 101 with false and then true is set up to return the
            // widget.
            functions.Setup(f => f.AddOrUpdate(It.IsAny<ICallContext>(), 101, false, true)).ReturnsAsync(widget);
            _run.Ctrl.FunctionsData = functions.Object;
            var custom = new Mock<ICustomFunctions>();
            custom.SetupGet(c => c.DataFormulaNew).Returns("DR.GET");
            _run.Ctrl.Functions = custom.Object;
            // B2 is taken and active, so the test shows that the formula goes to the cell below it
            // rather than over it.
            Sheet.Range["B2"].Value2 = "taken";
            _context.RunningApp.Cell = Sheet.Range["B2"];

            await _menu.OnRibbonClick(new Hosts.Control { Id = "add_function_ribbon" });

            // The formula is the DataFormulaNew name wrapped around the widget's name.
            Assert.Equal("=DR.GET(Revenue)", Sheet.Range["B3"].Formula);
            // Exactly one refresh, with both flags true and null as the last argument.
            functions.Verify(f => f.RefreshData(It.IsAny<ICallContext>(), true, true, null), Times.Once);
        }

        // The manage window answers the table picked (selectTable), the add window the table to edit in (editTable).
        [Theory]
        [InlineData("manage_tables_ribbon")]
        [InlineData("add_table_ribbon")]
        public async Task ManageAndAddTableDrawTheChosenTableOnANewTableSheet(string button)
        {
            var tables = new Mock<IServerDataProvider>();
            // A table widget with one field and one row, enough for the handler to draw.
            var widget = new Widget("book.xlsx", 201, 0, true);
            widget.WidgetDataForTable.Fields.Add(new WidgetTableField());
            widget.WidgetDataForTable.Data = new DataRowsList { new DataObjectList() };
            // Tables are fetched with the flags reversed from functions: true, then false.
            tables.Setup(t => t.AddOrUpdate(It.IsAny<ICallContext>(), 201, true, false)).ReturnsAsync(widget);
            _run.Ctrl.TablesData = tables.Object;
            var draw = new Mock<IDrawManager>();
            _run.Ctrl.Draw = draw.Object;
            // A lambda, so the active cell is looked up on whichever sheet is active when the
            // handler asks, here the new table sheet.
            _wp.SetupGet(w => w.ActiveCell).Returns(() => (Microsoft.Office.Interop.Excel.Range)((Worksheet)((Workbook)_context.RunningApp.Document).ActiveSheet).Range["A1"]);

            await _menu.OnRibbonClick(new Hosts.Control { Id = button });

            // The handler leaves a new sheet named 'Table' active and draws the widget on it at
            // the absolute A1 address.
            Assert.Equal("Table", Sheet.Name);
            draw.Verify(d => d.Draw(It.IsAny<ICallContext>(), widget, "Table", "$A$1"), Times.Once);
        }
    }
}
