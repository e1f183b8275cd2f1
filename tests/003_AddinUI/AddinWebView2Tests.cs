/*
 * Drives AddinBaseHtmlForm through a real AddinWebView2. The HtmlForm subclass records what the
 * base class dispatches (content loaded, user operation, close) in public fields, and LogEvents
 * collects logged errors. Open creates and initializes a form on the shared UI thread. Each test
 * then delivers a raw JSON web message or calls LoadData, and Pump runs the message loop until the
 * expected field changes or five seconds pass. Assertions read the recorded fields, the logged
 * errors or the scripts the view executed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using AddinUI;
using AddinUI.WebFormModels;
using DotNetUtils;
using DotNetUtils.Interfaces;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AddinUITests
{
    /// <summary>
    /// The page's web messages go through AddinWebView2 to the AddinBaseHtmlForm handlers, and the
    /// form's data goes back to the page. Needs a display (xvfb-run).
    /// </summary>
    public class AddinWebView2Tests
    {
        /// <summary>
        /// Records what the base form dispatches into public fields, so tests can poll for them.
        /// </summary>
        private class HtmlForm : AddinBaseHtmlForm<EmptyClass, EmptyClasses>
        {
            public readonly AddinWebView2 View = new AddinWebView2();
            public WebToWindowsUserOperation UserOperation;
            public DialogResult? ClosedWith;
            public string ClosedData;
            public bool Loaded;

            public HtmlForm()
            {
                // The view is added as a control and handed to the base form as its WebView2, the
                // path its messages arrive on.
                Controls.Add(View);
                WebView2 = View;
            }

            protected override void ContentLoaded() => Loaded = true;
            protected override void OnUserOperation(WebToWindowsUserOperation data) => UserOperation = data;

            /// <summary>
            /// Records the result and data, then lets the base form close, which also sets the
            /// form's own DialogResult.
            /// </summary>
            protected override void CloseDialog(DialogResult dialogResult, string data)
            {
                ClosedWith = dialogResult;
                ClosedData = data;
                base.CloseDialog(dialogResult, data);
            }
        }

        /// <summary>
        /// Keeps only error messages; the other levels are dropped.
        /// </summary>
        private class LogEvents : ILogEventNotify
        {
            public readonly List<string> Errors = new List<string>();
            public void LogDebug(string message, object param = null) { }
            public void LogInfo(string message, object param = null) { }
            public void LogWarn(string message, object param = null) { }
            public void LogError(string message, object param = null) => Errors.Add(message);
        }

        /// <summary>
        /// xUnit creates a new class instance per test, so each test starts with an empty error
        /// list.
        /// </summary>
        private readonly LogEvents _log = new LogEvents();

        /// <summary>
        /// A form whose web view is already connected, as InitializeAsync(false) expects.
        /// </summary>
        private HtmlForm Open()
        {
            // Logging is started and its events are sent to this test's LogEvents before the form
            // exists.
            LogHelper.InitLogger("AddinUITests", Path.GetTempPath());
            LogHelper.SetEventNotify(_log);
            // on the UI thread, as the add-in opens its forms: the page's load message comes after this work is done
            HtmlForm form = null;
            // Send runs the block on the UI thread and waits for it, so the form is ready when
            // Open returns.
            Tests.UiThread.Context.Send(_ =>
            {
                form = new HtmlForm();
                // Reading Handle creates the window before the view is initialized.
                _ = form.Handle;
                // The view gets a cache folder under the temp path and the page to load.
                form.View.InitializeAsync(Path.Combine(Path.GetTempPath(), "edge_cache"), "addin-dialogs/settings-dialog/index.html").Wait();
                // The form is initialized after its view has connected.
                form.InitializeAsync(false).Wait();
            }, null);
            return form;
        }

        private static void Pump(Func<bool> done)
        {
            // Runs queued window messages until done is true or five seconds pass; on timeout it
            // returns quietly and the caller's assert reports the failure.
            var end = DateTime.UtcNow.AddSeconds(5);
            while (!done() && DateTime.UtcNow < end)
            {
                Application.DoEvents();
                // A short sleep keeps the loop from spinning.
                Thread.Sleep(5);
            }
        }

        [Fact]
        public void PageLoadReachesContentLoaded()
        {
            using (var form = Open())
            {
                Pump(() => form.Loaded);
                Assert.True(form.Loaded);
                // The whole source URL is checked, ending with the page path given in Open.
                Assert.Equal("https://cdn.example/static/addin-resources/2026.6.0/addin-dialogs/settings-dialog/index.html", form.View.CoreWebView2.Source);
            }
        }

        [Fact]
        public void UserOperationReachesForm()
        {
            using (var form = Open())
            {
                // The action, controlId and data fields of a user_operation message map to the
                // operation's Action, ControlId and Data.
                form.View.CoreWebView2.DeliverWebMessage("{\"messageType\":\"user_operation\",\"action\":\"nameInputTextChanged\",\"controlId\":\"nameInput\",\"data\":\"Sales\"}");
                Pump(() => form.UserOperation != null);
                // The null-conditional keeps a timeout as an assert failure rather than a null
                // reference.
                Assert.Equal("nameInputTextChanged", form.UserOperation?.Action);
                Assert.Equal("nameInput", form.UserOperation.ControlId);
                Assert.Equal("Sales", form.UserOperation.Data);
            }
        }

        [Fact]
        public void FormCloseWithDataClosesWithOk()
        {
            using (var form = Open())
            {
                // 'ok' maps to DialogResult.OK, and the data object is passed on as JSON text.
                form.View.CoreWebView2.DeliverWebMessage("{\"messageType\":\"form_close\",\"dialogResult\":\"ok\",\"data\":{\"submitWithNoData\":true}}");
                Pump(() => form.ClosedWith != null);
                Assert.Equal(DialogResult.OK, form.ClosedWith);
                Assert.True(JObject.Parse(form.ClosedData).Value<bool>("submitWithNoData"));
            }
        }

        [Fact]
        public void FormCloseCancelClosesWithCancel()
        {
            using (var form = Open())
            {
                // A cancel with no data.
                form.View.CoreWebView2.DeliverWebMessage("{\"messageType\":\"form_close\",\"dialogResult\":\"cancel\"}");
                Pump(() => form.ClosedWith != null);
                Assert.Equal(DialogResult.Cancel, form.ClosedWith);
                // The base close set the form's own result too.
                Assert.Equal(DialogResult.Cancel, form.DialogResult);
            }
        }

        [Fact]
        public void MalformedMessageIsLoggedAndDropped()
        {
            using (var form = Open())
            {
                // The JSON is cut off after 'action'.
                form.View.CoreWebView2.DeliverWebMessage("{\"messageType\":\"user_operation\",\"action\":");
                Pump(() => _log.Errors.Count > 0);
                // The parse error is logged under the message handler's name.
                Assert.Contains(_log.Errors, e => e.Contains("CoreWebView2OnWebMessageReceived"));
                // Neither handler ran for the bad message.
                Assert.Null(form.UserOperation);
                Assert.Null(form.ClosedWith);
            }
        }

        [Fact]
        public void LoadDataIsSentToThePage()
        {
            using (var form = Open())
            {
                // An anonymous object is serialized and sent to the page.
                form.LoadData(new { name = "Sales" });
                Pump(() => form.View.CoreWebView2.ExecutedScripts.Count > 0);
                var script = Assert.Single(form.View.CoreWebView2.ExecutedScripts);
                // The page is called as fromWindows with a single argument.
                Assert.StartsWith("fromWindows(", script);
                // The argument is a JSON string whose text is itself JSON: strip the call, read
                // the string, then parse the message inside it.
                var message = JObject.Parse(JToken.Parse(script.Substring("fromWindows(".Length).TrimEnd(')')).Value<string>());
                // The message type key is matched regardless of case, and its value must be LOAD.
                Assert.Equal(WindowsToWebTypes.LOAD, (string)message.GetValue("messageType", StringComparison.OrdinalIgnoreCase));
                Assert.Equal("Sales", (string)message.GetValue("data", StringComparison.OrdinalIgnoreCase)["name"]);
            }
        }
    }
}
