using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using AddinAPI;
using AddinAPI.API;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinManagers.Managers;
using AddinMenu.MenuHandlers;
using Microsoft.Office.Core;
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
        private sealed class Menu : MenuManager
        {
            public ICallContext Context;
            public override bool SupportsBeforeDo => true;
            public override ICallContext CurrentCallingContext(IRibbonControl control) => Context;
            public override ICallContext CallingContextFromDocument(object document) => null;
        }

        private sealed class Control : IRibbonControl
        {
            public string Id { get; set; }
            public string Tag { get; set; }
            public object Context => null;
        }

        private static Menu Build(BackendRun run, ICallContext context)
        {
            var addin = new Mock<IAddinManager>();
            addin.SetupProperty(a => a.LockUI);
            addin.Setup(a => a.UiContext).Returns(run.Ctrl.UI);
            var menu = new Menu { AddinManager = addin.Object, Ctrl = run.Ctrl, Context = context };
            menu.BuildMenuHandlers(new[] { typeof(MenuHandlerBase).Assembly });
            return menu;
        }

        private static JObject Run(BackendRun run, ICallContext context, string name, Dictionary<string, string> args = null)
        {
            var menu = Build(run, context);
            context.Agent = new AgentInvocationContext("r1", "test", "me", args, null);
            menu.TryGetHandler(name).Do(context).GetAwaiter().GetResult();
            return JObject.FromObject(context.Agent.Result);
        }

        [Fact]
        public void ListFunctionsPagesTheFunctionsTheBackendHolds()
        {
            using (var run = new BackendRun())
            {
                run.Ctrl.FunctionsAPI = new FunctionsAPI(run.App.Object, run.Ctrl);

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
                sheet.Range["B1"].Formula = "=A1*3";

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
                var template = (Worksheet)book.Worksheets.Add();
                template.Name = "Dr_Pivot_Template1";
                var menu = Build(run, context);

                await menu.OnRibbonClick(new Control { Id = "toggle_drill_down_favorites" });
                Assert.Equal(XlSheetVisibility.xlSheetVeryHidden, template.Visible);
                Assert.Equal(XlSheetVisibility.xlSheetVisible, ((Worksheet)book.Worksheets[2]).Visible);

                await menu.OnRibbonClick(new Control { Id = "toggle_drill_down_favorites" });
                Assert.Equal(XlSheetVisibility.xlSheetHidden, template.Visible);
            }
        }
    
        [Fact]
        public async Task AddRefreshTriggerNamesEachSelectedCellOnce()
        {
            using (var run = new BackendRun())
            {
                run.Ctrl.API = new Mock<IDRApi>().Object;
                var context = run.Call();
                var sheet = (Worksheet)((Workbook)context.RunningApp.Document).Worksheets[1];
                sheet.Range["B2"].Value2 = 1;
                sheet.Range["C2"].Value2 = 2;
                sheet.Range["B2:C2"].Select();
                var menu = Build(run, context);

                await menu.OnRibbonClick(new Control { Id = "add_to_refresh_trigger_menu" });
                await menu.OnRibbonClick(new Control { Id = "add_to_refresh_trigger_menu" });

                var names = ((Workbook)context.RunningApp.Document).Names.Cast<Name>().Select(n => n.Name).ToList();
                Assert.Equal(2, names.Count);
                Assert.All(names, n => Assert.StartsWith(RefreshTriggerNames.TriggerRefreshPrefix + "_", n));
            }
        }
    }
}
