/*
 * Clicks the global filter ribbon buttons through the menu manager on a run's workbook. The real
 * FiltersManager, GlobalFilterStorage and GlobalFiltersAPI work against the BackendRun server,
 * while the data provider, custom functions, budgets and remaining services are Moq mocks. Start
 * wires all of these onto the run's controller, creates the call context, attaches the filters
 * manager to the file and sets B2 as the app's cell. It then returns the menu together with the
 * pieces the tests assert on. Answers of the desktop app can be queued on the object DesktopApp
 * returns, so a second click on the same button can take a different path.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AddinAPI.API;
using AddinAPI.Common;
using AddinAPI.Filters;
using AddinAPI.RunningAppContexts;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Budgets;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Widgets;
using AddinManagers.Managers;
using Microsoft.Office.Interop.Excel;
using Moq;
using Newtonsoft.Json.Linq;
using Tests.AddinAPI;
using Xunit;

namespace Tests.AddinMenu.Filters
{
    // The global filter button as the add-in reaches it: built by the menu manager, clicked on a
    // stand-in workbook; the filter comes from the backend stand-in and the desktop app's stand-in
    // answers the picker's command.
    public class GlobalFilterTests
    {
        [Fact]
        public async Task AddGlobalFilterWritesItsCellsAndRibbonEntryAndRemoveTakesItOut()
        {
            // The run is disposed when the test ends, whether it passes or not.
            using (var run = new BackendRun())
            {
                const int id = 401; // the backend's first global filter, Region
                var desktop = run.DesktopApp();
                // Start wires the controller and returns the menu plus the storage, context and
                // data provider mock checked below.
                var (menu, storage, context, wp) = Start(run);
                // The first sheet is the one whose B2 Start sets as the cell, so the filter's
                // cells are looked for there.
                var sheet = (Worksheet)((Workbook)context.RunningApp.Document).Worksheets[1];

                await menu.OnRibbonClick(new Hosts.Control { Id = "add_global_filter" });

                // Filters are stored per file path; the one added is found by its id.
                Assert.Equal("Region", storage.For(context.FilePath).FindById(id).Filter.Name);
                Assert.Single(context.File.RibbonFilters);
                // All non-empty formulas of the used range, in the order Excel lists the cells.
                var formulas = sheet.UsedRange.Cells.Cast<Microsoft.Office.Interop.Excel.Range>().Select(c => c.Formula as string).Where(f => !string.IsNullOrEmpty(f)).ToList();
                // Adding one filter writes exactly two formula cells, one for its name and one for
                // its value.
                Assert.Equal(2, formulas.Count);
                Assert.StartsWith("=DR.GLOBALFILTERNAME(", formulas[0]);
                Assert.StartsWith("=DR.GLOBALFILTER(", formulas[1]);
                // The value formula ends with the filter's id and its quoted name.
                Assert.EndsWith($", {id}, \"Region\")", formulas[1]);

                // The picker's next answer is a remove command, so a second click on the same
                // button removes the filter.
                desktop.Choices.Enqueue("removeGlobalFilter");
                await menu.OnRibbonClick(new Hosts.Control { Id = "add_global_filter" });

                Assert.Null(storage.For(context.FilePath).FindById(id));
                // Counted over both clicks: the schemas and data are refreshed once in all.
                wp.Verify(w => w.RefreshSchemasAndData(It.IsAny<ICallContext>(), null), Times.Once);
            }
        }

        // The unified filters window answers the filter added and the filters' new order: the filter stands first on the
        // ribbon and the workbook is refreshed.
        [Fact]
        public async Task UnifiedFiltersAddsTheFilterInTheOrderAnsweredAndRefreshes()
        {
            using (var run = new BackendRun())
            {
                run.DesktopApp();
                var (menu, storage, context, wp) = Start(run);

                await menu.OnRibbonClick(new Hosts.Control { Id = "unified_manage_filters" });

                Assert.Equal("Region", storage.For(context.FilePath).FindById(401).Filter.Name);
                // The single ribbon filter takes position 1 from the order the window answered.
                Assert.Equal(1, context.File.RibbonFilters.Single().Value.CustomOrderOnRibbon);
                // One refresh after the window's answer is applied.
                wp.Verify(w => w.RefreshSchemasAndData(It.IsAny<ICallContext>(), null), Times.Once);
            }
        }

        /// <summary>The menu on a stand-in workbook with B2 active, the global filters kept in the workbook.</summary>
        private static (global::TelteBex.ExcelMenuManager, GlobalFilterStorage, ICallContext, Mock<IWidgetDataProvider>) Start(BackendRun run)
        {
            var ctrl = run.Ctrl;
            // One FiltersManager serves both as the filters and as their event publisher, on the
            // controller here and on the file below, so both see the same filters.
            var filters = new FiltersManager("filter", "list") { ControlObjects = ctrl };
            // The same storage is handed to the controller and to the data provider, so what the
            // handler writes is what the test reads.
            var storage = new GlobalFilterStorage { ControlObjects = ctrl };
            var wp = new Mock<IWidgetDataProvider>();
            wp.SetupGet(w => w.Widgets).Returns(new FileWidgets { Ctrl = ctrl });
            wp.SetupGet(w => w.GlobalFilterStorage).Returns(storage);
            var functions = new Mock<ICustomFunctions>();
            // Function names the written formulas must start with.
            functions.SetupGet(f => f.GlobalFilterNameFunction).Returns("DR.GLOBALFILTERNAME");
            functions.SetupGet(f => f.GlobalFilterFunction).Returns("DR.GLOBALFILTER");
            var budgets = new Mock<IBudgetsManager>();
            // Budgets report filters as available for any context.
            budgets.Setup(b => b.CheckAndHandleFiltersAvailability(It.IsAny<ICallContext>())).Returns(true);
            // A real GlobalFiltersAPI on the run's app, so the filter's data comes from the
            // backend server.
            ctrl.GlobalFiltersAPI = new GlobalFiltersAPI(run.App.Object, ctrl);
            ctrl.GlobalFilters = storage;
            ctrl.Filters = filters;
            ctrl.FilterPublishEvents = filters;
            ctrl.WP = wp.Object;
            ctrl.Functions = functions.Object;
            ctrl.BudgetsManager = budgets.Object;
            // AddinTasks gets the same provider and functions as the controller.
            ctrl.AddinTasks = new Tasks { WP = wp.Object, CustomFunctionsInterface = functions.Object };
            ctrl.API = new Mock<IDRApi>().Object;
            ctrl.DataStorage = new Mock<IDataStorage>().Object;
            ctrl.NameRangesManager = new Mock<INameRangesManager>().Object;
            ctrl.Alerts = new Mock<IAlertsManager>().Object;

            // The context is created only after the controller is wired.
            var context = run.Call();
            context.File.Filters = filters;
            context.File.FilterEventsPublisher = filters;
            // B2 is set as the app's cell and the app's file is set to the context's path.
            var sheet = (Worksheet)((Workbook)context.RunningApp.Document).Worksheets[1];
            ((ExcelAppContextArgs)context.RunningApp).Cell = sheet.Range["B2"];
            ((ExcelAppContextArgs)context.RunningApp).File = context.FilePath;
            return (MenuHandlerTests.Build(ctrl, context), storage, context, wp);
        }
    }
}
