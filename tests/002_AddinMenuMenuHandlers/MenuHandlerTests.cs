using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using AddinAPI;
using AddinAPI.API;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinManagers.Managers;
using AddinAPI.Common;
using AddinAPI.RunningAppContexts;
using AddinInterfaces.Models.Widgets;
using AddinMenu.MenuHandlers.DrillDown;
using AddinInterfaces.Models.Filters;
using Talvezo.DotNet.ServerModels;
using AddinMenu.MenuHandlers;
using Microsoft.Office.Interop.Excel;
using Moq;
using Newtonsoft.Json.Linq;
using Tests.AddinAPI;
using Xunit;

namespace Tests.AddinMenu
{
    // The handlers of AddinMenu as the add-in reaches them: built by the menu manager from the
    // assembly, run on a workbook of the Excel stand-in with the backend stand-in behind the API.
    public partial class MenuHandlerTests
    {
        // 008's menu manager, built as the add-in's start builds it, with the handlers of AddinMenu (or of the
        // assembly given); its add-in manager hands it the context's file and workbook.
        internal static global::TelteBex.ExcelMenuManager Build(ControlObjects ctrl, ICallContext context, System.Reflection.Assembly handlers = null)
        {
            var addin = new Mock<IAddinManager>();
            // SetupProperty lets handlers write LockUI and read it back; without it a loose Moq
            // mock would drop the write and return false.
            addin.SetupProperty(a => a.LockUI);
            addin.Setup(a => a.UiContext).Returns(context.UI);
            // This chained setup makes Moq give WidgetDataProvider a mock of its own, so the
            // manager and its provider hand out the same UI context.
            addin.Setup(a => a.WidgetDataProvider.UiContext).Returns(context.UI);
            // Returns with a lambda reads context.File and context.RunningApp at each call, so a
            // file or running app set on the context after Build is still what the handlers get.
            addin.Setup(a => a.WidgetDataProvider.GetOrCreateActiveFileServerData()).Returns(() => context.File);
            addin.Setup(a => a.CurrentContext()).Returns(() => context.RunningApp);
            var menu = new global::TelteBex.ExcelMenuManager { AddinManager = addin.Object, Ctrl = ctrl };
            // When no assembly is given, the handlers are taken from the assembly that declares
            // MenuHandlerBase.
            menu.BuildMenuHandlers(new[] { handlers ?? typeof(MenuHandlerBase).Assembly });
            return menu;
        }

        private static global::TelteBex.ExcelMenuManager Build(BackendRun run, ICallContext context) => Build(run.Ctrl, context);

        private static JObject Run(BackendRun run, ICallContext context, string name, Dictionary<string, string> args = null)
        {
            var menu = Build(run, context);
            // The agent context carries the command's arguments by name; args stays null for a
            // command that takes none, as in the list_sheets test.
            context.Agent = new AgentInvocationContext("r1", "test", "me", args, null);
            // GetAwaiter().GetResult() blocks until the handler is done and rethrows its exception
            // as thrown, not wrapped in an AggregateException as .Result would.
            menu.TryGetHandler(name).Do(context).GetAwaiter().GetResult();
            // Serializing the result lets the tests read it by its JSON property names, such as
            // result["total"] or result["values"][0][0].
            return JObject.FromObject(context.Agent.Result);
        }

        [Fact]
        public void ListFunctionsPagesTheFunctionsTheBackendHolds()
        {
            using (var run = new BackendRun())
            {
                // The handler reaches the backend through Ctrl.FunctionsAPI, which BackendRun does
                // not set.
                run.Ctrl.FunctionsAPI = new FunctionsAPI(run.App.Object, run.Ctrl);

                // With a page size of 1 each function fills a page of its own, so page_count must
                // equal total, and page 2 holds only the second function, expected to be "Units".
                var result = Run(run, run.Call(), "agent.list_functions", new Dictionary<string, string> { ["page"] = "2", ["pageSize"] = "1" });

                Assert.True((int)result["total"] >= 2);
                Assert.Equal((int)result["total"], (int)result["page_count"]);
                Assert.Equal("Units", (string)result["items"][0]["name"]);
            }
        }

