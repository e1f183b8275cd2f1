/*
 * Adds MenuHandlerTests cases for publishing, scan status and filebox options. Two of them run
 * agent commands through Run with a parameter dictionary and read the JSON result, and one clicks
 * the scan status button. Real API objects (PublishObjectsAPI, DrAPI) talk to the BackendRun
 * server. The publish manager and external app are Moq mocks whose callbacks capture what the
 * handler passed, so the tests can check those values after the call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AddinAPI.API;
using AddinAPI.Urls;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.PublishRange;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using ExcelExtensions.FeatureFlags;
using Microsoft.Office.Interop.Excel;
using Moq;
using Tests.AddinAPI;
using Xunit;

namespace Tests.AddinMenu
{
    // Publish, options and agent handlers of AddinMenu, built by the menu manager and run on a
    // workbook of the Excel stand-in with the backend stand-in behind the API.
    public partial class MenuHandlerTests
    {
        [Fact]
        public void PublishToDashboardCreatesTheNamedDashboardAndPublishesTheSheetQualifiedRange()
        {
            using (var run = new BackendRun())
            {
                // A real PublishObjectsAPI on the run's app, so dashboard calls go to the backend
                // server.
                run.Ctrl.PublishObjectsAPI = new PublishObjectsAPI(run.App.Object, run.Ctrl, new PublishUrls("m"));
                PublishRangeParams sent = null;
                var publish = new Mock<IPublishRangeManager>();
                // No dashboards exist, so 'Board' has to be created.
                publish.Setup(p => p.GetDashboards(It.IsAny<ICallContext>(), null)).ReturnsAsync(new Dashboards());
                // The callback keeps the parameters sent, and the result carries widget id 42 and
                // its range name.
                publish.Setup(p => p.PublishRangeAndSubmit(It.IsAny<ICallContext>(), It.IsAny<IFileSubmitHandler>(), It.IsAny<PublishRangeParams>(), It.IsAny<AnalyticsData>()))
                    .Callback<ICallContext, IFileSubmitHandler, PublishRangeParams, AnalyticsData>((c, h, p, a) => sent = p)
                    .ReturnsAsync(new PublishRangeAndSubmitResult { Widget = new PublishItemWidget { WidgetIdRet = 42, NameRangeName = "dr_publish_1" } });
                run.Ctrl.PublishObjectData = publish.Object;
                var context = run.Call();
                var sheet = (Worksheet)((Workbook)context.RunningApp.Document).Worksheets[1];
                // The space in the sheet name makes the qualified address quote it.
                sheet.Name = "Q1 Sales";
                sheet.Range["A1"].Value2 = 5;

                // Runs the agent command with the range and dashboard name as parameters and reads
                // its JSON result.
                var result = Run(run, context, "publish_to_dashboard",
                    new Dictionary<string, string> { ["rangeAddress"] = "A1:B2", ["dashboardName"] = "Board" });

                // True because the empty dashboard list held no 'Board'.
                Assert.True((bool)result["dashboardCreated"]);
                // The publish goes to the dashboard id the result reports.
                Assert.Equal((int)result["dashboardId"], sent.DashboardId);
                Assert.Equal("Q1 Sales", sent.SheetName);
                Assert.Equal("book", sent.NewFileBoxParams.FileBoxName);
                // The address comes back qualified with the quoted sheet name.
                Assert.Equal("'Q1 Sales'!A1:B2", (string)result["address"]);
                Assert.Equal(42, (int)result["widgetId"]);
                // The published item is highlighted by the range name from the publish result.
                publish.Verify(p => p.HighlightPublishItem(context, "dr_publish_1"));
            }
        }

        [Fact]
        public async Task ScanStatusOpensTheScanProgressLeastAdvancedTableFirst()
        {
            using (var run = new BackendRun())
            {
                ScanProgressModel opened = null;
                // Mock.Of creates the external app mock, and Mock.Get then adds a callback that
                // keeps the model opened.
                run.Ctrl.ExternalAppAPI = Mock.Of<IExternalAppAPI>();
                Mock.Get(run.Ctrl.ExternalAppAPI).Setup(e => e.OpenScanProgress(It.IsAny<ScanProgressModel>())).Callback<ScanProgressModel>(m => opened = m);
                var context = run.Call();
                var menu = Build(run, context);
                // The menu's addin manager is a mock; it is given the run's app and three table
                // statuses.
                var addin = Mock.Get(menu.AddinManager);
                addin.Setup(a => a.AppContext).Returns(run.App.Object);
                addin.Setup(a => a.TableTemplatesStatuses).Returns(new TableTemplatesStatuses
                {
                    ["7"] = new TableTemplateStatus { Name = "Sales", ScanProgress = 80 },
                    ["3"] = new TableTemplateStatus { Name = "Costs", ScanProgress = 20 },
                    ["9"] = new TableTemplateStatus { Name = "Done", ScanProgress = 100 },
                });
                // The feature flags are static, so only 'scan_in_progress_indication' is turned
                // on, and the finally block resets them with null even if the click throws.
                ScanIndicationFeatureFlags.Initialize(flag => flag == "scan_in_progress_indication");
                try
                {
                    await menu.OnRibbonClick(new Hosts.Control { Id = "scan_status_ribbon" });
                }
                finally
                {
                    ScanIndicationFeatureFlags.Initialize(null);
                }

                // Tables are listed from least to most advanced, 20 before 80, and the one at 100
                // is left out.
                Assert.Equal(new[] { "3", "7" }, opened.Tables.Select(t => t.Id));
                // The details link is the first listed table's scan monitor page on the server's
                // base address.
                Assert.Equal(run.Server.BaseAddress + "templates/3/scan-monitor", opened.ViewDetailsUrl);
            }
        }

        [Fact]
        public void ListFileboxOptionsGivesTheBackendsFileboxesAndTagValues()
        {
            using (var run = new BackendRun())
            {
                // A real DrAPI, so the command's calls reach the backend server.
                run.Ctrl.API = new DrAPI(run.App.Object, run.Ctrl, new TableUrls("m"));
                // The server answers POST api/documents with one filebox.
                run.Server.Handle("POST", "api/documents", new System.Collections.Specialized.NameValueCollection(), "{\"name\":\"Budget 2024\"}");

                // The command runs without parameters.
                var result = Run(run, run.Call(), "agent.list_filebox_options");

                Assert.Equal("Budget 2024", (string)result["fileboxes"][0]["name"]);
                Assert.Equal("File Status", (string)result["tags"][0]["name"]); // the backend's tag configuration (data.json)
                // A tag's values come back as a list of strings.
                Assert.Equal(new[] { "Draft", "Final" }, result["tags"][0]["values"].Select(v => (string)v));
            }
        }
    }
}
