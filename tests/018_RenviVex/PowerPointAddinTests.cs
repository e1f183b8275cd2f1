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
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { backend.Dispose(); desktopApp?.Kill(); };
            Host.WriteSession(backend.BaseAddress);
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(_ui = new WindowsFormsSynchronizationContext());
                Host.MakePresentation(App, "Start.pptx");
                Ribbon = Host.Load(App, out _, out Xml);
                ready.Set();
                System.Windows.Forms.Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            Wait(() => Ui(() => Ribbon.OnRibbonEnabled(Host.Control(Xml, "pp_refresh_all_slides_connect"))));
        }

        public static T Ui<T>(Func<T> f)
        {
            T result = default(T);
            _ui.Send(_ => result = f(), null);
            return result;
        }

        /// <summary>Presses the control on the UI thread and waits until done holds (at most 20 s).</summary>
        public static bool Press(string id, Func<bool> done)
        {
            Ui(() => { Ribbon.OnRibbonClick(Host.Control(Xml, id)); return 0; });
            return Wait(() => Ui(done));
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

    [Collection("PowerPoint add-in")]
    public class PowerPointAddinTests
    {
        [Fact]
        public void RibbonLoadsAndItsCommandsAreEnabledOnASavedPresentationWithASession()
        {
            Assert.Contains("id='pp_refresh_all_slides_connect'", Started.Xml);
            Assert.True(Started.Ui(() => Started.Ribbon.OnRibbonEnabled(Host.Control(Started.Xml, "pp_refresh_slide_connect"))));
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