        [Fact]
        public void ReadRangeGivesValuesAndFormulasOfTheUsedCellsOnly()
        {
            using (var run = new BackendRun())
            {
                var context = run.Call();
                var sheet = (Worksheet)((Workbook)context.RunningApp.Document).Worksheets[1];
                sheet.Range["A1"].Value2 = 2;
                // Setting Formula rather than Value2 is what lets the handler report B1's formula
                // text as well as its value.
                sheet.Range["B1"].Formula = "=A1*3";

                // A1:C5 is asked for, but only A1 and B1 hold anything, so the result shrinks to 1
                // row by 2 columns: values[0][0] is A1's 2 and formulas[0][1] is B1's formula.
                var result = Run(run, context, "agent.read_range", new Dictionary<string, string> { ["cellAddress"] = "A1:C5" });

                Assert.Equal(1, (int)result["rows"]);
                Assert.Equal(2, (int)result["columns"]);
                Assert.Equal(2, (int)result["values"][0][0]);
                Assert.Equal("=A1*3", (string)result["formulas"][0][1]);
            }
        }

        [Fact]
        public void ListSheetsLeavesOutTheAgentsOwnSheet()
        {
            using (var run = new BackendRun())
            {
                var context = run.Call();
                var book = (Workbook)context.RunningApp.Document;
                ((Worksheet)book.Worksheets.Add()).Name = "__dr_agent";

                // The agent's sheet was added to the workbook, so the list must hold exactly one
                // name fewer than Worksheets.Count.
                var names = Run(run, context, "agent.list_sheets")["sheets"].Select(s => (string)s["name"]).ToList();

                Assert.DoesNotContain("__dr_agent", names);
                Assert.Equal(book.Worksheets.Count - 1, names.Count);
            }
        }
    
        [Fact]
        public async Task DrillDownFavoritesToggleHidesTheTemplateSheetsAndBringsThemBack()
        {
            using (var run = new BackendRun())
            {
                run.Ctrl.DrillDownAPI = new DrillDownAPI();
                var context = run.Call();
                var book = (Workbook)context.RunningApp.Document;
                // Worksheets.Add with no arguments inserts before the active sheet, so the
                // template becomes sheet 1 and the workbook's first sheet moves to index 2, which
                // the check on Worksheets[2] relies on.
                var template = (Worksheet)book.Worksheets.Add();
                template.Name = "Dr_Pivot_Template1";
                var menu = Build(run, context);

                await menu.OnRibbonClick(new Hosts.Control { Id = "toggle_drill_down_favorites" });
                // The first click makes the template very hidden, out of reach of Excel's Unhide
                // dialog, while the other sheet stays visible.
                Assert.Equal(XlSheetVisibility.xlSheetVeryHidden, template.Visible);
                Assert.Equal(XlSheetVisibility.xlSheetVisible, ((Worksheet)book.Worksheets[2]).Visible);

                await menu.OnRibbonClick(new Hosts.Control { Id = "toggle_drill_down_favorites" });
                // The second click turns it from very hidden to plain hidden, which the user can
                // unhide from Excel.
                Assert.Equal(XlSheetVisibility.xlSheetHidden, template.Visible);
            }
        }
    
        [Fact]
        public async Task AddRefreshTriggerNamesEachSelectedCellOnce()
        {
            using (var run = new BackendRun())
            {
                // A bare mock is enough here: its members return Moq's defaults.
                run.Ctrl.API = new Mock<IDRApi>().Object;
                var context = run.Call();
                var sheet = (Worksheet)((Workbook)context.RunningApp.Document).Worksheets[1];
                sheet.Range["B2"].Value2 = 1;
                sheet.Range["C2"].Value2 = 2;
                sheet.Range["B2:C2"].Select();
                var menu = Build(run, context);

                await menu.OnRibbonClick(new Hosts.Control { Id = "add_to_refresh_trigger_menu" });
                // Clicking again over the same two cells must add no names: B2 and C2 give exactly
                // two names, one per cell, whatever the click count.
                await menu.OnRibbonClick(new Hosts.Control { Id = "add_to_refresh_trigger_menu" });

                var names = ((Workbook)context.RunningApp.Document).Names.Cast<Name>().Select(n => n.Name).ToList();
                Assert.Equal(2, names.Count);
                Assert.All(names, n => Assert.StartsWith(RefreshTriggerNames.TriggerRefreshPrefix + "_", n));
            }
        }

