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

        // The version label: connected, the workbook is its document's latest version; once another version of the document
        // is added on the backend, the poll makes it not the latest.
        [Fact]
        public void LatestNotLatestReadsTheVersionStateThePollKeeps() => Run(null, (backend, press, label) =>
        {
            press("connect_file");
            Assert.True(ExcelAddinTests.Wait(() => label("latest_not_latest") == "Latest version"));
            backend.Handle("POST", $"api/documents/{Get(backend, "api/documents").Single()["id"]}/versions", new NameValueCollection(), "{}");
            Assert.True(ExcelAddinTests.Wait(() => label("latest_not_latest") == "Not the latest version"));
        });

        // Dimension: the connected document's dimension tag (the backend's LIST tag Region, which the connect window sets to
        // its first value) shows on dimension_1, whose handler takes its index from the control's tag.
        [Fact]
        public void DimensionShowsTheConnectedDocumentsDimensionTag() => Run(null, (backend, press, label) =>
        {
            press("connect_file");
            Assert.True(ExcelAddinTests.Wait(() => label("dimension_1") == "Region: North"));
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

        // Gift and invite: each Connect button, labelled from its resource, opens its window in the desktop app.
        [Fact]
        public void GiftAndInviteOpenTheirDesktopAppWindows() => Run("dr_connect_customer", (backend, press, label) =>
        {
            Assert.Equal("Give Feedback", label("gift_connect"));
            press("gift_connect");
            Assert.True(ExcelAddinTests.Wait(() => Sent().StartsWith("open_gift_modal ")));
            Assert.Equal("Invite", label("invite_user_connect"));
            press("invite_user_connect");
            Assert.True(ExcelAddinTests.Wait(() => Sent().StartsWith("invite_user ")));
        });

        // Manage embedded ranges (Connect): the desktop app's management window is opened with the file's embedded ranges,
        // none at first, then the range the agent publishes on the connected file.
        [Fact]
        public void ManageEmbeddedRangesOpensTheDesktopAppsManagementWithThePublishedRange() => Run("dr_connect_customer,enable_addin_excel_agent", (backend, press, label) =>
        {
            var app = (ApplicationClass)ExcelDna.Integration.ExcelDnaUtil.Application;
            press("manage_embedded_ranges_connect");
            Assert.True(ExcelAddinTests.Wait(() => Sent().StartsWith("open_manage_embedded_ranges talvezo-delimiter {\"items\":[]")));

            UiThread.Context.Send(_ => ExcelHost.Host.AddSheet(app.ActiveWorkbook, "__dr_agent"), null);
            Assert.True(ExcelAddinTests.Wait(() => { var laid = false; UiThread.Context.Send(_ => { foreach (Name n in app.ActiveWorkbook.Names) laid |= n.Name == "dr_agent_inbox"; }, null); return laid; }));
            Func<string, string, bool> agent = (row, command) =>
            {
                UiThread.Context.Send(_ => ExcelHost.Host.Type(app, "__dr_agent!A" + row, command), null);
                return ExcelAddinTests.Wait(() => { object done = null; UiThread.Context.Send(_ => done = app.Range["__dr_agent!C" + row].Value2, null); return Equals(done, "done"); });
            };
            Assert.True(agent("2", "{\"requestId\":\"c1\",\"commandId\":\"agent.connect_file\",\"params\":{\"documentName\":\"Start\"}}"));
            Assert.True(agent("3", "{\"requestId\":\"p1\",\"commandId\":\"publish_to_dashboard\",\"params\":{\"sheetName\":\"Sheet1\",\"rangeAddress\":\"A1:B4\",\"dashboardName\":\"Board\"}}"));

            press("manage_embedded_ranges_connect");
            Assert.True(ExcelAddinTests.Wait(() => Sent().StartsWith("open_manage_embedded_ranges talvezo-delimiter {\"items\":[{\"range\":\"$A$1:$B$4\"")));
        });

        // Report dynamic settings: after the builder adds the backend's report, its window lists it; ticked and OK'd, the
        // report is stored as dynamic among the workbook's reports (dr_control).
        [Fact]
        public void ReportDynamicSettingsListsTheAddedReportAndStoresItsSetting() => Run(null, (backend, press, label) =>
        {
            var book = ((ApplicationClass)ExcelDna.Integration.ExcelDnaUtil.Application).ActiveWorkbook;
            press("report_builder_ribbon");
            Func<bool> added = () => { var has = false; UiThread.Context.Send(_ => { foreach (Name n in book.Names) has |= n.Name == "dr_report_501"; }, null); return has; };
            Assert.True(ExcelAddinTests.Wait(added));
            var shown = Hosts.Windows.Shown.Count;
            Hosts.Windows.Reply("window:Sales report (Sales report),OK");
            press("report_dynamic_settings_ribbon");
            Assert.Contains(Hosts.Windows.Shown.Skip(shown), w => w.Contains("ReportDynamicSettingsDlg") && w.Contains("[ ] Sales report (Sales report)"));
            Func<string> reports = () => { string v = null; UiThread.Context.Send(_ => v = Convert.ToString(((Worksheet)book.Worksheets["dr_control"]).Range["B308"].Value2), null); return v; };
            Assert.True(ExcelAddinTests.Wait(() => reports().Contains("\"Name\":\"Sales report\",\"IsDynamic\":true")));
        });

        /// <summary>The last command the add-in wrote for the desktop app, with its data.</summary>
        private static string Sent() => Hosts.DesktopApp.ReadShared(System.IO.Path.Combine(global::AddinAPI.AddinUtils.AppContext.AppStoragePath, global::AddinAPI.AddinUtils.AppContext.CommandsFile));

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

        // Dashboards window opened on a range selected before: it shows the range at once and publishes it.
        [Fact]
        public void DashboardsWindowPublishesTheRangeSelectedBeforeItOpens() => Run(null, (backend, press, label) =>
        {
            press("connect_file");
            Assert.True(ExcelAddinTests.Wait(() => label("process_name") == "PROCESS: Start"));
            UiThread.Context.Send(_ => Hosts.Windows.Select("Sheet1!A1:B4"), null);
            var shown = Hosts.Windows.Shown.Count;
            Hosts.Windows.Reply("window:Sales overview,Publish to Dashboard");
            press("published_objects_dashboards");
            Assert.True(ExcelAddinTests.Wait(() => Get(backend, "api/dashboards/widgets").Any(w => (int)w["dashboard_id"] == 601)));
            Assert.Contains(Hosts.Windows.Shown.Skip(shown), w => w.Contains("(DashboardSelector): Name: | New Widget | Range: | [Start.xlsx]Sheet1!A1:B4"));
        });

        // Manage Published Items: Change range points the published item's name at the range selected, on its sheet.
        [Fact]
        public void ManagePublishedItemsChangeRangeMovesTheItemToTheSelectedRange() => Run(null, (backend, press, label) =>
        {
            var book = ConnectAndPublish(backend, press, label);
            string name = null, to = null;
            UiThread.Context.Send(_ => { foreach (Name n in book.Names) if (n.Name.StartsWith("DR_PUBv2_")) (name, to) = (n.Name, Convert.ToString(n.RefersTo)); }, null);
            Hosts.Windows.Reply("select:Sheet1!A1:B3", $"window:{name} (range {to}),Change range");
            press("manage_published_objects");
            Assert.True(ExcelAddinTests.Wait(() => Hosts.Windows.Shown.Any(w => w.Contains($"{name} (range ='Sheet1'!$A$1:$B$3)"))));
        });

        // Highlight: the published range's marker on Sheet1 is removed three seconds later, though another sheet was
        // activated meanwhile.
        [Fact]
        public void HighlightMarkerLeavesThePublishedRangeAfterAnotherSheetIsActivated() => Run("highlight_addin_objects", (backend, press, label) =>
        {
            var book = ConnectAndPublish(backend, press, label);
            Func<int> markers = () => { var n = 0; UiThread.Context.Send(_ => n = ((Worksheet)book.Worksheets["Sheet1"]).Shapes.Count, null); return n; };
            Environment.SetEnvironmentVariable("PRESS_WAIT_MS", "500"); // the press returns within the three seconds
            try { press("highlight_objects"); }
            finally { Environment.SetEnvironmentVariable("PRESS_WAIT_MS", null); }
            Assert.True(ExcelAddinTests.Wait(() => markers() == 1));
            UiThread.Context.Send(_ => ExcelHost.Host.AddSheet(book, "Other"), null);
            Assert.True(ExcelAddinTests.Wait(() => markers() == 0));
        });

        // Connects the workbook and publishes Sheet1!A1:B4 to the Sales overview dashboard; answers the workbook.
        private static Workbook ConnectAndPublish(Backend.BackendServer backend, Action<string> press, Func<string, string> label)
        {
            var book = ((ApplicationClass)ExcelDna.Integration.ExcelDnaUtil.Application).ActiveWorkbook;
            press("connect_file");
            Assert.True(ExcelAddinTests.Wait(() => label("process_name") == "PROCESS: Start"));
            Hosts.Windows.Reply("select:Sheet1!A1:B4", "window:Sales overview,Publish to Dashboard");
            press("published_objects_dashboards");
            Assert.True(ExcelAddinTests.Wait(() => Get(backend, "api/dashboards/widgets").Any()));
            return book;
        }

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
