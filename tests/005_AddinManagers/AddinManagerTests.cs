/*
 * Tests how the add-in managers keep per-file data. The first test stores one function widget with
 * accumulated data and dumps it. It reloads that data into a fresh Widgets to prove the dump
 * round-trips. It then clears the file's cache and data and checks that both the manager's widget
 * set and a second reload come back empty. The second test posts a document through the backend
 * run's REST client and links a file record to its ids. It then loads the file data from the
 * server and reads the document back from the record.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using Moq;
using SyncInterfaces.Interfaces;
using Talvezo.DotNet.ServerModels;
using Xunit;

namespace Tests.AddinManagers
{
    public class AddinManagerTests
    {
        /// <summary>
        /// The static constructor sets up the logger once for the class, before any test runs, with
        /// its output in the temp folder.
        /// </summary>
        static AddinManagerTests() => global::DotNetUtils.LogHelper.InitLogger("Tests", Path.GetTempPath());

        // Clearing a file's cache and data also empties the accumulated data its functions dumped on save,
        // so a later reload brings none of it back.
        [Fact]
        public async Task ClearAllCacheAndData_EmptiesTheDumpedAccumulatedData()
        {
            var app = new Mock<IAppContext>();
            // A fresh folder per run ("p7-" plus 32 hex digits) means a reload can only find data
            // that this test dumped.
            app.SetupGet(a => a.AppStoragePath).Returns(Path.Combine(Path.GetTempPath(), "p7-" + Guid.NewGuid().ToString("N")));
            var ui = new Mock<IUIContext>();
            // SetupProperty turns the property into a stored, settable value whose initial value
            // is this context.
            ui.SetupProperty(u => u.SynchronizationContext, new SynchronizationContext());
            var manager = new global::TelteBex.ExcelAddinManager(app.Object, ui.Object, new Microsoft.Office.Interop.Excel.ApplicationClass());
            var ctrl = new ControlObjects { AppContext = app.Object, UI = ui.Object };
            manager.ControlObjects = ctrl;
            manager.DataErrorsAPI = new global::AddinAPI.API.DataErrorsAPI();
            // The context's path "book.xlsx" matches the widget's file, and Widgets.For(context)
            // picks the per-file widget set by it.
            var context = new CallContext(new ManagedFileServerData(null) { FilePath = "book.xlsx" }, ui.Object);

            // Each call builds an identical function with no data, so whatever a reload puts into
            // it must come from the dump.
            Widget NewFunction()
            {
                return new Widget("book.xlsx", "f1", WidgetKind.Function) { Config = new WidgetConfig { Key = "f1", NewFormula = true } };
            }
            var function = NewFunction();
            // One partition, "p1", holding a single key with the long value 5.
            function.FlatDataNew["p1"] = new FlatDataCaseSensitive { ["2024|Sales"] = 5L };
            manager.Widgets.For(context)[function.Key] = function;
            manager.Widgets.For(context).DumpAccumulatedData(ctrl);

            var reloaded = new Widgets(NewFunction());
            await reloaded.ReloadAccumulatedData(ctrl, context);
            // The value goes through Convert.ToInt64, so the check doesn't depend on which numeric
            // type the reload produces.
            Assert.Equal(5L, Convert.ToInt64(reloaded.FirstWidget().FlatDataNew["p1"]["2024|Sales"]));

            await manager.ClearAllCacheAndData(context, false);

            Assert.Empty(manager.Widgets.For(context));
            reloaded = new Widgets(NewFunction());
            await reloaded.ReloadAccumulatedData(ctrl, context);
            // A reload after the clear leaves the fresh function with no partitions at all.
            Assert.Empty(reloaded.FirstWidget().FlatDataNew);
        }
        // A file linked to a backend document gets that document's data loaded into its record.
        [Fact]
        public async Task LoadFileDataFromServer_LoadsTheLinkedDocument()
        {
            using (var run = new Tests.AddinAPI.BackendRun())
            {
                // Creates document 7, with version 9, on the backend so the later load has
                // something to find.
                run.App.Object.RestClient.Execute(new RestSharp.RestRequest("api/documents", RestSharp.Method.POST)
                    .AddJsonBody(new { name = "book.xlsx", document = new { id = 7, name = "book.xlsx" }, document_version = new { id = 9 } }));
                var manager = new global::RenviVex.PowerPointAddinManager(run.App.Object, run.Ctrl.UI, new Microsoft.Office.Interop.PowerPoint.ApplicationClass());
                run.App.SetupGet(a => a.LogPath).Returns(Path.GetTempPath());
                run.App.SetupGet(a => a.LogFileName).Returns("AddinManagerTests.log");
                run.App.SetupGet(a => a.AppStoragePath).Returns(Path.GetTempPath());
                global::AddinAPI.AddinUtils.AppContext = run.App.Object;
                manager.Init();
                var data = manager.GetOrCreateServerData("book.xlsx");
                // The record's GUIDs are the posted ids written as strings, "7" and "9".
                data.DocumentGuid = "7";
                data.DocumentVersionGuid = "9";

                var loaded = await manager.LoadFileDataFromServer(run.Call(), null);

                Assert.True(loaded.Success);
                // The record now holds the loaded document, whose id is 7.
                Assert.Equal(7, manager.TryGetServerData("book.xlsx").Document.id);
            }
        }
    }
}