        // The drill-down's collaborators: the file's widgets and the worksheet functions (008's, not built: what
        // they record when a cell's formula is entered again), the functions API on the backend stand-in.
        private static Mock<IAlertsManager> DrillSetup(BackendRun run, Widgets widgets, Dictionary<string, WidgetResultList> calls)
        {
            var fileWidgets = new FileWidgets();
            // The key has to match the FilePath that BackendRun.Call gives the call's file, or the
            // handler finds no widgets for the workbook.
            fileWidgets["book.xlsx"] = widgets;
            var wp = new Mock<IWidgetDataProvider>();
            wp.Setup(w => w.Widgets).Returns(fileWidgets);
            wp.Setup(w => w.FunctionsAPI).Returns(run.Ctrl.FunctionsAPI);
            // This matches only calls whose third argument is null; a call with a non-null one
            // gets Moq's default instead of the empty list.
            wp.Setup(w => w.GetMergedGlobalFilters(It.IsAny<string>(), It.IsAny<int>(), null)).Returns(new FilterValuesList());
            var functions = new Mock<ICustomFunctions>();
            functions.SetupProperty(f => f.EvaluateMode);
            // A formula calling one of these names is handled as a data function cell; the tests
            // use DR.GET and DR.METRIC.
            functions.Setup(f => f.DrNewDataFunctions).Returns(new[] { "DR.GET", "DR.METRIC" });
            // The lambda reads the test's dictionary at each call; it plays the part of the calls
            // the worksheet functions record, keyed by widget KeyAndType.
            functions.Setup(f => f.EffectedWidgetCalls).Returns(() => calls);
            var alerts = new Mock<IAlertsManager>();
            run.Ctrl.WP = wp.Object;
            run.Ctrl.Functions = functions.Object;
            // The real Tasks object gets the same provider and functions mocks, so both routes
            // reach the same setups; some tests replace it with a mock afterwards.
            run.Ctrl.AddinTasks = new Tasks { WP = wp.Object, CustomFunctionsInterface = functions.Object };
            run.Ctrl.Alerts = alerts.Object;
            // The mocks from here on only give the handlers non-null collaborators; their members
            // answer with Moq's defaults.
            run.Ctrl.TemplatesAPI = new Mock<ITemplatesAPI>().Object;
            run.Ctrl.API = new Mock<IDRApi>().Object;
            run.Ctrl.PerformanceManager = new Mock<IPerformanceSummaryManager>().Object;
            run.Ctrl.DataStorage = new Mock<IDataStorage>().Object;
            run.Ctrl.RM = new Mock<IResourceManager>().Object;
            run.Ctrl.GlobalEventsPublisher = new Mock<IGlobalEventsPublisher>().Object;
            run.Ctrl.CalculationModeSwitcher = new Mock<ICalculationModeSwitcher>().Object;
            run.Ctrl.DatePickerManager = new Mock<IDatePickerManager>().Object;
            // The alerts mock is returned so a test can verify the warnings a handler raised.
            return alerts;
        }

