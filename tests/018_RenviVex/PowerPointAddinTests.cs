using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using ExcelExtensions.Presentation;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointExtensions.Common;
using PowerPointHost;
using RenviVex;
using Xunit;

namespace Tests.RenviVex
{
    /// <summary>
    /// The add-in started once as PowerPoint starts it (stubs/PowerPointHost; VSTO makes one ThisAddIn a process), on a
    /// UI thread of its own, against the backend stand-in in this process. Needs a display (xvfb-run).
    /// </summary>
    public static class Started
    {
        public static readonly ApplicationClass App = new ApplicationClass();
        public static RibbonController Ribbon;
        public static string Xml;
        public static string Backend;
        private static SynchronizationContext _ui;

        static Started()
        {
            global::DotNetUtils.LogHelper.InitLogger("Tests", Path.GetTempPath());
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var backend = new Backend.BackendServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            backend.Start();
            var desktopApp = Host.StartDesktopApp();
            StartedEnd.Stop = () => { backend.Dispose(); desktopApp?.Kill(); };
            Host.WriteSession(Backend = backend.BaseAddress);
            // the add-in runs on the test run's UI thread (UiThread), as on PowerPoint's
            var app = App;
            RibbonController ribbon = null;
            string xml = null;
            UiThread.Context.Send(_ =>
            {
                Host.MakeMainWindow(app);
                Host.MakePresentation(app, "Start.pptx");
                ribbon = Host.Load(app, out var _, out xml);
            }, null);
            _ui = UiThread.Context;
            Ribbon = ribbon;
            Xml = xml;
            var control = Host.Control(xml, "pp_refresh_all_slides_connect");
            Wait(() => Ui(() => ribbon.OnRibbonEnabled(control)));
        }

        public static T Ui<T>(Func<T> f)
        {
            T result = default(T);
            _ui.Send(_ => result = f(), null);
            return result;
        }

        /// <summary>
        /// Presses the control on the UI thread once it is enabled (no operation running, no file loading: a click
        /// before that is ignored), waits until done holds and the operation has ended (at most 20 s each).
        /// </summary>
        public static bool Press(string id, Func<bool> done)
        {
            var control = Host.Control(Xml, id);
            Wait(() => Ui(() => Ribbon.OnRibbonEnabled(control)));
            Ui(() => { Ribbon.OnRibbonClick(control); return 0; });
            return Wait(() => Ui(done)) && Wait(() => Ui(() => Ribbon.OnRibbonEnabled(control)));
        }

        public static bool Wait(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 20000) Thread.Sleep(50);
            return done();
        }

        public static Presentation NewPresentation(string name) => Ui(() => Host.MakePresentation(App, name));
        public static string Picture(Shape shape) => ((FillObject)shape.Fill).Picture;
    }

    /// <summary>Ends the backend and desktop-app stand-ins Started started, once the collection's tests are done.</summary>
    public class StartedEnd : IDisposable
    {
        public static Action Stop;
        public void Dispose() => Stop?.Invoke();
    }

    [CollectionDefinition("PowerPoint add-in")]
    public class PowerPointAddinCollection : ICollectionFixture<StartedEnd> { }

    [Collection("PowerPoint add-in")]
    public class PowerPointAddinTests
    {
        [Fact]
        public void RibbonLoadsAndItsCommandsAreEnabledOnASavedPresentationWithASession()
        {
            Assert.Contains("id='pp_refresh_all_slides_connect'", Started.Xml);
            Assert.True(Started.Ui(() => Started.Ribbon.OnRibbonEnabled(Host.Control(Started.Xml, "pp_refresh_slide_connect"))));
        }

        /// <summary>
        /// What PowerPoint would show (the getVisible of a control and of each group above it): refresh and import for a
        /// signed-in user, and for a dr_connect_customer user (the desktop app's features at sign-in) their Connect groups.
        /// </summary>
        [Fact]
        public void RibbonShowsRefreshAndImportInTheirGroupsAndTheConnectGroupsToAConnectUser()
        {
            Func<string, bool> shown = id => Started.Ui(() => Host.Visibility(Started.Ribbon, Started.Xml, id).All(v => v.Visible));
            Assert.True(Started.Wait(() => shown("pp_refresh_all_slides") && shown("import_widget_pp")));
            Assert.False(shown("pp_import_widget_connect"));
            try
            {
                Environment.SetEnvironmentVariable("ADDIN_FEATURES", "dr_connect_customer");
                Host.WriteSession(Started.Backend);
                Assert.True(Started.Wait(() => shown("pp_refresh_all_slides_connect") && shown("pp_import_widget_connect") && !shown("pp_refresh_all_slides")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ADDIN_FEATURES", null);
                Host.WriteSession(Started.Backend);
                Started.Wait(() => shown("pp_refresh_all_slides"));
            }
        }

        /// <summary>
        /// A connected, filtered presentation saved and opened again (a copy: no file data of its path is held yet) is
        /// connected and filtered from its open on: its document properties and custom XML parts were saved, and the
        /// open handling read the opened presentation. Connected, its dimension tag (Region, at its first value) shows on
        /// dimension_1, whose index is the control's tag.
        /// </summary>
        [Fact]
        public void AReopenedSavedPresentationKeepsItsProcessAndFilter()
        {
            var pres = Started.NewPresentation("Reopened.pptx");
            Func<string, Presentation> reopen = file => Started.Ui(() =>
            {
                pres.Save();
                pres.Close();
                if (file != pres.FullName) File.Copy(pres.FullName, file, true);
                return Started.App.Presentations.Open(file);
            });
            Func<string, string> label = id => Started.Ui(() => Started.Ribbon.OnRibbonGetLabel(Host.Control(Started.Xml, id)));
            pres = reopen(pres.FullName); // opened once the add-in has started, as PowerPoint opens it
            using (new Hosts.DesktopApp(global::AddinAPI.AddinUtils.AppContext.AppStoragePath, Started.Backend) { Timeout = TimeSpan.FromSeconds(30) })
            {
                Assert.True(Started.Wait(() => Started.Ui(() => Started.Ribbon.OnRibbonEnabled(Host.Control(Started.Xml, "connect_file_pp")))));
                Started.Ui(() => { Started.Ribbon.OnRibbonClick(Host.Control(Started.Xml, "connect_file_pp")); return 0; }); // once connected, it is disabled
                Assert.True(Started.Wait(() => label("process_name") == "PROCESS: Reopened" && label("dimension_1") == "Region: North"));
                Assert.True(Started.Press("add_global_filter_pp", () => label("filter_1") == "Region"));
            }
            reopen(Path.Combine(pres.Path, "Reopened copy.pptx"));
            Assert.True(Started.Wait(() => label("process_name") == "PROCESS: Reopened" && label("filter_1") == "Region"));
        }

        [Fact]
        public void DocumentSettingsAreKeptInThePresentationAndOnlyOncePerName()
        {
            var pres = Started.NewPresentation("Storage.pptx");
            var storage = new DataStoragePowerPoint(new PresentationCustomPartsHandler());
            Started.Ui(() =>
            {
                storage.SetPublishCompressImages(pres, true);
                storage.SetPublishCompressImages(pres, false);
                storage.SetDatePickerSettings(pres, new Talvezo.DotNet.Models.DatePickerSettings { Format = "MMM yyyy" });
                return 0;
            });
            Assert.False(storage.IsPublishCompressImages(pres));
            Assert.Equal("MMM yyyy", storage.GetDatePickerSettings(pres).Format);
            Assert.Equal(2, pres.CustomXMLParts.Count);
        }
    }
}
