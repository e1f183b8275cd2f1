using System;
using System.Diagnostics;
using System.IO;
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
            global::DotNetUtils.LogHelper.InitLogger("Tests", Path.GetTempPath());
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (var backend = new Backend.BackendServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")))
            {
                backend.Start();
                var desktopApp = ExcelHost.Host.StartDesktopApp();
                try
                {
                    ExcelHost.Host.WriteSession(backend.BaseAddress);
                    var app = new ApplicationClass();
                    string xml = null;
                    global::TelteBex.RibbonControllerDr ribbon = null;
                    Workbook book = null;
                    UiThread.Context.Send(_ =>
                    {
                        var saved = ExcelHost.Host.MakeWorkbook(app, "Start.xlsx");
                        var path = saved.FullName;
                        saved.Close(false);
                        ribbon = ExcelHost.Host.Load(app, out var _, out xml);
                        book = app.Workbooks.Open(path);
                    }, null);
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

        private static bool Wait(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 20000) Thread.Sleep(50);
            return done();
        }
    }
}