        [Fact]
        public async Task DrillDownListAddsASheetWithTheBackendRowsBehindTheSelectedFunctionCell()
        {
            using (var run = new BackendRun())
            {
                var context = run.Call();
                run.Ctrl.FunctionsAPI = new FunctionsAPI(run.App.Object, run.Ctrl);
                var (schemas, _) = await run.Ctrl.FunctionsAPI.GetFunctions(context);
                var revenue = new Widget("book.xlsx", 101, 0, WidgetKind.Function) { Schema = schemas.Single(s => s.Id == 101), Config = new WidgetConfig { NewFormula = true } };
                var call = new WidgetResultList(revenue.KeyAndType);
                // The recorded call of the sum parameter holds Region = North, the same filter the
                // cell's DR.GET formula passes below.
                call.ParamsLists["sum"] = new WidgetResultList(revenue.KeyAndType) { new WidgetResult(new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("Region", "North") }) };
                DrillSetup(run, new Widgets(new[] { revenue }), new Dictionary<string, WidgetResultList> { [revenue.KeyAndType] = call });
                var book = (Workbook)context.RunningApp.Document;
                var cell = ((Worksheet)book.Worksheets[1]).Range["B2"];
                cell.Formula = "=DR.GET(dr_query_101_0,\"Region\",\"North\")";
                cell.Select();

                await Build(run, context).OnRibbonClick(new Hosts.Control { Id = "drilldown_list" });

                // A new sheet holds the backend's North rows (one per product and month) as a table.
                var table = ((Worksheet)book.ActiveSheet).ListObjects[1];
                var header = table.HeaderRowRange.Cells.Cast<Microsoft.Office.Interop.Excel.Range>().Select(c => c.Value2 as string).ToList();
                // IndexOf counts from 0 but Excel's Cells counts from 1, hence the + 1.
                var value = header.IndexOf("Dr_Value") + 1;
                // Two sheets: the workbook's first sheet plus the one the drill-down added.
                Assert.Equal(2, book.Worksheets.Count);
                Assert.Equal(3, table.ListRows.Count);
                // The three North rows' Dr_Value cells must add up to 3500, the backend's total
                // for that filter.
                Assert.Equal(3500.0, Enumerable.Range(1, 3).Sum(r => (double)((Microsoft.Office.Interop.Excel.Range)table.DataBodyRange.Cells[r, value]).Value2));

                // Cleaning drill-downs asks (the user says yes) and deletes that sheet.
                run.Ctrl.RM = AddinResources();
                run.Ctrl.DrillDownAPI = new DrillDownAPI();
                // The first lambda answers the dialog with Yes; the second picks the form it
                // applies to by its type name.
                Tests.AddinErrorsManager.ErrorHandlersTests.Answer<System.Windows.Forms.Form>(box => box.DialogResult = System.Windows.Forms.DialogResult.Yes,
                    f => f.GetType().Name == "MessageBoxForm");
                await Build(run, context).OnRibbonClick(new Hosts.Control { Id = "drilldown_clean" });
                Assert.Equal(1, book.Worksheets.Count);
            }
        }

        // The Excel add-in's strings (008's resources), as its add-in manager loads them.
        internal static IResourceManager AddinResources()
        {
            var rm = new ResourceManagerImpl("TelteBex.Properties.Resources-");
            // The culture is given here rather than taken from the machine the tests run on.
            rm.LoadResources(new System.Globalization.CultureInfo("en-US"), System.Globalization.CultureInfo.InvariantCulture, typeof(global::TelteBex.RibbonControllerDr).Assembly);
            return rm;
        }

        [Fact]
        public async Task AnalysisOffRemovesTheVerticalAnalysisColumnAndItsName()
        {
            using (var run = new BackendRun())
            {
                DrillSetup(run, new Widgets(), new Dictionary<string, WidgetResultList>());
                run.Ctrl.NameRangesManager = new global::TelteBex.NameRanges.NameRangeCache.NameRangesManager();
                run.Ctrl.GraphicHighlight = new Mock<IGraphicHighlight>().Object;
                // This replaces the AddinTasks that DrillSetup set, so the analysis commands get a
                // bare mock.
                run.Ctrl.AddinTasks = new Mock<IAddinTasks>().Object;
                var context = run.Call();
                var book = (Workbook)context.RunningApp.Document;
                var sheet = (Worksheet)book.Worksheets[1];
                sheet.Range["B2"].Value2 = 10.0;
                sheet.Range["B3"].Value2 = 20.0;
                sheet.Range["B4"].Value2 = 30.0;
                sheet.Range["D2"].Value2 = "Note";
                sheet.Range["B2:B4"].Select();
                ((ExcelAppContextArgs)context.RunningApp).Cell = sheet.Range["B2"];
                var menu = Build(run, context);

                // Vertical analysis adds a column beside the selection, pushing the note at D2 to
                // E2, and adds a workbook name containing _dr_analysis.
                await menu.OnRibbonClick(new Hosts.Control { Id = "vertical_analysis_abs" });
                Assert.Equal("Note", (string)sheet.Range["E2"].Value2);
                Assert.Contains(book.Names.Cast<Name>(), n => n.Name.Contains(global::ExcelExtensions.Analysis._dr_analysis));

                // Turning analysis off must remove both that column, bringing the note back to D2,
                // and the name.
                await menu.OnRibbonClick(new Hosts.Control { Id = "analysis_off" });
                Assert.Equal("Note", (string)sheet.Range["D2"].Value2);
                Assert.DoesNotContain(book.Names.Cast<Name>(), n => n.Name.Contains(global::ExcelExtensions.Analysis._dr_analysis));
            }
        }

