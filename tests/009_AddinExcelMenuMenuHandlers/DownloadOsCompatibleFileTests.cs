/*
 * Runs the "download_os_compatible_file" menu command on a workbook whose storage reports a Mac
 * saving platform. A backend run holds a document and a version, both created by direct POSTs. The
 * mocked files manager's ConnectFile loads those ids into the call context's file, the
 * not-connected warning answers yes, and ShellRun reports success. The test then checks four
 * things: the connection event fired with true, the local file now holds the version's content,
 * exactly one Quarterly_*.xlsx backup sits in the SavedAs folder, and ShellRun was asked once to
 * open the quoted file path.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AddinAPI.API;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using Microsoft.Office.Interop.Excel;
using Moq;
using Newtonsoft.Json.Linq;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using Tests.AddinAPI;
using Xunit;

namespace Tests.AddinExcelMenu
{
    /// <summary>
    /// "download_os_compatible_file" on a workbook last saved on a Mac and not connected: the user connects it
    /// ("download_os_connect_file", found by name through the menu manager), then the connected version is
    /// downloaded from the backend stand-in over the local file, the open workbook backed up first.
    /// </summary>
    public class DownloadOsCompatibleFileTests
    {
        /// <summary>
        /// Calls the backend server's Handle directly with empty headers, decodes the response body
        /// as UTF-8 JSON and returns its "id" as an int, which the next POST path and the connect
        /// callback use.
        /// </summary>
        private static int Post(BackendRun backend, string path, string body) =>
            (int)JObject.Parse(Encoding.UTF8.GetString(backend.Server.Handle("POST", path, new NameValueCollection(), body).Body))["id"];

        [Fact]
        public async Task AMacFileIsConnectedThenReplacedByItsWindowsVersion()
        {
            using (var backend = new BackendRun())
            {
                var run = new ExcelMenuRun();
                // One fresh temp folder serves as both the workbook's folder and the app storage
                // path, so the SavedAs backup folder is created inside it and nothing from other
                // runs is counted.
                var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
                run.Host.File = Path.Combine(dir, "Quarterly.xlsx");
                // This text is what the download has to overwrite; the final check expects the
                // file to hold "windows copy" instead.
                File.WriteAllText(run.Host.File, "mac copy");
                ((Application)run.Host.App).Workbooks.Add();
                var doc = Post(backend, "/api/documents", "{\"name\":\"Quarterly.xlsx\"}");
                // The version's content is the base64 of the UTF-8 bytes of "windows copy", the
                // exact text the file must hold after the download.
                var version = Post(backend, $"/api/documents/{doc}/versions", "{\"content\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("windows copy")) + "\"}");

                var app = new Mock<IAppContext>();
                app.Setup(a => a.AppStoragePath).Returns(dir);
                app.Setup(a => a.SavedAsFolderName).Returns("SavedAs");
                run.Addin.Setup(a => a.AppContext).Returns(app.Object);
                run.Ctrl.API = new DrAPI(backend.App.Object, backend.Ctrl, new global::AddinAPI.Urls.TableUrls("m"));
                run.Ctrl.MenuManager = run.Menu;
                var files = new Mock<IFilesManager>();
                run.Ctrl.FilesManager = files.Object;
                // The setup matches only a null second argument; its callback fills the file's
                // document and version ids from a CreateDocumentResponse, so the command finds the
                // posted version once connected.
                files.Setup(f => f.ConnectFile(It.IsAny<ICallContext>(), null, It.IsAny<AnalyticsData>()))
                     .Callback<ICallContext, string, AnalyticsData>((c, p, a) => c.File.LoadFromDocumentResponse(
                         new CreateDocumentResponse { document = new Document { id = doc }, document_version = new DocumentVersion { id = version } }))
                     .ReturnsAsync(true);
                var processes = new Mock<IProcessManager>();
                processes.Setup(p => p.ShellRun(It.IsAny<string>(), It.IsAny<string>(), true, false, null)).Returns(true);
                run.Ctrl.ProcessManager = processes.Object;
                // The "Mac" platform together with the unconnected file leads to the
                // FileNotConnectedAndNotWinCompatible warning; returning true answers it as if the
                // connect button were pressed.
                run.Storage.Setup(s => s.GetSavingPlatform(It.IsAny<object>())).Returns("Mac");
                run.Alerts.Setup(a => a.WarnMessage("FileNotConnectedAndNotWinCompatible", true, "ConnectBtn", null, null)).Returns(true);
                // Holds the last value raised by AfterFileConnectionChanged; it stays false if the
                // event never fires.
                var connected = false;
                ((IGlobalEventsSubscriber)run.Ctrl.GlobalEvents).AfterFileConnectionChanged += (c, on) => connected = on;

                await run.Click("download_os_compatible_file");

                Assert.True(connected);
                Assert.Equal("windows copy", File.ReadAllText(run.Host.File));
                Assert.Single(Directory.GetFiles(Path.Combine(dir, "SavedAs"), "Quarterly_*.xlsx"));
                // The path reaches ShellRun wrapped in double quotes, so a folder name with spaces
                // stays one argument.
                processes.Verify(p => p.ShellRun(It.IsAny<string>(), "\"" + run.Host.File + "\"", true, false, null), Times.Once);
            }
        }
    }
}
