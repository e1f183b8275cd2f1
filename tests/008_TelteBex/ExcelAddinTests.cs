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

        [Fact]
        public void AddedFunctionCalledFromItsCellGivesTheBackendsTotal() => WithAddedFunction((app, book, ribbon) => { });

        [Fact]
        public void DeletingTheSheetOfAFunctionDropsItsData() => WithAddedFunction((app, book, ribbon) =>
        {
            Worksheet first = null, other = null;
            UiThread.Context.Send(_ => { first = (Worksheet)book.ActiveSheet; other = (Worksheet)book.Worksheets.Add(After: first); }, null);
            Func<object> total = () => { object v = null; UiThread.Context.Send(_ => v = ExcelHost.Host.Calculate(app, other.Name + "!A1=DR.GET(Revenue)"), null); return v; };
            Assert.Equal(6950.0, total());
            // The sheet the add-in wrote the function on goes: the function's data goes with it.
            UiThread.Context.Send(_ => first.Delete(), null);
            Assert.NotEqual(6950.0, total());
        });

        [Fact]
        public void MissingFunctionCardAddsBackTheFunctionItsErrorCellCalls() => WithAddedFunction((app, book, ribbon) =>
        {
            // The user deletes the function's name: Excel gives its DR.GET cell an error, which the cell keeps.
            var menu = (global::TelteBex.ExcelMenuManager)typeof(global::TelteBex.RibbonControllerDr)
                .GetField("_menuManager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ribbon);
            Func<object> b2 = () => { object v = null; UiThread.Context.Send(_ => { ExcelHost.Host.Recalculate(app); v = ((Worksheet)book.Worksheets["Sheet1"]).Range["B2"].Value2; }, null); return v; };
            UiThread.Context.Send(_ => book.Names.Item("Revenue").Delete(), null);
            Assert.NotEqual(6950.0, b2());

            // The errors pane resolves the card: the rescan finds the error cell's function, the user adds it in the window.
            var card = new global::AddinInterfaces.Models.Errors.DataError(global::AddinInterfaces.Models.Errors.DataErrorType.MissingFunction, book.FullName, "Revenue")
            { Resolver = menu.Ctrl.DataErrorsTester.GetByName("MissingFunction") };
            Tests.AddinErrorsManager.ErrorHandlersTests.Answer<global::AddinMenu.MenuHandlers.WidgetViewer>(viewer =>
                Tests.AddinErrorsManager.ErrorHandlersTests.Descendants(viewer).OfType<System.Windows.Forms.Button>().Single(b => b.Text == "Add").PerformClick());
            System.Threading.Tasks.Task<global::AddinInterfaces.Models.Errors.ErrorTestResult> resolved = null;
            UiThread.Context.Send(_ => resolved = new global::AddinExcelMenu.MenuHandlers.Errors.Services.ErrorsHandler(menu.Ctrl)
                .DoMissingFunctionsOperation(menu.CurrentCallingContext(ExcelHost.Host.Control(app, "", "refresh_ribbon")), card), null);
            Assert.True(Wait(() => resolved.IsCompleted) && resolved.Result.Success);
            Assert.True(Wait(() => Equals(b2(), 6950.0)));
        });

        /// <summary>
        /// The add-in started, the user adding a function through the desktop app (which picks the backend's first
        /// function, Revenue) between two refreshes; Excel calls each DR.GET cell with that cell as the caller, which
        /// gives Revenue summed over the stand-in's rows. Then the rest of the test.
        /// </summary>
        private static void WithAddedFunction(Action<ApplicationClass, Workbook, global::TelteBex.RibbonControllerDr> then)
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
                    then(app, book, ribbon);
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
