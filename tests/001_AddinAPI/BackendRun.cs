using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AddinAPI.RunningAppContexts;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using Backend;
using DotNetUtils;
using Microsoft.Office.Interop.Excel;
using Moq;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;

namespace Tests.AddinAPI
{
    /// <summary>
    /// The backend stand-in on a free loopback port, and what the API classes are handed as the add-in
    /// would hand it: the application context (session, REST client, routes) and the control objects.
    /// </summary>
    public sealed class BackendRun : IDisposable
    {
        public readonly BackendServer Server;
        public readonly Mock<IAppContext> App = new Mock<IAppContext>();
        public readonly ControlObjects Ctrl = new ControlObjects();
        public readonly global::AddinAPI.API.DataErrorsAPI Errors = new global::AddinAPI.API.DataErrorsAPI();

        static BackendRun() => LogHelper.InitLogger("AddinAPITests", Path.GetTempPath());

        public BackendRun()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Server = new BackendServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            Server.Start();

            App.SetupGet(a => a.RestClient).Returns(new RestClientEx(Server.BaseAddress));
            App.SetupProperty(a => a.RequestSettings, new RestRequestSettings { RestRequestTraceFormat = "test-{0}" });
            App.SetupProperty(a => a.ConfigSettings, new ConfigSettings { SessionId = "s1", Host = Server.BaseAddress });
            App.SetupGet(a => a.Urls).Returns(new Urls("m", Server.BaseAddress));
            App.SetupGet(a => a.CacheDir).Returns(Path.GetTempPath());
            var ui = new Mock<IUIContext>();
            ui.SetupProperty(u => u.SynchronizationContext, new SynchronizationContext());
            Ctrl.UI = ui.Object;
            Ctrl.AppContext = App.Object;
            Ctrl.AddinManager = new Mock<IAddinManager>().Object;
            Ctrl.GlobalEvents = new Mock<IGlobalEventsSubscriber>().Object;
            Ctrl.DataErrorsTester = new Mock<IDataErrorsTester>().Object;
            Ctrl.GlobalEvents = new Mock<IGlobalEventsSubscriber>().Object;
            Ctrl.DataErrorsAPI = Errors;
            Errors.ControlObjects = Ctrl;
        }

        /// <summary>
        /// A call on a new workbook of the Excel stand-in, as the add-in starts one.
        /// </summary>
        public ICallContext Call() =>
            new CallContext(new ManagedFileServerData(null) { FilePath = "book.xlsx" }, Ctrl.UI) { RunningApp = Excel(), Cts = new CancellationTokenSource() };

        /// <summary>The running app of a new workbook of the Excel stand-in, on its first sheet.</summary>
        public static ExcelAppContextArgs Excel(string file = null)
        {
            var excel = new ApplicationClass();
            var args = new ExcelAppContextArgs(excel) { Document = excel.Workbooks.Add(), File = file };
            args.Sh = ((Workbook)args.Document).Worksheets[1];
            return args;
        }

        private Hosts.DesktopApp _desktop;
        private IAppContext _previous;

        /// <summary>
        /// The desktop app's stand-in (stubs/Hosts/DesktopApp.cs), answering from this backend the commands that the
        /// add-in's ExternalAppAPI (set in Ctrl) writes in a storage folder of this run's; AddinUtils.AppContext is
        /// this run's until it is disposed. A command the add-in waits on unanswered (or answered in a reply it does not
        /// read) for 30 s is closed, which ends the wait, and fails the test when the run is disposed.
        /// </summary>
        internal Hosts.DesktopApp DesktopApp()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "desktopapp-" + Guid.NewGuid().ToString("N"))).FullName;
            App.SetupGet(a => a.AppStoragePath).Returns(dir);
            App.SetupGet(a => a.CommandsFile).Returns("commands.txt");
            _previous = global::AddinAPI.AddinUtils.AppContext;
            global::AddinAPI.AddinUtils.AppContext = App.Object;
            Ctrl.ExternalAppAPI = new global::AddinAPI.API.ExternalAppAPI();
            return _desktop = new Hosts.DesktopApp(dir, Server.BaseAddress) { Timeout = TimeSpan.FromSeconds(30) };
        }

        public void Dispose()
        {
            if (_desktop != null)
            {
                _desktop.Dispose();
                global::AddinAPI.AddinUtils.AppContext = _previous;
            }
            Server.Dispose();
            Xunit.Assert.True(_desktop == null || _desktop.TimedOut.Count == 0, $"the desktop app's answer was waited on past the time-out: {string.Join(", ", _desktop?.TimedOut ?? new System.Collections.Generic.List<string>())}");
        }
    }
}
