using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.TelteBex
{
    /// <summary>
    /// Ribbon jobs that run through the desktop app's windows (stubs/Hosts/DesktopApp.cs answering as a user taking the
    /// first offer), from the Excel add-in's start as in ExcelAddinTests.
    /// </summary>
    public class DesktopAppDialogTests
    {
        // Connect: the connect window's new filebox, named after the file, is the backend's document with the workbook as
        // its first version, and the ribbon's process label names it. Period name: the tags window answers the document's
        // tags, and the workbook is submitted as a second version.
        [Fact]
        public void ConnectFromTheRibbonMakesTheDocumentAndPeriodNameSubmitsASecondVersion() => Run(null, (backend, press, label) =>
        {
            press("connect_file");
            Assert.True(ExcelAddinTests.Wait(() => label("process_name") == "PROCESS: Start"));
            var document = Get(backend, "api/documents").Single();
            Assert.Equal("Start", (string)document["name"]);
            Assert.Single(Versions(backend, document));

            press("period_name");
            Assert.True(ExcelAddinTests.Wait(() => Versions(backend, document).Length == 2));
        });

        // Get data: the builder's formula of the backend's first function is written in the selected cell and filled
        // (Revenue's total); refresh-connect's window answers refresh, and the workbook is refreshed.
        [Fact]
        public void GetDataWritesTheBuiltFormulaInTheSelectedCellAndRefreshConnectRefreshes() => Run("dr_connect_customer", (backend, press, label) =>
        {
            var app = (ApplicationClass)ExcelDna.Integration.ExcelDnaUtil.Application;
            press("get_data_connect");
            Func<string> formula = () => { string f = null; UiThread.Context.Send(_ => f = Convert.ToString(app.Range["Sheet1!B2"].Formula), null); return f; };
            Assert.True(ExcelAddinTests.Wait(() => formula() == "=DR.GET(Revenue)"));
            Assert.True(ExcelAddinTests.Wait(() => ExcelHost.Host.Calculated.TryGetValue("Sheet1!B2", out var v) && Equals(v, 6950.0)));

            Func<string> lastRefresh = () =>
            {
                string value = null;
                UiThread.Context.Send(_ => { foreach (Name n in app.ActiveWorkbook.Names) if (n.Name == "DR_LAST_REFRESH_ALL") value = Convert.ToString(n.RefersTo); }, null);
                return value;
            };
            var before = lastRefresh();
            Thread.Sleep(1100); // the stamp is a time: a refresh after this shows another one
            press("refresh_ribbon_connect");
            Assert.True(ExcelAddinTests.Wait(() => lastRefresh() != null && lastRefresh() != before));
        });

        // Dashboards window (modeless): the user selects the range while it is open, ticks the backend's dashboard and
        // publishes; the range stands on that dashboard as a widget of the document.
        [Fact]
        public void DashboardsWindowPublishesTheSelectedRangeToTheTickedDashboard() => Run(null, (backend, press, label) =>
        {
            press("connect_file");
            Assert.True(ExcelAddinTests.Wait(() => label("process_name") == "PROCESS: Start"));
            Hosts.Windows.Reply("select:Sheet1!A1:B4", "window:Sales overview,Publish to Dashboard");
            press("published_objects_dashboards");
            var document = (int)Get(backend, "api/documents").Single()["id"];
            Assert.True(ExcelAddinTests.Wait(() => Get(backend, "api/dashboards/widgets").Any(w => (int)w["dashboard_id"] == 601 && (int)w["published_item"]["doc_id"] == document)));
        });

        private static void Run(string features, Action<Backend.BackendServer, Action<string>, Func<string, string>> test)
        {
            Environment.SetEnvironmentVariable("ADDIN_FEATURES", features);
            using (var backend = ExcelAddinTests.StartBackend())
            using (var stop = new CancellationTokenSource())
            {
                var desktopApp = ExcelHost.Host.StartDesktopApp();
                global::TelteBex.RibbonControllerDr ribbon = null;
                try
                {
                    ribbon = ExcelAddinTests.Start(backend, out var app, out var book, out var xml);
                    app.Recalculating += () => ExcelHost.Host.Recalculate(app);
                    ExcelHost.Host.AnswerDesktopApp(stop, backend.BaseAddress);
                    ExcelHost.Host.Calculated.Clear();
                    test(backend,
                        id =>
                        {
                            // Pressed once enabled (the workbook loaded, the add-in idle), as a user does.
                            var control = ExcelHost.Host.Control(app, xml, id);
                            Assert.True(ExcelAddinTests.Wait(() => { var on = false; UiThread.Context.Send(_ => on = ribbon.OnRibbonEnabled(control), null); return on; }));
                            UiThread.Context.Send(_ => ExcelHost.Host.Press(ribbon, xml, control), null);
                        },
                        id => { string l = null; UiThread.Context.Send(_ => l = ribbon.OnRibbonGetLabel(ExcelHost.Host.Control(app, xml, id)), null); return l; });
                }
                finally
                {
                    stop.Cancel();
                    Array custom = new object[0];
                    UiThread.Context.Send(_ => ribbon?.OnBeginShutdown(ref custom), null);
                    desktopApp?.Kill();
                    Environment.SetEnvironmentVariable("ADDIN_FEATURES", null);
                }
            }
        }

        private static JArray Get(Backend.BackendServer backend, string path) =>
            JArray.Parse(Encoding.UTF8.GetString(backend.Handle("GET", path, new NameValueCollection(), "").Body));

        private static JToken[] Versions(Backend.BackendServer backend, JToken document) =>
            Get(backend, "api/documents/versions").Where(v => (int)v["parent_id"] == (int)document["id"]).ToArray();
    }
}