        // A call on a new workbook with what the analysis commands use, the given cells selected.
        private static ICallContext AnalysisCall(BackendRun run, string selected)
        {
            DrillSetup(run, new Widgets(), new Dictionary<string, WidgetResultList>());
            run.Ctrl.NameRangesManager = new global::TelteBex.NameRanges.NameRangeCache.NameRangesManager();
            run.Ctrl.GraphicHighlight = new Mock<IGraphicHighlight>().Object;
            run.Ctrl.AddinTasks = new Mock<IAddinTasks>().Object;
            var context = run.Call();
            var range = ((Worksheet)context.RunningApp.Sh).Range[selected];
            range.Select();
            ((ExcelAppContextArgs)context.RunningApp).Cell = range.Cells[1];
            return context;
        }

        [Fact]
        public async Task VerticalAnalysisOfATotalCellPutsTheSharesBesideItsPrecedents()
        {
            using (var run = new BackendRun())
            {
                var context = AnalysisCall(run, "E4");
                var sheet = (Worksheet)context.RunningApp.Sh;
                sheet.Range["B2"].Value2 = 10.0;
                sheet.Range["B3"].Value2 = 30.0;
                sheet.Range["C2"].Value2 = "Note";
                sheet.Range["E4"].Formula = "=SUM(B2:B3)";

                await Build(run, context).OnRibbonClick(new Hosts.Control { Id = "vertical_analysis_abs" });

                // E4's precedents B2:B3 total 40 (10 + 30), so B2's share is written as
                // =ABS(10/40) in a column added at C, which pushes the note from C2 to D2.
                Assert.Equal("=ABS(10/40)", (string)sheet.Range["C2"].Formula);
                Assert.Equal("Note", (string)sheet.Range["D2"].Value2);
            }
        }

        [Fact]
        public async Task VerticalAnalysisWritesItsFormulasWithAPointInADecimalCommaCulture()
        {
            // CurrentCulture is kept here and restored in finally, so a failing assertion cannot
            // leave de-DE on the thread for whatever runs next.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                using (var run = new BackendRun())
                {
                    // A range's top cell holds its total: it shows 100%, the cells below are its shares.
                    var context = AnalysisCall(run, "B2:B4");
                    var sheet = (Worksheet)context.RunningApp.Sh;
                    sheet.Range["B2"].Value2 = 40.0;
                    sheet.Range["B3"].Value2 = 10.5;
                    sheet.Range["B4"].Value2 = 29.5;

                    await Build(run, context).OnRibbonClick(new Hosts.Control { Id = "vertical_analysis_abs" });

                    // B2's 40 equals B3 + B4 (10.5 + 29.5), so the top cell's share is =1/1 and
                    // B4's is 29.5/40. The number is written with a point, where de-DE would write
                    // 29,5, because Excel's Formula property takes English notation.
                    Assert.Equal("=1/1", (string)sheet.Range["C2"].Formula);
                    Assert.Equal("=ABS(29.5/40)", (string)sheet.Range["C4"].Formula);
                }
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public async Task DrillDownListOnAMetricCellWithoutItsMetricTellsTheUserAndAddsNoSheet()
        {
            using (var run = new BackendRun())
            {
                // No widgets are given, so the metric named in the cell has no widget loaded for
                // it.
                var alerts = DrillSetup(run, new Widgets(), new Dictionary<string, WidgetResultList>());
                var context = run.Call();
                var book = (Workbook)context.RunningApp.Document;
                var cell = ((Worksheet)book.Worksheets[1]).Range["B2"];
                cell.Formula = "=DR.METRIC(Gross_Margin)";
                cell.Select();
                ((ExcelAppContextArgs)context.RunningApp).Cell = cell;

                await Build(run, context).OnRibbonClick(new Hosts.Control { Id = "drilldown_list" });

                // The verification matches only this message with these exact extra arguments, and
                // only once; a call with other arguments would not count.
                alerts.Verify(a => a.WarnMessage(DrillDownBase.UnloadedMetricCallsMessage, false, null, null, null), Times.Once);
                Assert.Equal(1, book.Worksheets.Count);
            }
        }
    }
}
