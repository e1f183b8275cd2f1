/*
 * Adds MenuHandlerTests cases that click options, export, roll-forward and submit buttons through
 * the menu Build returns, on a run's workbook. Every test here first calls Collaborators and then
 * swaps in the managers it checks, such as a files manager whose SubmitFile call is verified or
 * captured. Some tests fetch a handler without clicking or answer a form through a callback
 * registered before the click. Each run is disposed with using.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinInterfaces.Models.Widgets;
using AddinMenu.MenuHandlers.Options;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinManagers.Managers;
using Microsoft.Office.Interop.Excel;
using Moq;
using SyncInterfaces.Helpers;
using SyncInterfaces.Models;
using Talvezo.DotNet.ServerModels;
using Tests.AddinAPI;
using Xunit;

namespace Tests.AddinMenu
{
    // Options (unsupported functions, events log), export, roll-forward and submit handlers of AddinMenu, built by the menu manager and
    // clicked on a workbook of the Excel stand-in.
    public partial class MenuHandlerTests
    {
        /// <summary>
        /// Sets the API, data provider, resources and alerts to plain mocks and gives the data
        /// storage the container name the control toggle test uses for its sheet.
        /// </summary>
        private static void Collaborators(BackendRun run)
        {
            run.Ctrl.API = new Mock<IDRApi>().Object;
            run.Ctrl.WP = new Mock<IWidgetDataProvider>().Object;
            run.Ctrl.RM = new Mock<IResourceManager>().Object;
            run.Ctrl.Alerts = new Mock<IAlertsManager>().Object;
            // Mock.Of builds a mock whose StorageContainerName returns 'DR_Control'.
            run.Ctrl.DataStorage = Mock.Of<IDataStorage>(d => d.StorageContainerName == "DR_Control");
        }

        [Fact]
        public async Task DrControlShowsTheControlSheetAndHidesItAgain()
        {
            using (var run = new BackendRun())
            {
                Collaborators(run);
                var context = run.Call();
                var book = (Workbook)context.RunningApp.Document;
                // A very hidden sheet named after the storage container, which is the sheet the
                // toggle shows and hides.
                var control = (Worksheet)book.Worksheets.Add();
                control.Name = "DR_Control";
                control.Visible = XlSheetVisibility.xlSheetVeryHidden;
                ((Worksheet)book.Worksheets[2]).Activate();
                var menu = Build(run, context);

                // The first click makes the sheet visible and active.
                await menu.OnRibbonClick(new Hosts.Control { Id = "toggle_dr_control" });
                Assert.Equal(XlSheetVisibility.xlSheetVisible, control.Visible);
                Assert.Equal("DR_Control", ((Worksheet)book.ActiveSheet).Name);

                // The second click hides it again as very hidden, not just hidden.
                await menu.OnRibbonClick(new Hosts.Control { Id = "toggle_dr_control" });
                Assert.Equal(XlSheetVisibility.xlSheetVeryHidden, control.Visible);
            }
        }

        [Fact]
        public async Task ExportAsPdfWritesBesideTheWorkbookWithoutOverwritingAnEarlierPdf()
        {
            using (var run = new BackendRun())
            {
                Collaborators(run);
                // A fresh folder under the temp path, so no files from earlier runs are present.
                var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
                var context = run.Call();
                // The workbook's path puts the export into this folder.
                context.File.FilePath = Path.Combine(dir, "book.xlsx");
                // An existing book.pdf that the export must not overwrite.
                File.WriteAllText(Path.Combine(dir, "book.pdf"), "earlier");
                ((Worksheet)((Workbook)context.RunningApp.Document).Worksheets[1]).Range["A1"].Value2 = "Revenue";

                await Build(run, context).OnRibbonClick(new Hosts.Control { Id = "export_as_pdf" });

                Assert.Equal("earlier", File.ReadAllText(Path.Combine(dir, "book.pdf")));
                // Exactly one other PDF must exist; Single fails on none or on several.
                var exported = Directory.GetFiles(dir, "*.pdf").Single(f => Path.GetFileName(f) != "book.pdf");
                // The export holds the text of A1.
                Assert.Contains("Revenue", File.ReadAllText(exported));
                // Removes the folder after the checks.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void UnsupportedFunctionsNamesAFunctionOutsideTheSupportedListOnly()
        {
            using (var run = new BackendRun())
            {
                Collaborators(run);
                var context = run.Call();
                var sheet = (Worksheet)((Workbook)context.RunningApp.Document).Worksheets[1];
                // SUM is expected to pass the check and WEBSERVICE to be reported.
                sheet.Range["B2"].Formula = "=SUM(A1:A3)";
                sheet.Range["E2"].Formula = "=WEBSERVICE(\"x\")";

                // The handler is fetched without a click, so its check can be called directly and
                // its result read.
                var handler = (FindUnsupportedMethodsMenu)Build(run, context).TryGetHandler("unsupported_functions");

                // Only the function name comes back, without its arguments.
                Assert.Equal(new[] { "WEBSERVICE" }, handler.GetUnsupportedFunctions(context));
            }
        }

        [Fact]
        public async Task EventsLogListsTheFilesWidgetsByTheirLoadResult()
        {
            using (var run = new BackendRun())
            {
                Collaborators(run);
                var context = run.Call();
                // Widget 102 is marked as failed to load; 101 keeps its default load result.
                var failed = new Widget("book.xlsx", 102, 0, WidgetKind.Function);
                failed.LoadInfo.Success = false;
                // Both widgets belong to book.xlsx in the file widgets map.
                var widgets = new FileWidgets { ["book.xlsx"] = new Widgets(new[] { new Widget("book.xlsx", 101, 0, WidgetKind.Function), failed }) };
                // Mock.Get recovers the mock behind the provider set in Collaborators, so a setup
                // can be added to it.
                Mock.Get(run.Ctrl.WP).Setup(w => w.Widgets).Returns(widgets);
                List<string> rows = null;
                // Registers a callback for when the Events form shows. The callback reads each
                // row's third column and image index, sorts them, then closes the form.
                Tests.AddinErrorsManager.ErrorHandlersTests.Answer<Events>(form =>
                {
                    rows = ((ListView)form.Controls.Find("listViewEvents", true)[0]).Items.Cast<ListViewItem>()
                        .Select(i => i.SubItems[2].Text + ":" + i.ImageIndex).OrderBy(r => r).ToList();
                    form.Close();
                });

                await Build(run, context).OnRibbonClick(new Hosts.Control { Id = "events_log_ribbon" });

                // Widget 101 shows image 0 and the failed widget 102 shows image 1.
                Assert.Equal(new[] { "101:0", "102:1" }, rows);
            }
        }

        [Fact]
        public async Task RollForwardAddNamesTheSelectionWhichTheRollMovesToTheNextColumnAndSubmits()
        {
            using (var run = new BackendRun())
            {
                Collaborators(run);
                var files = new Mock<IFilesManager>();
                // Submission reports an unhandled failure; only the call itself is checked.
                files.Setup(f => f.SubmitFile(It.IsAny<ICallContext>(), It.IsAny<TagValuesResolver>(), null, false, null, It.IsAny<string>(), null, true, false))
                    .ReturnsAsync(SubmitFileResult.Fail(SubmitFailureReason.Unhandled, null));
                run.Ctrl.FilesManager = files.Object;
                // A real RollForwardManager on the run's controller.
                run.Ctrl.RollForwardManager = new RollForwardManager(run.Ctrl);
                var context = run.Call();
                var book = (Workbook)context.RunningApp.Document;
                var sheet = (Worksheet)book.Worksheets[1];
                // The formula has no cell references, so copying it one column right leaves it
                // unchanged.
                sheet.Range["B2"].Formula = "=1+2";
                sheet.Range["B2"].Select();
                var menu = Build(run, context);

                // Add names the selection; do rolls it forward.
                await menu.OnRibbonClick(new Hosts.Control { Id = "rollforward_add_ribbon" });
                await menu.OnRibbonClick(new Hosts.Control { Id = "rollforward_do_ribbon" });

                Assert.Equal("=1+2", (string)sheet.Range["C2"].Formula);
                // Exactly one workbook name carries the roll-forward prefix, and after the roll it
                // points at C2, one column right of B2.
                var name = book.Names.Cast<Name>().Single(n => n.Name.StartsWith(RollforwardNames.RollforwardPrefix));
                Assert.Equal("C2", name.RefersToRange.Address[false, false]);
                // The roll submits the file once.
                files.Verify(f => f.SubmitFile(It.IsAny<ICallContext>(), It.IsAny<TagValuesResolver>(), null, false, null, It.IsAny<string>(), null, true, false), Times.Once);
                // Tables and functions are refreshed after the roll, at least once.
                Mock.Get(run.Ctrl.WP).Verify(w => w.RefreshTablesAndFunctions(It.IsAny<ICallContext>(), null));
            }
        }
    
        [Fact]
        public async Task SubmitFinalSendsTheFileWithItsStatusTagSetToFinalAndTheOtherTagsKept()
        {
            using (var run = new BackendRun())
            {
                Collaborators(run);
                // Filled by the callback with the resolver the handler passes to SubmitFile.
                TagValuesResolver resolver = null;
                var files = new Mock<IFilesManager>();
                // The callback's nine parameters match SubmitFile's in order; only the resolver is
                // kept.
                files.Setup(f => f.SubmitFile(It.IsAny<ICallContext>(), It.IsAny<TagValuesResolver>(), null, false, null, It.IsAny<string>(), It.IsAny<AnalyticsData>(), true, false))
                    .Callback<ICallContext, TagValuesResolver, int?, bool, string, string, AnalyticsData, bool, bool>((c, r, v, a, p, s, d, b, w) => resolver = r)
                    .ReturnsAsync(SubmitFileResult.Fail(SubmitFailureReason.Unhandled, null));
                run.Ctrl.FilesManager = files.Object;
                var context = run.Call();

                await Build(run, context).OnRibbonClick(new Hosts.Control { Id = "submit_file_status_final" });

                // Runs the captured resolver on tags with a Draft status and a Region tag.
                var sent = resolver(new TagsValues { new TagValue { name = CommonTagNames.FILE_STATUS, value = "Draft" }, new TagValue { name = "Region", value = "EU" } });
                // The status becomes Final while Region stays EU.
                Assert.Equal("Final", sent.GetByName(CommonTagNames.FILE_STATUS).value);
                Assert.Equal("EU", sent.GetByName("Region").value);
            }
        }
    }
}
