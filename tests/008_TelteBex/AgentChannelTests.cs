using System;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace Tests.TelteBex
{
    /// <summary>
    /// The agent channel from the Excel add-in's start, with the desktop app's feature enable_addin_excel_agent on: an
    /// agent adds the __dr_agent sheet and types requests into its inbox; the answers come in the outbox and status.
    /// </summary>
    public class AgentChannelTests
    {
        [Fact]
        public void RequestTypedIntoTheInboxIsAnsweredDoneFromTheBackendAndOneNotJsonFailed() => WithAgentSheet((backend, app, cell) =>
        {
            UiThread.Context.Send(_ =>
            {
                ExcelHost.Host.Type(app, "__dr_agent!A2", "{\"requestId\":\"t1\",\"commandId\":\"agent.list_available_tables\",\"params\":{}}");
                ExcelHost.Host.Type(app, "__dr_agent!A3", "not json");
            }, null);

            Assert.True(ExcelAddinTests.Wait(() => cell("__dr_agent!C2") == "done" && cell("__dr_agent!C3") == "failed"));
            Assert.Contains("{\"id\":201,\"name\":\"Revenue by region\",\"templateId\":1,\"dimension\":\"Region\"}", cell("__dr_agent!B2"));
            Assert.Contains("Invalid JSON", cell("__dr_agent!B3"));
        });

        // Connected by the agent, the workbook is submitted and disconnected by it; the connection info names the backend.
        [Fact]
        public void AgentSubmitsAndDisconnectsTheWorkbookItConnected() => WithAgentSheet((backend, app, cell) =>
        {
            var row = 1;
            Func<string, string, string> ask = (command, parameters) =>
            {
                string answer;
                var watch = System.Diagnostics.Stopwatch.StartNew();
                do
                {
                    row++;
                    UiThread.Context.Send(_ => ExcelHost.Host.Type(app, "__dr_agent!A" + row,
                        "{\"requestId\":\"r" + row + "\",\"commandId\":\"" + command + "\",\"params\":{" + parameters + "}}"), null);
                    Assert.True(ExcelAddinTests.Wait(() => cell("__dr_agent!C" + row) == "done"));
                    answer = cell("__dr_agent!B" + row);
                    // While the add-in still loads the workbook it answers busy: asked again shortly, as the answer says.
                } while (answer.Contains("\"errorCode\":\"Busy\"") && watch.ElapsedMilliseconds < 20000 && Sleep(500));
                return answer;
            };
            Assert.Contains("\"connected\":true", ask("agent.connect_file", "\"documentName\":\"Start\""));
            Assert.Contains("\"success\":true", ask("agent.submit", ""));
            Assert.Contains("\"ok\":true", ask("agent.disconnect_file", ""));
            var info = ask("agent.get_connection_info", "");
            Assert.Contains("\"isRegisteredToFileBox\":false", info);
            Assert.Contains("\"host\":\"" + backend.BaseAddress + "\"", info);
        });

        // A dynamic range on a one-row list (D2) and formula row (E2, made by the agent): the backend's three regions
        // each get the formula moved to their own row and, calculated, that region's revenue of 2024-01.
        [Fact]
        public void AgentsDynamicRangeGivesEachRowItsOwnFormulaAndValue() => WithAgentSheet((backend, app, cell) =>
        {
            app.Recalculating += () => ExcelHost.Host.Recalculate(app); // Excel recalculates where the add-in asks
            UiThread.Context.Send(_ => ExcelHost.Host.Type(app, "__dr_agent!A2", "{\"requestId\":\"s1\",\"commandId\":\"agent.create_dynamic_range_schema\",\"params\":{\"name\":\"Regions\",\"templateId\":\"1\",\"fieldIds\":\"[\\\"1\\\"]\"}}"), null);
            Assert.True(ExcelAddinTests.Wait(() => cell("__dr_agent!C2") == "done"));
            UiThread.Context.Send(_ => ExcelHost.Host.Type(app, "__dr_agent!A3", "{\"requestId\":\"d1\",\"commandId\":\"create_dynamic_range\",\"params\":{\"dynamicRangeName\":\"Regions\",\"listRange\":\"Sheet1!D2\","
                + "\"formulaRange\":\"Sheet1!E2\",\"formulaFunctionName\":\"Revenue\",\"formulaDimensionField\":\"Month\",\"formulaDimensionValues\":\"2024-01\"}}"), null);
            Assert.True(ExcelAddinTests.Wait(() => cell("__dr_agent!C3") == "done"));

            const string expected = "East =@DR.GET(Revenue,\"[Region]\",$D2,\"[Month]\",E$1) 0 North =@DR.GET(Revenue,\"[Region]\",$D3,\"[Month]\",E$1) 2000 "
                + "South =@DR.GET(Revenue,\"[Region]\",$D4,\"[Month]\",E$1) 950";
            string rows = null;
            ExcelAddinTests.Wait(() =>
            {
                UiThread.Context.Send(_ => rows = string.Join(" ", new[] { 2, 3, 4 }.Select(r =>
                    $"{app.Range["Sheet1!D" + r].Value2} {app.Range["Sheet1!E" + r].Formula} {app.Range["Sheet1!E" + r].Value2}")), null);
                return rows == expected;
            });
            Assert.Equal(expected, rows);
        });

        // The backend fails the query on a dimension metric 301 lacks: the evaluation fails with its code, not a 0 of no data;
        // so does, once refreshed, a workbook cell of that call, from the failure the metric recorded for the cell's query.
        [Fact]
        public void AgentsEvaluationOfAQueryTheBackendFailedFailsWithItsCode()
        {
            var toggles = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "feature-toggles.txt");
            System.IO.File.WriteAllText(toggles, "excel_metric_functions\n");
            Environment.SetEnvironmentVariable("FEATURE_TOGGLES", toggles);
            try
            {
                WithAgentSheet((backend, app, cell, refreshed) =>
                {
                    UiThread.Context.Send(_ => ExcelHost.Host.Type(app, "__dr_agent!A2", "{\"requestId\":\"e1\",\"commandId\":\"agent.evaluate_drmetric\","
                        + "\"params\":{\"metricId\":\"301\",\"conditions\":\"{\\\"Nope\\\":\\\"x\\\"}\"}}"), null);
                    Assert.True(ExcelAddinTests.Wait(() => cell("__dr_agent!C2") == "done"));
                    Assert.Contains("\"errorCode\":\"INVALID_DIMENSION\"", cell("__dr_agent!B2"));

                    app.Recalculating += () => ExcelHost.Host.Recalculate(app);
                    UiThread.Context.Send(_ => ExcelHost.Host.Type(app, "__dr_agent!A3", "{\"requestId\":\"m1\",\"commandId\":\"agent.add_metric_by_id\",\"params\":{\"metricId\":301,\"registerOnly\":true}}"), null);
                    Assert.True(ExcelAddinTests.Wait(() => cell("__dr_agent!C3") == "done"));
                    UiThread.Context.Send(_ => app.Range["Sheet1!C2"].Formula = "=DR.METRIC(Average_revenue,\"Nope\",\"x\")", null);
                    Assert.True(refreshed());
                    UiThread.Context.Send(_ => ExcelHost.Host.Type(app, "__dr_agent!A4", "{\"requestId\":\"e2\",\"commandId\":\"agent.evaluate_drget\",\"params\":{\"sheetName\":\"Sheet1\",\"cellAddress\":\"C2\"}}"), null);
                    Assert.True(ExcelAddinTests.Wait(() => cell("__dr_agent!C4") == "done"));
                    Assert.Contains("\"error_code\":\"INVALID_DIMENSION\"", cell("__dr_agent!B4"));
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("FEATURE_TOGGLES", null);
            }
        }

        private static bool Sleep(int ms)
        {
            System.Threading.Thread.Sleep(ms);
            return true;
        }

        private static void WithAgentSheet(Action<Backend.BackendServer, ApplicationClass, Func<string, string>> then) =>
            WithAgentSheet((backend, app, cell, refreshed) => then(backend, app, cell));

        /// <summary>
        /// The add-in started with the agent feature and the agent's sheet added and laid out; then the test, which may
        /// press refresh (true once the refresh wrote its stamp).
        /// </summary>
        private static void WithAgentSheet(Action<Backend.BackendServer, ApplicationClass, Func<string, string>, Func<bool>> then)
        {
            Environment.SetEnvironmentVariable("ADDIN_FEATURES", "enable_addin_excel_agent");
            using (var backend = ExcelAddinTests.StartBackend())
            {
                var desktopApp = ExcelHost.Host.StartDesktopApp();
                global::TelteBex.RibbonControllerDr ribbon = null;
                try
                {
                    ribbon = ExcelAddinTests.Start(backend, out var app, out var book, out var xml);
                    Func<string, string> cell = address => { string v = null; UiThread.Context.Send(_ => v = Convert.ToString(app.Range[address].Value2), null); return v; };
                    UiThread.Context.Send(_ => ExcelHost.Host.AddSheet(book, "__dr_agent"), null);
                    // The listener lays the sheet out (its names) before it reads the inbox.
                    Assert.True(ExcelAddinTests.Wait(() => { var laid = false; UiThread.Context.Send(_ => { foreach (Name n in book.Names) laid |= n.Name == "dr_agent_inbox"; }, null); return laid; }));
                    // The opened workbook's load ends first: a command that a loading add-in refuses as busy would fail.
                    Assert.True(ExcelAddinTests.Wait(() => { var on = false; UiThread.Context.Send(_ => on = ribbon.OnRibbonEnabled(ExcelHost.Host.Control(app, xml, "refresh_ribbon")), null); return on; }));
                    then(backend, app, cell, () => ExcelAddinTests.Refreshed(book, id => UiThread.Context.Send(_ => ExcelHost.Host.Press(ribbon, xml, ExcelHost.Host.Control(app, xml, id)), null)));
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
    }
}
