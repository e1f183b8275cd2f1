/*
 * Tests FilesManager.SubmitFile with every collaborator mocked in a ControlObjects and a mocked
 * call context whose RunningApp is a mocked app. In the first test a table template is still
 * scanning, so the user is asked first; the submit goes on only on "submit anyway". In the second,
 * a publish-flow submit with skipWidgets saves the file without ever setting the functions'
 * ReturnEmptyData. In the third, the upload succeeds but the reload that follows throws, and the
 * file record must still move off its old version GUID.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinManagers.Managers;
using ExcelExtensions.FeatureFlags;
using Moq;
using SyncInterfaces.Models;
using Xunit;

namespace Tests.AddinManagers
{
    public class FilesManagerTests
    {
        static FilesManagerTests() => global::DotNetUtils.LogHelper.InitLogger("Tests", System.IO.Path.GetTempPath());

        // While a table still scans, a submit asks first; only an explicit "submit anyway" goes on.
        [Theory]
        [InlineData("submitScanCancel", false)]
        [InlineData("submitScanAnyway", true)]
        public async Task SubmitFile_WhileATableScansGoesOnOnlyWhenTheUserSubmitsAnyway(string answer, bool goesOn)
        {
            // Turns on every feature flag, so the scan indication path runs; the finally block
            // resets the flags so other tests don't inherit them.
            ScanIndicationFeatureFlags.Initialize(name => true);
            try
            {
                var addin = new Mock<IAddinManager>();
                // Template "7" is at 40% and "8" is finished at 100. Only 7 is still scanning, so
                // the prompt carries templateId 7, progress 40 and a table count of 1.
                addin.SetupGet(a => a.TableTemplatesStatuses).Returns(new TableTemplatesStatuses
                {
                    ["7"] = new TableTemplateStatus { ScanProgress = 40 },
                    ["8"] = new TableTemplateStatus { ScanProgress = 100 }
                });
                using var backend = new Tests.AddinAPI.BackendRun();
                var desktop = backend.DesktopApp();
                // The queued string is the desktop app's answer to the confirmation dialog.
                desktop.Choices.Enqueue(answer);
                var alerts = new Mock<IAlertsManager>();
                var rm = new Mock<IResourceManager>();
                // Each resource lookup returns its own key, so the error below can be matched by
                // the key "NoFilesOpened".
                rm.Setup(r => r.GetString(It.IsAny<string>())).Returns<string>(n => n);
                var ctrl = new ControlObjects
                {
                    AddinManager = addin.Object, ExternalAppAPI = backend.Ctrl.ExternalAppAPI, Alerts = alerts.Object, RM = rm.Object,
                    TemplatesAPI = new Mock<ITemplatesAPI>().Object, DataStorage = new Mock<IDataStorage>().Object
                };
                var app = new Mock<IRunningAppContextArgs>();
                // An empty file name means no file is open, so a submit that goes on fails at the
                // open-file check.
                app.SetupGet(a => a.File).Returns("");
                var context = new Mock<ICallContext>();
                context.SetupGet(c => c.UITriggered).Returns(true);
                context.SetupGet(c => c.Cts).Returns(new CancellationTokenSource());
                context.SetupGet(c => c.RunningApp).Returns(app.Object);

                var result = await new FilesManager(ctrl).SubmitFile(context.Object, null, null, false, null, null, null);

                // Single also asserts that exactly one scan confirmation was sent to the desktop
                // app.
                var asked = desktop.Read.Single(c => c.Key == "open_submit_scan_confirmation").Value;
                // The result is false either way: refused, the submit stops; going on, it fails
                // for lack of a file.
                Assert.False(result.Success);
                Assert.Equal("7", (string)asked["templateId"]);
                Assert.Equal(40, (int)asked["progress"]);
                Assert.Equal(1, (int)asked["tables"]);
                // Going on, the submit reaches the open-file check (no file here); refused, it stops before it.
                alerts.Verify(a => a.ErrorMessage("NoFilesOpened", It.IsAny<bool>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>()), goesOn ? Times.Once() : Times.Never());
                // Neither answer reaches a save.
                app.Verify(a => a.Save(), Times.Never());
            }
            finally
            {
                ScanIndicationFeatureFlags.Initialize(null);
            }
        }

        // A workbook without data on submit: the publish flow's submit (skipWidgets) leaves the functions' values in the saved file.
        [Fact]
        public async Task SubmitFile_SkippingWidgetsSavesWithoutEmptyingTheFunctions()
        {
            var storage = new Mock<IDataStorage>();
            // Every document reports no data on submit, which is the case this test covers.
            storage.Setup(s => s.IsNoDataOnSubmit(It.IsAny<object>())).Returns(true);
            var wp = new Mock<IWidgetDataProvider>();
            // Versioned only for "Book.xlsx", the same name the app reports as its file.
            wp.Setup(w => w.IsVersioned("Book.xlsx")).Returns(true);
            var functions = new Mock<ICustomFunctions>();
            var rm = new Mock<IResourceManager>();
            var ctrl = new ControlObjects
            {
                AddinManager = new Mock<IAddinManager>().Object, WP = wp.Object, DataStorage = storage.Object, Functions = functions.Object,
                GlobalEventsPublisher = new Mock<IGlobalEventsPublisher>().Object, Alerts = new Mock<IAlertsManager>().Object, RM = rm.Object
            };
            var app = new Mock<IRunningAppContextArgs>();
            app.SetupGet(a => a.File).Returns("Book.xlsx");
            var context = new Mock<ICallContext>();
            context.SetupGet(c => c.Cts).Returns(new CancellationTokenSource());
            context.SetupGet(c => c.RunningApp).Returns(app.Object);
            context.SetupGet(c => c.File).Returns(new ManagedFileServerData(null));

            // All optional inputs are null; only skipWidgets is set.
            var result = await new FilesManager(ctrl).SubmitFile(context.Object, null, null, false, null, null, null, skipWidgets: true);

            app.Verify(a => a.Save(), Times.Once()); // the stand-in refuses the save: the submit ends there
            Assert.False(result.Success);
            // ReturnEmptyData is never set, to any value, so the saved file keeps the functions'
            // values.
            functions.VerifySet(f => f.ReturnEmptyData = It.IsAny<bool>(), Times.Never());
        }

        // The server took the new version, then reloading it fails: the workbook keeps the new version's GUID.
        [Fact]
        public async Task SubmitFile_AFailedReloadAfterTheUploadKeepsTheNewVersionGuid()
        {
            var wp = new Mock<IWidgetDataProvider>();
            wp.Setup(w => w.IsVersioned("Book.xlsx")).Returns(true);
            // The reload after the upload fails as a lost connection would.
            wp.Setup(w => w.LoadFileDataFromServer(It.IsAny<ICallContext>(), It.IsAny<AnalyticsData>())).ThrowsAsync(new System.Net.WebException("connection lost"));
            var api = new Mock<IDRApi>();
            api.Setup(a => a.UploadFile(It.IsAny<ICallContext>(), It.IsAny<string>(), It.IsAny<int>(), It.IsAny<string>(), It.IsAny<TagsValues>(), It.IsAny<bool>(),
                    It.IsAny<int?>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<AnalyticsData>(), It.IsAny<CancellationToken>()))
                .ReturnsAsync((new CreateDocumentResponse { document_version = new DocumentVersion { id = 2 } }, (DotNetUtils.MultiParamResultHttp)null));
            var ctrl = new ControlObjects
            {
                AddinManager = new Mock<IAddinManager>().Object, WP = wp.Object, API = api.Object, DataStorage = new Mock<IDataStorage>().Object,
                GlobalEventsPublisher = new Mock<IGlobalEventsPublisher>().Object, Alerts = new Mock<IAlertsManager>().Object, RM = new Mock<IResourceManager>().Object
            };
            var app = new Mock<IRunningAppContextArgs>();
            app.SetupGet(a => a.File).Returns("Book.xlsx");
            // A successful save lets the submit go on to the upload.
            app.Setup(a => a.Save()).Returns(true);
            // The record starts on version "g1", with "g0" as the previous version.
            var file = new ManagedFileServerData(null) { DocumentVersionGuid = "g1", PrevDocumentVersionGuid = "g0" };
            var context = new Mock<ICallContext>();
            context.SetupGet(c => c.Cts).Returns(new CancellationTokenSource());
            context.SetupGet(c => c.RunningApp).Returns(app.Object);
            context.SetupGet(c => c.File).Returns(file);

            await new FilesManager(ctrl).SubmitFile(context.Object, null, null, false, null, null, null);

            // Only a change away from "g1" is asserted: the upload's new version stays recorded
            // although the reload threw.
            Assert.NotEqual("g1", file.DocumentVersionGuid);
            app.Verify(a => a.Save(), Times.Once());
        }
    }
}
