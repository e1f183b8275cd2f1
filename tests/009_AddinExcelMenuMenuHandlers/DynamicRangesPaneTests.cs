/*
 * Exercises the dynamic ranges task pane through its ribbon buttons on a Windows Forms
 * synchronization context, pumping messages for up to ten seconds while handlers finish. OnThePane
 * opens the pane, keeps the control passed to GetOrCreateTaskPane and shows it in a form. Once the
 * range selector fills, it delivers two web messages: one selecting the schema's item, one
 * pressing a button. The first test expects Done to call CreateDynamicRange with the schema's
 * ranges, and the second expects the range answered by a backend run's desktop app to reach
 * Update. The last test answers the recover dialog and its rename dialog, then checks the schema
 * passed to Add.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinExcelMenu.MenuHandlers.DynamicRanges;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Data;
using AddinInterfaces.Interfaces.Repair;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Refresh;
using ExcelExtensions;
using Moq;
using Newtonsoft.Json.Linq;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using Xunit;

namespace Tests.AddinExcelMenu
{
    /// <summary>
    /// The dynamic ranges pane as its ribbon button opens it: the page (WebView2 stand-in) picks a range and presses Done,
    /// and the pane creates the dynamic range on the ranges the schema holds. Needs a display (xvfb-run).
    /// </summary>
    [Collection("Excel menu windows")]
    public class DynamicRangesPaneTests
    {
        /// <summary>
        /// The callers' waits all go through this loop.
        /// </summary>
        private static void Pump(Func<bool> done)
        {
            // Processes queued window messages every 5 ms until done is true or ten seconds pass.
            // A timeout returns silently, so the assertions that follow report what was not
            // reached.
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!done() && DateTime.UtcNow < end)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        /// <summary>The menu run on this thread's UI context, with the add-in's app context (its storage in the temp folder).</summary>
        private static ExcelMenuRun PaneRun()
        {
            // Installing the Forms context first makes it SynchronizationContext.Current, which
            // the UI mock then hands out; work posted to it runs only while Pump calls DoEvents on
            // this thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var run = new ExcelMenuRun();
            run.UI.Object.SynchronizationContext = SynchronizationContext.Current;
            var app = new Mock<IAppContext>();
            // The temp folder is given as the add-in's storage path.
            app.Setup(a => a.AppStoragePath).Returns(System.IO.Path.GetTempPath());
            app.Setup(a => a.ConfigSettings).Returns(new ConfigSettings());
            run.Ctrl.AppContext = app.Object;
            run.Ctrl.AddinManager = run.Addin.Object;
            run.Addin.Setup(a => a.AppContext).Returns(app.Object);
            return run;
        }

        [Fact]
        public void DoneOnThePageCreatesTheSelectedDynamicRange()
        {
            var run = PaneRun();
            var sheet = run.Sheet;
            var schema = new DynamicRangeSchema { Id = 5, Name = "Accounts", Fields = new AxisList { new Axis { Name = "Account" } },
                ListRange = new SelectedRange(sheet.Range["A2:A3"]), FormulaRange = new SelectedRange(sheet.Range["B2:C3"]) };
            var data = new Mock<IServerDynamicRangesDataProvider>();
            string origin = null;
            // The callback records the refresh origin, and the pump waits for it to be set, so the
            // Verify below runs after the call was made or after the ten-second limit.
            data.Setup(d => d.CreateDynamicRange(It.IsAny<ICallContext>(), schema, It.IsAny<SelectedRange>(), It.IsAny<SelectedRange>(), true))
                .Callback<ICallContext, DynamicRangeSchema, SelectedRange, SelectedRange, bool>((c, s, l, f, r) => origin = ((RefreshContextParams)c.Param).RefreshOrigin)
                .Returns(Task.CompletedTask);

            // The operation text is spliced into the action's JSON string: its inner quote closes
            // the action and adds a controlId, giving
            // "action":"doneBtnClicked","controlId":"doneBtn".
            OnThePane(run, schema, data, "doneBtnClicked\",\"controlId\":\"doneBtn", () => origin != null);

            data.Verify(d => d.CreateDynamicRange(It.IsAny<ICallContext>(), schema,
                It.Is<SelectedRange>(l => l.Range.Address == "$A$2:$A$3"), It.Is<SelectedRange>(f => f.Range.Address == "$B$2:$C$3"), true), Times.Once);
            Assert.Equal("DynamicRangeCreation", origin);
        }

        // The field selector: the desktop app answers the range edited (kept on the backend), which the pane stores.
        [Fact]
        public void SelectFieldsStoresTheRangeTheDesktopAppAnswers()
        {
            using (var backend = new Tests.AddinAPI.BackendRun())
            {
                // Posts a dynamic range for template 1 to the backend, so the schema built below
                // carries the id the backend keeps for it.
                var kept = JObject.Parse(Encoding.UTF8.GetString(backend.Server.Handle("POST", "api/templates/dynamic_range", new NameValueCollection(), "{\"name\":\"Accounts\",\"template_id\":1}").Body));
                // Starts the desktop app on the backend run; the field selector's answer comes
                // from it.
                backend.DesktopApp();
                var run = PaneRun();
                run.Ctrl.ExternalAppAPI = backend.Ctrl.ExternalAppAPI;
                run.Ctrl.DatePickerManager = new Mock<IDatePickerManager>().Object;
                var schema = new DynamicRangeSchema { Id = (int)kept["id"], TemplateId = 1, Name = "Accounts", Fields = new AxisList { new Axis { Name = "Account" } } };
                var data = new Mock<IServerDynamicRangesDataProvider>();
                DynamicRangeSchema stored = null;
                // Update returns the schema it received with success, and records it in stored,
                // which the pump waits on and the assertion reads.
                data.Setup(d => d.Update(It.IsAny<ICallContext>(), It.IsAny<DynamicRangeSchema>(), It.IsAny<AnalyticsData>(), false))
                    .Returns<ICallContext, DynamicRangeSchema, AnalyticsData, bool>((c, s, a, n) => Task.FromResult((stored = s, new global::DotNetUtils.MultiParamResultHttp { Success = true })));

                OnThePane(run, schema, data, "selectBtnClicked\",\"controlId\":\"fieldSelectorBtn", () => stored != null);

                Assert.Equal((int)kept["id"], stored?.Id);
            }
        }

        /// <summary>The pane opened from its ribbon button on the schema given, which the page selects; then the page's user operation.</summary>
        private static void OnThePane(ExcelMenuRun run, DynamicRangeSchema schema, Mock<IServerDynamicRangesDataProvider> data, string operation, Func<bool> done)
        {
            run.Ctrl.Draw = new Mock<IDrawManager>().Object;
            run.Ctrl.DetachedObjectsEventsSubscriber = new Mock<IDetachedObjectsEventsSubscriber>().Object;
            run.WP.Setup(w => w.UiContext).Returns(run.UI.Object);
            // The server data reports the run's workbook path as its file.
            run.WP.Setup(w => w.GetOrCreateServerData(It.IsAny<string>())).Returns(new ManagedFileServerData(null) { FilePath = run.Host.File });
            object pane = null;
            // The task pane is returned as the control itself and also kept in pane, so the test
            // can check its type and host it in its own form.
            run.Addin.Setup(a => a.GetOrCreateTaskPane(It.IsAny<ICallContext>(), "Dynamic Ranges", It.IsAny<string>(), It.IsAny<object>()))
                     .Returns<ICallContext, string, string, object>((c, n, t, control) => pane = control);
            data.Setup(d => d.GetSchemas(It.IsAny<ICallContext>(), false, true)).ReturnsAsync(new DynamicRangesSchemas { schema });
            data.Setup(d => d.For(It.IsAny<string>())).Returns(new DynamicRangesSchemas { schema });
            run.Ctrl.DynamicRangesData = data.Object;

            var click = run.Click("dynamic_ranges_manage_html_ribbon");
            // The click is awaited by pumping, because its continuations are posted to the Forms
            // context on this same thread and a blocking wait would never let them run.
            Pump(() => click.IsCompleted);
            var control = Assert.IsType<DynamicRangesHtmlControl>(pane);
            using (var form = new Form())
            {
                form.Controls.Add(control);
                form.Show();
                // Waits until the selector holds more than one item, then takes the id of the item
                // whose name matches the schema.
                Pump(() => control.Model?.DynamicRangeSelect.Items.Count > 1);
                var id = control.Model.DynamicRangeSelect.Items.First(i => i.Name == schema.Name).Id;
                var page = control.WebView2.CoreWebView2;
                // The selection message carries that item's id as its data, so the pane works on
                // this schema when the operation message arrives next.
                page.DeliverWebMessage("{\"messageType\":\"user_operation\",\"action\":\"selectionChanged\",\"controlId\":\"dynamicRangeSelect\",\"data\":\"" + id + "\"}");
                page.DeliverWebMessage("{\"messageType\":\"user_operation\",\"action\":\"" + operation + "\"}");
                Pump(done);
            }
        }

        // "dynamic_ranges_recover_ribbon": the dialog lists the file's ranges the server knows; the one picked is
        // added in the pane as a new range under its name (kept in the rename dialog), which replaces it once created.
        [Fact]
        public void ARecoveredRangeIsAddedAgainUnderItsName()
        {
            var run = PaneRun();
            // Here the task pane is a mocked CustomTaskPane whose ContentControl is the control,
            // rather than the control itself as in OnThePane.
            run.Addin.Setup(a => a.GetOrCreateTaskPane(It.IsAny<ICallContext>(), "Dynamic Ranges", It.IsAny<string>(), It.IsAny<object>()))
                     .Returns<ICallContext, string, string, object>((c, n, t, control) => Mock.Of<Microsoft.Office.Core.CustomTaskPane>(p => p.ContentControl == control));
            var lost = new DynamicRangesSchemas { new DynamicRangeSchema { Id = 5, Name = "Accounts" } };
            var data = new Mock<IServerDynamicRangesDataProvider>();
            // GetSchemas is set up only with a true first argument; it returns the server's list
            // holding range 5, "Accounts".
            data.Setup(d => d.GetSchemas(It.IsAny<ICallContext>(), true, true)).ReturnsAsync(lost);
            data.Setup(d => d.For(It.IsAny<ICallContext>())).Returns(lost);
            DynamicRangeSchema added = null;
            data.Setup(d => d.Add(It.IsAny<ICallContext>(), It.IsAny<DynamicRangeSchema>(), null))
                .Returns<ICallContext, DynamicRangeSchema, AnalyticsData>((c, s, a) => Task.FromResult((added = s, new global::DotNetUtils.MultiParamResultHttp { Success = true })));
            run.Ctrl.DynamicRangesData = data.Object;
            // Queues the reply the recover window receives, picking the Accounts entry.
            Hosts.Windows.Reply("window:Accounts,Recover");
            // From the start, every 50 ms a pool thread presses OK on the first rename dialog with
            // a model; disposing the timer after the pump stops the polling.
            using (new System.Threading.Timer(_ =>
            {
                // Read off the forms' thread: a window opening or closing meanwhile is read again on the next tick.
                try
                {
                    // Only a dialog whose Model is set is ready to take the close message; one
                    // still loading is skipped until a later tick.
                    var rename = Application.OpenForms.Cast<Form>().OfType<RenameDynamicRangeHtml>().FirstOrDefault(f => f.Model != null);
                    rename?.Controls.OfType<global::AddinUI.AddinWebView2>().First().CoreWebView2.DeliverWebMessage("{\"messageType\":\"form_close\",\"dialogResult\":\"ok\"}");
                }
                catch (Exception) { }
            }, null, 0, 50))
            {
                var click = run.Click("dynamic_ranges_recover_ribbon");
                Pump(() => click.IsCompleted && added != null);
            }

            // The added schema keeps the recovered name, carries the old id 5 as RecoveredId and
            // has Id 0, being a new range until it is created.
            Assert.Equal("Accounts", added.Name);
            Assert.Equal(5, added.RecoveredId);
            Assert.Equal(0, added.Id);
        }
    }
}
