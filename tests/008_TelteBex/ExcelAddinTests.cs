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
                    Func<string> lastRefresh = () => LastRefresh(book);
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

        /// <summary>The first poll (10 s after the start) brings the backend's latest release, newer than the add-in's version: upgrade_version shows.</summary>
        [Fact]
        public void UpgradeVersionShowsOnceThePollBringsANewerRelease()
        {
            using (var backend = StartBackend())
            {
                var desktopApp = ExcelHost.Host.StartDesktopApp();
                global::TelteBex.RibbonControllerDr ribbon = null;
                try
                {
                    ribbon = Start(backend, out var app, out _, out var xml);
                    Func<bool> shown = () => { var all = false; UiThread.Context.Send(_ => all = ExcelHost.Host.Visibility(ribbon, app, xml, "upgrade_version").All(v => v.Visible), null); return all; };
                    Assert.True(Wait(shown));
                }
                finally
                {
                    Array custom = new object[0];
                    UiThread.Context.Send(_ => ribbon?.OnBeginShutdown(ref custom), null);
                    desktopApp?.Kill();
                }
            }
        }

        [Fact]
        public void LoadTimerTicksOnUnchangedSessionFilesRaiseNoNewLogin()
        {
            using (var backend = StartBackend())
            {
                var desktopApp = ExcelHost.Host.StartDesktopApp();
                try
                {
                    Start(backend, out _, out _, out _);
                    Func<object> session = () => global::AddinAPI.AddinUtils.AppContext.ConfigSettings;
                    Assert.True(Wait(() => session() != null));
                    Thread.Sleep(2500); // the load timer's first tick (every 2 s) takes the session in
                    var first = session();
                    Thread.Sleep(4500);
                    // A login re-inits the application context with the session files' settings.
                    Assert.Same(first, session());
                }
                finally
                {
                    desktopApp?.Kill();
                }
            }
        }

        [Fact]
        public void AddedFunctionCalledFromItsCellGivesTheBackendsTotal() => WithAddedFunction((app, book, press) => { });

        // A function cell by the region in A2 (North): with South typed there, refreshing the cell as the selection
        // fetches South's total, and the list drill-down from it adds a sheet with South's rows.
        [Fact]
        public void SelectedFunctionCellRefreshesAndDrillsDownToItsRows() => WithAddedFunction((app, book, press) =>
        {
            Func<object> c3 = () => Recalculated(app, "Sheet1!C3");
            UiThread.Context.Send(_ => ExcelHost.Host.Calculate(app, "C3=DR.GET(Revenue,\"Region\",A2)"), null);
            press("refresh_ribbon");
            Assert.True(Wait(() => Equals(c3(), 3500.0)));
            UiThread.Context.Send(_ => { ExcelHost.Host.Type(app, "A2", "South"); app.Range["C3"].Select(); }, null);
            press("refresh_selected_cells_ribbon");
            Assert.Equal(2450.0, c3());

            press("drilldown_list");
            AssertDrilledRows(book, "South", 2450.0);
        });

        // DR.MONTH and DR.QUARTER give a span of two Excel dates: a function asked for one totals the rows of its months.
        [Fact]
        public void FunctionAskedForAPeriodTotalsItsMonths() => WithAddedFunction((app, book, press) =>
        {
            UiThread.Context.Send(_ => { ExcelHost.Host.Calculate(app, "C2=DR.GET(Revenue,\"Month\",DR.MONTH(\"1/15/2024\"))"); ExcelHost.Host.Calculate(app, "C3=DR.GET(Revenue,\"Month\",DR.QUARTER(\"2/15/2024\"))"); }, null);
            press("refresh_ribbon");
            Assert.True(Wait(() => Equals(Recalculated(app, "Sheet1!C2"), 2950.0) && Equals(Recalculated(app, "Sheet1!C3"), 6950.0)));
        });

        // A date list on the function (1 Jan 2024 picked): DR.FUNCTIONLISTDATE gives its Excel date, as DR.TABLELISTDATE gives a table list's.
        [Fact]
        public void FunctionListDateGivesTheDateListsExcelDate() => WithAddedFunction((app, book, press, ribbon) =>
        {
            var menu = Menu(ribbon);
            global::AddinInterfaces.Interfaces.ICallContext context = null;
            UiThread.Context.Send(_ => context = menu.CurrentCallingContext(ExcelHost.Host.Control(app, "", "refresh_ribbon")), null);
            var revenue = menu.Ctrl.WP.Widgets.For(context).GetFunctionByKey("101_0");
            var day = new global::AddinInterfaces.Models.TemplateField { Id = 3, Name = "Day", Type = "Date", TableId = 1 };
            revenue.CustomWidgetFilters.UpdateFilterValue(new global::AddinInterfaces.Models.Filters.FilterValues(revenue,
                new global::AddinInterfaces.Models.Filters.FunctionFilter(day, "Day", revenue.Key, true), new System.Collections.Generic.List<string> { "1704067200" }));
            object cell = null;
            UiThread.Context.Send(_ => cell = ExcelHost.Host.Calculate(app, "C2=DR.FUNCTIONLISTDATE(Revenue,3)"), null);
            Assert.Equal(45292, cell);
        });

        // DR.INCLUDE of a range gives its cells' values; an empty cell among them gives none.
        [Fact]
        public void IncludeOfARangeWithAnEmptyCellGivesTheOtherCellsValues()
        {
            var app = new ApplicationClass();
            app.Workbooks.Add();
            app.Range["A2"].Value2 = "North";
            app.Range["A4"].Value2 = "South";
            Assert.Equal(new object[] { "North", "South" }, ExcelHost.Host.Calculate(app, "C2=DR.INCLUDE(A2:A4)"));
        }

        // The drill-down sheet's rows (region, value), once the add-in has added it.
        // The value the host program last calculated for the cell, after a recalculation.
        private static object Recalculated(ApplicationClass app, string cell)
        {
            object v = null;
            UiThread.Context.Send(_ => { ExcelHost.Host.Recalculate(app); ExcelHost.Host.Calculated.TryGetValue(cell, out v); }, null);
            return v;
        }

        // The drill-down sheet's rows: three, all of the region, totalling its revenue.
        private static void AssertDrilledRows(Workbook book, string region, double total)
        {
            Func<Worksheet> drill = () => { Worksheet w = null; UiThread.Context.Send(_ => w = book.Worksheets.Cast<Worksheet>().FirstOrDefault(s => s.Name.StartsWith("Drill Down")), null); return w; };
            Assert.True(Wait(() => drill() != null));
            var sheet = drill();
            var rows = new System.Collections.Generic.List<(string, double)>();
            UiThread.Context.Send(_ =>
            {
                for (var r = 4; sheet.Range["B" + r].Value2 != null; r++)
                    rows.Add((Convert.ToString(sheet.Range["B" + r].Value2), Convert.ToDouble(sheet.Range["E" + r].Value2)));
            }, null);
            Assert.Equal(3, rows.Count);
            Assert.All(rows, row => Assert.Equal(region, row.Item1));
            Assert.Equal(total, rows.Sum(row => row.Item2));
        }

        [Fact]
        public void DeletingTheSheetOfAFunctionDropsItsData() => WithAddedFunction((app, book, press) =>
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
        public void FilterWindowsTickedValuesFilterTheFunction() => WithAddedFunction((app, book, press) =>
        {
            // The desktop app adds the backend's global filter (Region); the user ticks North in its window and presses OK.
            press("add_global_filter");
            Hosts.Windows.Reply("window:North,OK");
            press("filter_1");
            Func<bool> north = () => Equals(Recalculated(app, "Sheet1!B2"), 3500.0);
            Assert.True(Wait(north));
            // Opened again, the window lists every value with North ticked (its own selection narrows nothing); OK keeps North.
            var shown = Hosts.Windows.Shown.Count;
            Hosts.Windows.Reply("window:OK");
            press("filter_1");
            Assert.True(Wait(() => Hosts.Windows.Shown.Skip(shown).Any(w => w.Contains("items: [ ] East, [x] North, [ ] South"))));
            Assert.True(Refreshed(book, press) && north());
        });

        [Fact]
        public void UnsupportedFunctionsAlertReachesTheUser() => WithAddedFunction((app, book, press) =>
        {
            var shown = Hosts.Windows.Shown.Count;
            UiThread.Context.Send(_ => ((Worksheet)book.ActiveSheet).Range["E2"].Formula = "=WEBSERVICE(\"x\")", null);
            press("unsupported_functions");
            Assert.True(Wait(() => Hosts.Windows.Shown.Skip(shown).Any(w => w.Contains("MessageBoxForm") && w.Contains("Unsupported Functions Found!"))));
        });

        [Fact]
        public void AddedTableKeepsItsRowsThroughARefresh() => WithAddedFunction((app, book, press) =>
        {
            const string rows = "East 1000 North 3500 South 2450";
            // the desktop app picks the backend's first table (201, revenue by region), drawn on a new sheet "Table"
            press("manage_tables_ribbon");
            Assert.True(Wait(() => Table(book) == rows));
            // Excel names the new table's empty header cells (Column1, Column2), where the add-in finds its two columns
            string area = null;
            UiThread.Context.Send(_ => area = ((Worksheet)book.Worksheets["Table"]).ListObjects[1].Range.Address, null);
            Assert.Equal("$A$1:$B$4", area);
            Assert.True(Refreshed(book, press));
            Assert.Equal(rows, Table(book));
        });

        [Fact]
        public void TableFilterWindowListsTheFieldsValuesAndTheTickedOneFiltersTheTable() => WithAddedFunction((app, book, press, ribbon) =>
        {
            press("manage_tables_ribbon");
            Assert.True(Wait(() => Table(book) == "East 1000 North 3500 South 2450"));
            // What Manage Filters' Add does with the template's first field (Region) as a table filter shown on the ribbon.
            var menu = Menu(ribbon);
            global::AddinInterfaces.Interfaces.ICallContext context = null;
            UiThread.Context.Send(_ => context = menu.CurrentCallingContext(ExcelHost.Host.Control(app, "", "refresh_ribbon")), null);
            var template = menu.Ctrl.TemplatesAPI.GetSchemas(context).Result.dataTable.Single();
            var field = template.Fields.First();
            field.TableId = template.Id;
            UiThread.Context.Send(_ => context.File.AddRibbonFilter(context, new global::AddinInterfaces.Models.RibbonTableFilter(
                menu.Ctrl.TableFilters.AddOrReplaceFilter(context, new global::AddinInterfaces.Models.Filters.TableFilter(field, false), null), "Region", 0)), null);

            Hosts.Windows.Reply("window:North,OK");
            press("filter_1");
            Assert.True(Wait(() => Table(book) == "North 3500    "));
        });

        // The table's cell of North's revenue (its value column is the pivot the drill starts on): the list drill-down
        // adds a sheet with North's rows.
        [Fact]
        public void TableCellDrillsDownToItsRegionsRows() => WithAddedFunction((app, book, press) =>
        {
            press("manage_tables_ribbon");
            Assert.True(Wait(() => Table(book) == "East 1000 North 3500 South 2450"));
            UiThread.Context.Send(_ => ((Worksheet)book.Worksheets["Table"]).Range["B3"].Select(), null);
            press("drilldown_list_table_menu");
            AssertDrilledRows(book, "North", 3500.0);
        });

        // The graphical drill-down from North's function cell: the name its cells' format tests calls the hidden function
        // on the cell's address, which answers TRUE for the drilled cell and FALSE for another; analysis_off removes the cell's format.
        [Fact]
        public void VisualDrillDownsNameAnswersTrueForTheDrilledCellOnlyUntilAnalysisOff() => WithAddedFunction((app, book, press) =>
        {
            UiThread.Context.Send(_ => ExcelHost.Host.Calculate(app, "C2=DR.GET(Revenue,\"Region\",\"North\")"), null);
            press("refresh_ribbon");
            UiThread.Context.Send(_ => app.Range["C2"].Select(), null);
            press("drill_down_visual");
            string fx = null;
            Assert.True(Wait(() => { UiThread.Context.Send(_ => { foreach (Name n in book.Names) if (n.Name == "dr_graphical_drilldown") fx = Convert.ToString(n.RefersTo); }, null); return fx != null; }));
            Func<string, object> at = cell => { object v = null; UiThread.Context.Send(_ => v = ExcelHost.Host.Calculate(app, "E2" + fx.Replace("CELL(\"address\",A1)", $"\"{cell}\"")), null); return v; };
            Assert.StartsWith("=DR.ISGRAPHICALHIGHLIGHT(", fx);
            Assert.Equal(true, at("$C$2"));
            Assert.Equal(false, at("$B$2"));
            Func<string> formats = () => { var f = ""; UiThread.Context.Send(_ => { foreach (dynamic c in app.Range["C2"].FormatConditions) f += c.Formula1; }, null); return f; };
            Assert.Equal("=dr_graphical_drilldown", formats());
            press("analysis_off");
            Assert.True(Wait(() => formats() == ""));
        });

        [Fact]
        public void GlobalFilterValueStillFiltersTheFunctionAfterARefresh()
        {
            Environment.SetEnvironmentVariable("ADDIN_FEATURES", "enable_addin_excel_agent");
            try
            {
                WithAddedFunction((app, book, press) =>
                {
                    Func<object> total = () => Recalculated(app, "Sheet1!B2");
                    // the desktop app picks the backend's first global filter (401, Region); an agent sets it to East
                    press("add_global_filter");
                    UiThread.Context.Send(_ => ExcelHost.Host.AddSheet(book, "__dr_agent"), null);
                    Assert.True(Wait(() => { var laid = false; UiThread.Context.Send(_ => { foreach (Name n in book.Names) laid |= n.Name == "dr_agent_inbox"; }, null); return laid; }));
                    UiThread.Context.Send(_ => ExcelHost.Host.Type(app, "__dr_agent!A2", "{\"requestId\":\"g1\",\"commandId\":\"agent.set_global_filter\",\"params\":{\"filterId\":401,\"values\":[\"East\"]}}"), null);
                    Assert.True(Wait(() => 1000.0.Equals(total())));

                    Assert.True(Refreshed(book, press));
                    Assert.Equal(1000.0, total());
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("ADDIN_FEATURES", null);
            }
        }

        // A global filter the agent creates on the Product field: its ribbon window lists that field's values, and set to Widget it filters the function.
        [Fact]
        public void AgentMadeGlobalFilterWindowListsItsFieldsValues()
        {
            Environment.SetEnvironmentVariable("ADDIN_FEATURES", "enable_addin_excel_agent");
            try
            {
                WithAddedFunction((app, book, press) =>
                {
                    UiThread.Context.Send(_ => ExcelHost.Host.AddSheet(book, "__dr_agent"), null);
                    Assert.True(Wait(() => { var laid = false; UiThread.Context.Send(_ => { foreach (Name n in book.Names) laid |= n.Name == "dr_agent_inbox"; }, null); return laid; }));
                    UiThread.Context.Send(_ => ExcelHost.Host.Type(app, "__dr_agent!A2", "{\"requestId\":\"f1\",\"commandId\":\"agent.create_global_filter\",\"params\":{\"name\":\"Product filter\",\"fieldIds\":[2],\"values\":[\"Widget\"]}}"), null);
                    Assert.True(Wait(() => { object done = null; UiThread.Context.Send(_ => done = app.Range["__dr_agent!C2"].Value2, null); return Equals(done, "done"); }));
                    var shown = Hosts.Windows.Shown.Count;
                    press("filter_1");
                    Assert.Contains(Hosts.Windows.Shown.Skip(shown), w => w.StartsWith("window 'Product filter'") && w.Contains("items: [x] Gadget, [x] Widget"));
                    UiThread.Context.Send(_ => ExcelHost.Host.Type(app, "__dr_agent!A3", "{\"requestId\":\"s1\",\"commandId\":\"agent.set_global_filter\",\"params\":{\"filterId\":"
                        + System.Text.RegularExpressions.Regex.Match((string)app.Range["__dr_agent!B2"].Value2, "\"filterId\":(\\d+)").Groups[1].Value + ",\"values\":[\"Widget\"]}}"), null);
                    Assert.True(Wait(() => Equals(Recalculated(app, "Sheet1!B2"), 5450.0)));
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("ADDIN_FEATURES", null);
            }
        }

        /// <summary>
        /// The report builder's export (the desktop app picks the backend's first report): the report's workbook is
        /// downloaded and opened, its sheet copied into a new sheet under the report's name, with the report's names on it;
        /// a refresh keeps it (the add-in finds it by its name dr_report_501, which came with the file); made dynamic, its
        /// refresh (which reads its rows and columns from the names on its sheet) succeeds.
        /// </summary>
        [Fact]
        public void ReportFromTheBuilderIsAddedAsASheetOfTheWorkbook() => WithDesktopApp((backend, app, book, press, ribbon) =>
        {
            press("report_builder_ribbon");
            Func<string> reportRows = () =>
            {
                string rows = null;
                UiThread.Context.Send(_ =>
                {
                    foreach (Name n in book.Names)
                        if (n.Name == "dr_report_501_rows") rows = n.RefersToRange.Worksheet.Name + "!" + n.RefersToRange.Address + "=" + n.RefersToRange.Worksheet.Range["B2"].Value;
                }, null);
                return rows;
            };
            Assert.True(Wait(() => reportRows() != null));
            Assert.Equal("Sales report!$A$2:$A$4=3500", reportRows());

            Assert.True(Refreshed(book, press));
            var menu = Menu(ribbon);
            global::Talvezo.DotNet.Models.ReportBuilder.ReportsMetadata kept = null;
            UiThread.Context.Send(_ => kept = menu.Ctrl.ReportsManager.MetadataHandler.GetReportsMetadataFromStorage(book), null);
            Assert.Contains(kept, r => r.Id == 501);

            System.Threading.Tasks.Task<bool> refreshed = null;
            UiThread.Context.Send(_ =>
            {
                kept.ForEach(r => r.IsDynamic = true);
                menu.Ctrl.ReportsManager.MetadataHandler.SaveReportsMetadataInStorage(book, kept);
                refreshed = menu.Ctrl.ReportsManager.RefreshReports(menu.CallingContextFromDocument(book), false);
            }, null);
            Assert.True(refreshed.Result);
        });

        /// <summary>
        /// A Connect user embeds the active cell of a workbook not yet connected: the add-in makes its filebox (a document
        /// in the folder the desktop app named at sign-in) and the range stands embedded.
        /// </summary>
        [Fact]
        public void ConnectEmbedInANewWorkbookMakesItsDocument()
        {
            Environment.SetEnvironmentVariable("ADDIN_FEATURES", "dr_connect_customer");
            try
            {
                WithDesktopApp((backend, app, book, press, ribbon) =>
                {
                    press("embed_new_no_items_connect");
                    Assert.True(Wait(() => { var embedded = false; UiThread.Context.Send(_ => { foreach (Name n in book.Names) embedded |= n.Name.StartsWith("DR_PUBv2_"); }, null); return embedded; }));
                    var documents = Newtonsoft.Json.Linq.JArray.Parse(new WebClient().DownloadString(backend.BaseAddress + "api/documents"));
                    Assert.Contains(documents, d => (string)d["name"] == "Start" && (string)d["parent"] == "701");
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("ADDIN_FEATURES", null);
            }
        }

        /// <summary>
        /// The add-in started with the desktop app answering; each control pressed once the add-in enables it. Then the test.
        /// </summary>
        private static void WithDesktopApp(Action<Backend.BackendServer, ApplicationClass, Workbook, Action<string>, global::TelteBex.RibbonControllerDr> then)
        {
            using (var backend = StartBackend())
            using (var stop = new CancellationTokenSource())
            {
                var desktopApp = ExcelHost.Host.StartDesktopApp();
                try
                {
                    var ribbon = Start(backend, out var app, out var book, out var xml);
                    ExcelHost.Host.AnswerDesktopApp(stop, backend.BaseAddress);
                    then(backend, app, book, id =>
                    {
                        var control = ExcelHost.Host.Control(app, xml, id);
                        Assert.True(Wait(() => { var on = false; UiThread.Context.Send(_ => on = ribbon.OnRibbonEnabled(control), null); return on; }));
                        UiThread.Context.Send(_ => ExcelHost.Host.Press(ribbon, xml, control), null);
                    }, ribbon);
                }
                finally
                {
                    stop.Cancel();
                    desktopApp?.Kill();
                }
            }
        }

        [Fact]
        public void MissingFunctionCardAddsBackTheFunctionItsErrorCellCalls() => WithAddedFunction((app, book, press, ribbon) =>
        {
            // The user deletes the function's name: Excel gives its DR.GET cell an error, which the cell keeps.
            var menu = Menu(ribbon);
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

        // The desktop app answers the connect window with a new filebox; the workbook is loaded again as connected
        // (its schemas only), its function cell keeps the value it had, and a function typed after it (Units,
        // registered at open in memory only) reads its value at the next refresh.
        [Fact]
        public void ConnectingTheWorkbookKeepsItsFunctionsValue() => WithAddedFunction((app, book, press, ribbon) =>
        {
            var ctrl = Menu(ribbon).Ctrl;
            press("connect_file");
            Assert.True(Wait(() => { var done = false; UiThread.Context.Send(_ => done = ctrl.WP.IsVersioned(book.FullName) && !ctrl.UI.IsRunningOperation, null); return done; }));
            object b2 = null;
            UiThread.Context.Send(_ => { ExcelHost.Host.Recalculate(app); b2 = ((Worksheet)book.Worksheets["Sheet1"]).Range["B2"].Value2; }, null);
            Assert.Equal(6950.0, b2);
            UiThread.Context.Send(_ => ExcelHost.Host.Calculate(app, "B3=DR.GET(Units)"), null);
            Assert.True(Refreshed(book, press));
            Assert.True(Wait(() => Equals(Recalculated(app, "Sheet1!B3"), 54.0)));
        });

        // A refresh that fetches a new cell's value: the performance summary's item of its function holds the
        // request's time, and no item's time passes the refresh's own.
        [Fact]
        public void PerformanceSummaryTimesLieWithinTheRefresh() => WithAddedFunction((app, book, press, ribbon) =>
        {
            UiThread.Context.Send(_ => ExcelHost.Host.Calculate(app, "C3=DR.GET(Revenue,\"Region\",A2)"), null);
            Assert.True(Refreshed(book, press));
            Func<global::AddinInterfaces.Models.Performance.RefreshPerformanceSummary> refresh = () => Menu(ribbon).Ctrl.PerformanceManager.GetLastSummary(book.FullName)?.Refresh;
            Assert.True(Wait(() => refresh()?.TotalTime != null && refresh().FunctionRefreshSummary.Items.Any(i => i.Id == 101 && i.ApiTime != null)));
            Assert.All(refresh().FunctionRefreshSummary.Items, i =>
            {
                Assert.InRange(i.TotalTime ?? 0, 0, refresh().TotalTime.Value);
                Assert.InRange(i.ApiTime ?? 0, 0, refresh().TotalTime.Value);
            });
        });

        // Manage Filters' Add (the reply) opens the filter window over it, which the user accepts: a table filter is added.
        // Posted: the filters window is modal, and its press returns once it closes.
        [Fact]
        public void WindowOpenedByAnAnsweredWindowIsAnsweredInTurn() => WithAddedFunction((app, book, press, ribbon) =>
        {
            Hosts.Windows.Reply("window:Add");
            UiThread.Context.Post(_ => ribbon.OnRibbonClick(ExcelHost.Host.Control(app, "", "manage_filters_function_ribbon")), null);
            Assert.True(Wait(() => { var named = false; UiThread.Context.Send(_ => { foreach (Name n in book.Names) named |= n.Name == "dr_table_filter_1"; }, null); return named; }));
        });

        // A refresh whose query fails opens the errors pane with its row; the user double-clicks the row: its help text
        // shows and its cell is selected (the server error's handler selects, it can't resolve). A workbook of its own: the
        // add-in keeps a file's pane for the process, which other tests' refreshes may have opened on theirs.
        [Fact]
        public void ErrorsPaneRowDoubleClickedSelectsItsCellAndShowsItsHelp() => WithAddedFunction((app, book, press, ribbon) =>
        {
            var shown = Hosts.Windows.Shown.Count;
            UiThread.Context.Send(_ => ExcelHost.Host.Calculate(app, "C3=DR.GET(Revenue,\"Colour\",\"Red\")"), null);
            Hosts.Windows.Reply("window:Server,Server");
            press("refresh_ribbon");
            Func<string> active = () => { string a = null; UiThread.Context.Send(_ => a = app.ActiveCell.get_Address(false, false), null); return a; };
            Assert.True(Wait(() => active() == "C3"));
            Assert.Contains(Hosts.Windows.Shown.Skip(shown).ToList(), w => w.StartsWith("window 'Errors && Notification'") && w.Contains("unable to retrieve the result"));
            press("show_data_errors");
        }, "Pane.xlsx");

        /// <summary>
        /// The add-in started, the user adding a function through the desktop app (which picks the backend's first
        /// function, Revenue) between two refreshes; Excel calls each DR.GET cell with that cell as the caller, which
        /// gives Revenue summed over the stand-in's rows. Then the rest of the test, which may press more controls.
        /// </summary>
        private static void WithAddedFunction(Action<ApplicationClass, Workbook, Action<string>> then) =>
            WithAddedFunction((app, book, press, ribbon) => then(app, book, press));

        private static void WithAddedFunction(Action<ApplicationClass, Workbook, Action<string>, global::TelteBex.RibbonControllerDr> then, string name = "Start.xlsx")
        {
            using (var backend = StartBackend())
            using (var stop = new CancellationTokenSource())
            {
                var desktopApp = ExcelHost.Host.StartDesktopApp();
                try
                {
                    var ribbon = Start(backend, out var app, out var book, out var xml, name);
                    app.Recalculating += () => ExcelHost.Host.Recalculate(app); // Excel recalculates where the add-in asks
                    ExcelHost.Host.AnswerDesktopApp(stop, backend.BaseAddress);
                    ExcelHost.Host.Calculated.Clear();
                    Action<string> press = id => UiThread.Context.Send(_ => ExcelHost.Host.Press(ribbon, xml, ExcelHost.Host.Control(app, xml, id)), null);
                    foreach (var id in new[] { "refresh_ribbon", "add_function_ribbon", "refresh_ribbon" })
                        press(id);
                    Assert.True(Wait(() =>
                    {
                        UiThread.Context.Send(_ => ExcelHost.Host.Recalculate(app), null);
                        return ExcelHost.Host.Calculated.Values.Contains(6950.0);
                    }));
                    then(app, book, press, ribbon);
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
        internal static global::TelteBex.RibbonControllerDr Start(Backend.BackendServer backend, out ApplicationClass app, out Workbook book, out string xml, string name = "Start.xlsx")
        {
            ExcelHost.Host.WriteSession(backend.BaseAddress);
            var excel = app = new ApplicationClass();
            string ribbonXml = null;
            global::TelteBex.RibbonControllerDr ribbon = null;
            Workbook opened = null;
            UiThread.Context.Send(_ =>
            {
                ExcelHost.Host.MakeMainWindow(excel);
                var saved = ExcelHost.Host.MakeWorkbook(excel, name);
                var path = saved.FullName;
                saved.Close(false);
                ribbon = ExcelHost.Host.Load(excel, out var _, out ribbonXml);
                opened = excel.Workbooks.Open(path);
            }, null);
            book = opened;
            xml = ribbonXml;
            return ribbon;
        }

        /// <summary>The add-in's menu manager, which the ribbon keeps.</summary>
        internal static global::TelteBex.ExcelMenuManager Menu(global::TelteBex.RibbonControllerDr ribbon) =>
            (global::TelteBex.ExcelMenuManager)typeof(global::TelteBex.RibbonControllerDr)
                .GetField("_menuManager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ribbon);

        /// <summary>Rows 2 to 4 of the sheet "Table" (an added table's), their cells joined by spaces; null without the sheet.</summary>
        private static string Table(Workbook book)
        {
            string text = null;
            UiThread.Context.Send(_ =>
            {
                foreach (Worksheet sheet in book.Worksheets)
                    if (sheet.Name == "Table")
                        text = string.Join(" ", new[] { "A2", "B2", "A3", "B3", "A4", "B4" }.Select(c => Convert.ToString(sheet.Range[c].Value2)));
            }, null);
            return text;
        }

        /// <summary>The workbook's last-refresh stamp (a time: each refresh writes another one).</summary>
        private static string LastRefresh(Workbook book)
        {
            string value = null;
            UiThread.Context.Send(_ => { foreach (Name n in book.Names) if (n.Name == "DR_LAST_REFRESH_ALL") value = Convert.ToString(n.RefersTo); }, null);
            return value;
        }

        /// <summary>The refresh button pressed; true once the refresh wrote its stamp.</summary>
        internal static bool Refreshed(Workbook book, Action<string> press)
        {
            var before = LastRefresh(book);
            Thread.Sleep(1100); // the stamp is a time: a refresh after this shows another one
            press("refresh_ribbon");
            return Wait(() => LastRefresh(book) != before);
        }

        internal static bool Wait(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 20000) Thread.Sleep(50);
            return done();
        }
    }
}
