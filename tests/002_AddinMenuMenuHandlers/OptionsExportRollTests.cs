using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinManagers.Managers;
using Microsoft.Office.Interop.Excel;
using Moq;
using SyncInterfaces.Helpers;
using SyncInterfaces.Models;
using Tests.AddinAPI;
using Xunit;

namespace Tests.AddinMenu
{
    // Options, export, roll-forward and submit handlers of AddinMenu, built by the menu manager and
    // clicked on a workbook of the Excel stand-in.
    public partial class MenuHandlerTests
    {
        private static void Collaborators(BackendRun run)
        {
            run.Ctrl.API = new Mock<IDRApi>().Object;
            run.Ctrl.WP = new Mock<IWidgetDataProvider>().Object;
            run.Ctrl.RM = new Mock<IResourceManager>().Object;
            run.Ctrl.Alerts = new Mock<IAlertsManager>().Object;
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
                var control = (Worksheet)book.Worksheets.Add();
                control.Name = "DR_Control";
                control.Visible = XlSheetVisibility.xlSheetVeryHidden;
                ((Worksheet)book.Worksheets[2]).Activate();
                var menu = Build(run, context);

                await menu.OnRibbonClick(new Hosts.Control { Id = "toggle_dr_control" });
                Assert.Equal(XlSheetVisibility.xlSheetVisible, control.Visible);
                Assert.Equal("DR_Control", ((Worksheet)book.ActiveSheet).Name);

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
                var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
                var context = run.Call();
                context.File.FilePath = Path.Combine(dir, "book.xlsx");
                File.WriteAllText(Path.Combine(dir, "book.pdf"), "earlier");
                ((Worksheet)((Workbook)context.RunningApp.Document).Worksheets[1]).Range["A1"].Value2 = "Revenue";

                await Build(run, context).OnRibbonClick(new Hosts.Control { Id = "export_as_pdf" });

                Assert.Equal("earlier", File.ReadAllText(Path.Combine(dir, "book.pdf")));
                var exported = Directory.GetFiles(dir, "*.pdf").Single(f => Path.GetFileName(f) != "book.pdf");
                Assert.Contains("Revenue", File.ReadAllText(exported));
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task RollForwardFillsTheNextColumnMovesTheNameAndSubmits()
        {
            using (var run = new BackendRun())
            {
                Collaborators(run);
                var files = new Mock<IFilesManager>();
                files.Setup(f => f.SubmitFile(It.IsAny<ICallContext>(), It.IsAny<TagValuesResolver>(), null, false, null, It.IsAny<string>(), null, true, false))
                    .ReturnsAsync(SubmitFileResult.Fail(SubmitFailureReason.Unhandled, null));
                run.Ctrl.FilesManager = files.Object;
                run.Ctrl.RollForwardManager = new RollForwardManager(run.Ctrl);
                var context = run.Call();
                var book = (Workbook)context.RunningApp.Document;
                var sheet = (Worksheet)book.Worksheets[1];
                sheet.Range["B2"].Formula = "=1+2";
                book.Names.Add(RollforwardNames.RollforwardPrefix + "1", sheet.Range["B2"]);

                await Build(run, context).OnRibbonClick(new Hosts.Control { Id = "rollforward_do_ribbon" });

                Assert.Equal("=1+2", (string)sheet.Range["C2"].Formula);
                Assert.Equal("C2", book.Names.Item(RollforwardNames.RollforwardPrefix + "1").RefersToRange.Address[false, false]);
                files.Verify(f => f.SubmitFile(It.IsAny<ICallContext>(), It.IsAny<TagValuesResolver>(), null, false, null, It.IsAny<string>(), null, true, false), Times.Once);
                Mock.Get(run.Ctrl.WP).Verify(w => w.RefreshTablesAndFunctions(It.IsAny<ICallContext>(), null));
            }
        }
    
        [Fact]
        public async Task SubmitFinalSendsTheFileWithItsStatusTagSetToFinalAndTheOtherTagsKept()
        {
            using (var run = new BackendRun())
            {
                Collaborators(run);
                TagValuesResolver resolver = null;
                var files = new Mock<IFilesManager>();
                files.Setup(f => f.SubmitFile(It.IsAny<ICallContext>(), It.IsAny<TagValuesResolver>(), null, false, null, It.IsAny<string>(), It.IsAny<AnalyticsData>(), true, false))
                    .Callback<ICallContext, TagValuesResolver, int?, bool, string, string, AnalyticsData, bool, bool>((c, r, v, a, p, s, d, b, w) => resolver = r)
                    .ReturnsAsync(SubmitFileResult.Fail(SubmitFailureReason.Unhandled, null));
                run.Ctrl.FilesManager = files.Object;
                var context = run.Call();

                await Build(run, context).OnRibbonClick(new Hosts.Control { Id = "submit_file_status_final" });

                var sent = resolver(new TagsValues { new TagValue { name = CommonTagNames.FILE_STATUS, value = "Draft" }, new TagValue { name = "Region", value = "EU" } });
                Assert.Equal("Final", sent.GetByName(CommonTagNames.FILE_STATUS).value);
                Assert.Equal("EU", sent.GetByName("Region").value);
            }
        }
    }
}
