using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace Tests.TelteBex
{
    /// <summary>
    /// The Excel add-in started as Excel-DNA starts it (stubs/ExcelHost), on the test run's UI thread, against the
    /// backend stand-in in this process, with the saved workbook opened afterwards; the refresh button pressed.
    /// </summary>
    public class ExcelAddinTests
    {
        [Fact]
        public void RibbonIsBuiltAndRefreshClickRefreshesTheOpenWorkbook()
        {
            using (var backend = StartBackend())
            {
                var desktopApp = ExcelHost.Host.StartDesktopApp();
                try
                {
                    var ribbon = Start(backend, out var app, out var book, out var xml);
                    Assert.Contains("id='refresh_ribbon'", xml);

                    var control = ExcelHost.Host.Control(app, xml, "refresh_ribbon");
                    Func<bool> enabled = () => { var on = false; UiThread.Context.Send(_ => on = ribbon.OnRibbonEnabled(control), null); return on; };
                    Assert.True(Wait(enabled));
                    Func<string> lastRefresh = () =>
                    {
                        string value = null;
                        UiThread.Context.Send(_ => { foreach (Name n in book.Names) if (n.Name == "DR_LAST_REFRESH_ALL") value = Convert.ToString(n.RefersTo); }, null);
                        return value;
                    };
                    var before = lastRefresh();
                    Thread.Sleep(1100); // the stamp is a time: a refresh after this shows another one
                    UiThread.Context.Send(_ => ribbon.OnRibbonClick(control), null);
                    Assert.True(Wait(() => lastRefresh() != null && lastRefresh() != before));
                }
                finally
                {
                    desktopApp?.Kill();
                }
            }
        }

        /// <summary>
        /// What Excel would show (the getVisible of a control and of each group and menu above it): connect and refresh
        /// for a signed-in user, submit once the file is connected (here by the agent's command: the desktop app
        /// doesn't answer the connect window), and for a dr_connect_customer user the Connect groups instead.
        /// </summary>
        [Fact]
        public void RibbonShowsConnectSubmitAndRefreshInTheirGroupsAndTheConnectGroupsToAConnectUser()
        {
            Environment.SetEnvironmentVariable("ADDIN_FEATURES", "enable_addin_excel_agent");
            using (var backend = StartBackend())
            {
                var desktopApp = ExcelHost.Host.StartDesktopApp();
                global::TelteBex.RibbonControllerDr ribbon = null;
                try
                {
                    ribbon = Start(backend, out var app, out var book, out var xml);
                    Func<string, bool> shown = id => { var all = false; UiThread.Context.Send(_ => all = ExcelHost.Host.Visibility(ribbon, app, xml, id).All(v => v.Visible), null); return all; };
                    Assert.True(Wait(() => shown("connect_file") && shown("refresh_ribbon")));
                    Assert.False(shown("get_data_connect"));

                    UiThread.Context.Send(_ => ExcelHost.Host.AddSheet(book, "__dr_agent"), null);
                    Assert.True(Wait(() => { var laid = false; UiThread.Context.Send(_ => { foreach (Name n in book.Names) laid |= n.Name == "dr_agent_inbox"; }, null); return laid; }));
                    // connected once the file's load is done (before that the command answers busy)
                    Assert.True(Wait(() => { var on = false; UiThread.Context.Send(_ => on = ribbon.OnRibbonEnabled(ExcelHost.Host.Control(app, xml, "connect_file")), null); return on; }));
                    UiThread.Context.Send(_ => ExcelHost.Host.Type(app, "__dr_agent!A2", "{\"requestId\":\"c1\",\"commandId\":\"agent.connect_file\",\"params\":{\"documentName\":\"Start\"}}"), null);
                    Assert.True(Wait(() => shown("submit")));

                    Environment.SetEnvironmentVariable("ADDIN_FEATURES", "dr_connect_customer");
                    ExcelHost.Host.WriteSession(backend.BaseAddress);
                    Assert.True(Wait(() => shown("get_data_connect") && !shown("submit")));
                }
                finally
                {
                    Array custom = new object[0];
                    UiThread.Context.Send(_ => ribbon?.OnBeginShutdown(ref custom), null);
                    desktopApp?.Kill();
                    Environment.SetEnvironmentVariable("ADDIN_FEATURES", null);
                }
            }
        }

        [Fact]
        public void AddedFunctionCalledFromItsCellGivesTheBackendsTotal() => WithAddedFunction((app, book) => { });

        [Fact]
        public void DeletingTheSheetOfAFunctionDropsItsData() => WithAddedFunction((app, book) =>
        {
            Worksheet first = null, other = null;
            UiThread.Context.Send(_ => { first = (Worksheet)book.ActiveSheet; other = (Worksheet)book.Worksheets.Add(After: first); }, null);
            Func<object> total = () => { object v = null; UiThread.Context.Send(_ => v = ExcelHost.Host.Calculate(app, other.Name + "!A1=DR.GET(Revenue)"), null); return v; };
            Assert.Equal(6950.0, total());
            // The sheet the add-in wrote the function on goes: the function's data goes with it.
            UiThread.Context.Send(_ => first.Delete(), null);
            Assert.NotEqual(6950.0, total());
        });

        /// <summary>
        /// The add-in started, the user adding a function through the desktop app (which picks the backend's first
        /// function, Revenue) between two refreshes; Excel calls each DR.GET cell with that cell as the caller, which
        /// gives Revenue summed over the stand-in's rows. Then the rest of the test.
        /// </summary>
        private static void WithAddedFunction(Action<ApplicationClass, Workbook> then)
        {
            using (var backend = StartBackend())
            using (var stop = new CancellationTokenSource())
            {
                var desktopApp = ExcelHost.Host.StartDesktopApp();
                try
                {
                    var ribbon = Start(backend, out var app, out var book, out var xml);
                    app.Recalculating += () => ExcelHost.Host.Recalculate(app); // Excel recalculates where the add-in asks
                    ExcelHost.Host.AnswerDesktopApp(stop, backend.BaseAddress);
                    ExcelHost.Host.Calculated.Clear();
                    foreach (var id in new[] { "refresh_ribbon", "add_function_ribbon", "refresh_ribbon" })
                        UiThread.Context.Send(_ => ExcelHost.Host.Press(ribbon, xml, ExcelHost.Host.Control(app, xml, id)), null);
                    Assert.True(Wait(() =>
                    {
                        UiThread.Context.Send(_ => ExcelHost.Host.Recalculate(app), null);
                        return ExcelHost.Host.Calculated.Values.Contains(6950.0);
                    }));
                    then(app, book);
                }
                finally
                {
                    stop.Cancel();
                    desktopApp?.Kill();
                }
            }
        }

        internal static Backend.BackendServer StartBackend()
        {
            global::DotNetUtils.LogHelper.InitLogger("Tests", Path.GetTempPath());
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var backend = new Backend.BackendServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            backend.Start();
            return backend;
        }

        /// <summary>ExcelHost's steps on the UI thread: session, a saved workbook, the add-in loaded, the workbook opened.</summary>
        internal static global::TelteBex.RibbonControllerDr Start(Backend.BackendServer backend, out ApplicationClass app, out Workbook book, out string xml)
        {
            ExcelHost.Host.WriteSession(backend.BaseAddress);
            var excel = app = new ApplicationClass();
            string ribbonXml = null;
            global::TelteBex.RibbonControllerDr ribbon = null;
            Workbook opened = null;
            UiThread.Context.Send(_ =>
            {
                var saved = ExcelHost.Host.MakeWorkbook(excel, "Start.xlsx");
                var path = saved.FullName;
                saved.Close(false);
                ribbon = ExcelHost.Host.Load(excel, out var _, out ribbonXml);
                opened = excel.Workbooks.Open(path);
            }, null);
            book = opened;
            xml = ribbonXml;
            return ribbon;
        }

        internal static bool Wait(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 20000) Thread.Sleep(50);
            return done();
        }
    }
}
