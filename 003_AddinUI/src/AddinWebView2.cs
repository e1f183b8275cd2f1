/*
 * Hosts add-in web forms in a WinForms WebView2 control and passes messages in both directions.
 * InitializeAsync must run first. It creates the browser environment, waits for CoreWebView2,
 * hooks its events, then navigates to a page resolved against a fixed base address. Pages post
 * JSON messages that CoreWebView2OnWebMessageReceived routes by MessageType to the public delegate
 * fields. The Update, EnableDisable and SendLoadData methods wrap a payload in a WindowsToWebModel
 * and call the page's fromWindows function through script. GetView captures the rendered control
 * through the DevTools protocol, and Dispose unhooks the handlers before the base control is
 * released.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinUI.WebFormModels;
using DotNetUtils;
using Talvezo.DotNet.Utils.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AddinUI
{
    public class AddinWebView2 : WebView2
    {
        public delegate void AddinWebView2LoadCompletedDelegate();

        public delegate void AddinWebView2CloseDialogDelegate(WebToWindowsCloseDialog webToWindowsCloseDialog);

        public delegate void AddinWebView2UserOperationDelegate(WebToWindowsUserOperation webToWindowsCloseDialog);
        
        /// <summary>
        /// Raised from DOMContentLoaded, so it fires for the document of every navigation, not just
        /// the first load.
        /// </summary>
        public AddinWebView2LoadCompletedDelegate AddinWebView2LoadCompleted;
        //Occurs when WebForms wants to closes the dialog.
        public AddinWebView2CloseDialogDelegate AddinWebView2CloseDialog;
        //Occurs when WebForms sent user operation event.
        public AddinWebView2UserOperationDelegate AddinWebView2UserOperation;

        public AddinWebView2UserOperationDelegate AddinWebView2UserOperationEnded;
        private const string _baseUri = "https://cdn.example/static/addin-resources/2026.6.0/";
        /// <summary>
        /// Filled with the optional port, so 9222 gives "--remote-debugging-port=9222", which is
        /// passed as an extra browser argument.
        /// </summary>
        private const string DebuggingArgument = "--remote-debugging-port={0}";

        /// <summary>
        /// Returns the "data" string of the DevTools Page.captureScreenshot result, which that
        /// protocol defines as base64 image data. It returns null when the size is not positive,
        /// when CoreWebView2 is not yet created, or when any step throws.
        /// </summary>
        public async Task<string> GetView()
        {
            try
            {
                // The clip covers the control's full size from the top-left corner at scale 1, so
                // an 800x600 control yields x=0, y=0, width=800, height=600.
                dynamic config = new Newtonsoft.Json.Linq.JObject();
                config.x = 0;
                config.y = 0;
                config.width = Width;
                config.height = Height;
                config.scale = 1;

                dynamic screenshotParams = new Newtonsoft.Json.Linq.JObject();
                screenshotParams.format = "png";
                screenshotParams.clip = config;
                screenshotParams.fromSurface = true;
                screenshotParams.captureBeyondViewport = true;
                var reqParams = screenshotParams.ToString(Newtonsoft.Json.Formatting.None);
                
                // Validate WebView dimensions first
                if (Width <= 0 || Height <= 0)
                {
                    LogHelper.Warn($"WebView2 has invalid dimensions: {Width}x{Height}. Cannot capture screenshot.");
                    return null;
                }
                
                // Validate WebView2 is fully initialized
                if (this.CoreWebView2 == null)
                {
                    LogHelper.Warn("CoreWebView2 not initialized");
                    return null;
                }
                
                // Parameters go out as compact single-line JSON, and the reply is a JSON text
                // parsed below.
                var captrueResult = await this.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", reqParams);
                
                var screenShotObject = JObject.Parse(captrueResult);

               
                return screenShotObject.data;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"[{this.GetType().Name}][GetView]");
                return null;
            }
        }

        public virtual async Task InitializeAsync(string dataFolder, string source, int? debuggingPort = null)
        {
            try
            {
                // Subscribed before EnsureCoreWebView2Async so the completion event raised during
                // that call is logged.
                CoreWebView2InitializationCompleted += WebView2OnCoreWebView2InitializationCompleted;
                // dataFolder becomes the browser's user data folder, and environment options are
                // built only when a debugging port is given.
                var environment = await CoreWebView2Environment.CreateAsync(null, dataFolder, debuggingPort == null ? null : new CoreWebView2EnvironmentOptions(string.Format(DebuggingArgument, debuggingPort)));
                await EnsureCoreWebView2Async(environment);
                // These handlers can only be attached after EnsureCoreWebView2Async, because
                // CoreWebView2 is null until then.
                CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
                CoreWebView2.WebMessageReceived += CoreWebView2OnWebMessageReceived;
                CoreWebView2.DOMContentLoaded += CoreWebView2OnDOMContentLoaded;
                SetSource(source);
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so an awaiting caller sees normal completion.
                // SetSource is skipped if any earlier step threw.
                ExceptionUtils.LogExceptionError(e, $"[{this.GetType().Name}][InitializeAsync]");
            }
        }

       

        private void CoreWebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // Logs the failure details and forwards the original sender and arguments to
            // AddinWebView2ProcessFailed subscribers.
            LogHelper.Error($"[{GetType().Name}] - CoreWebView2 ProcessFailed! FailureKind = {e.ProcessFailedKind}, Reason = {e.Reason}, exitCode = {e.ExitCode}\n" + $"Retrying WebView2 initialization with source = {this.Source}");
            AddinWebView2ProcessFailed?.Invoke(sender, e);
        }

        // Occurs when the WebView2 process fails
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> AddinWebView2ProcessFailed;

        public void SetSource(string source)
        {
            try
            {
                // Because the base ends in a slash, "forms/edit.html" resolves under it. A source
                // starting with "/" replaces the whole base path, and an absolute URI ignores the
                // base entirely. Assigning Source starts navigation, while a malformed source is
                // logged and the current page stays.
                this.Source = new Uri(new Uri(_baseUri), source);
                
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"[{this.GetType().Name}][SetSource] to {source}");
            }
        }

        private void CoreWebView2OnDOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
            try
            {
                // Subscriber exceptions are caught here so they never propagate into WebView2's
                // event dispatch.
                AddinWebView2LoadCompleted?.Invoke();
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"[{this.GetType().Name}][CoreWebView2OnDOMContentLoaded]");
            }
            
        }

        private void WebView2OnCoreWebView2InitializationCompleted(object sender,
            CoreWebView2InitializationCompletedEventArgs e)
        {
            LogHelper.Info($"WebView2OnCoreWebView2InitializationCompleted = {e.IsSuccess},  msg={e.InitializationException}");
        }

        private void CoreWebView2OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var jsonMessage = e.WebMessageAsJson;
                // The message is parsed twice: first into the base model only to read MessageType,
                // then into the specific model for the matching case.
                var webToWindowsModel = JsonUtils.Deserialize<WebToWindowsModel>(jsonMessage);
                if (webToWindowsModel == null)
                {
                    return;
                }
                // Message types other than these two fall through with no effect.
                switch (webToWindowsModel.MessageType)
                {
                    case "user_operation":
                        var userOperationModel = JsonUtils.Deserialize<WebToWindowsUserOperation>(jsonMessage);
                        AddinWebView2UserOperation?.Invoke(userOperationModel);
                        break;
                    case "form_close":
                        var closeDialogModel = JsonUtils.Deserialize<WebToWindowsCloseDialog>(jsonMessage);
                        AddinWebView2CloseDialog?.Invoke(closeDialogModel);
                        break;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"[{this.GetType().Name}][CoreWebView2OnWebMessageReceived]");
            }
            
        }

        /// <summary>
        /// EnableDisable, Update and SendLoadDataToWeb differ only in the MessageType tag attached
        /// to the payload.
        /// </summary>
        public virtual void EnableDisable(WindowsToWebEnableDisableData data)
        {
            SendMessageToWeb(new WindowsToWebModel()
            {
                Data = data,
                MessageType = WindowsToWebTypes.ENABLE_DISABLE
            });
        }
        
        public virtual void Update(object data)
        {
            SendMessageToWeb(new WindowsToWebModel()
            {
                Data = data,
                MessageType = WindowsToWebTypes.UPDATE
            });
        }
        
        public virtual async Task UpdateAsync(object data)
        {
            await SendMessageToWebAsync(new WindowsToWebModel()
            {
                Data = data,
                MessageType = WindowsToWebTypes.UPDATE
            });
        }

        public void SendLoadDataToWeb(object data)
        {
            var windowsToWeb = new WindowsToWebModel()
            {
                Data = data,
                MessageType = WindowsToWebTypes.LOAD
            };
            SendMessageToWeb(windowsToWeb);
        }

        public async Task SendLoadDataToWebAsync(object data)
        {
            var windowsToWeb = new WindowsToWebModel()
            {
                Data = data,
                MessageType = WindowsToWebTypes.LOAD
            };
            await SendMessageToWebAsync(windowsToWeb);
        }

        private void SendMessageToWeb(WindowsToWebModel windowsToWebModel)
        {
            try
            {
                // The model is serialized to text, then that text is serialized again as a JSON
                // string literal, which is also a valid JavaScript literal. If the first step
                // yields {"a":1}, the script becomes fromWindows("{\"a\":1}"), so the page
                // receives a string it must parse itself.
                var stringData = JsonUtils.Serialize(windowsToWebModel);
                var escapedStringData = Newtonsoft.Json.JsonConvert.SerializeObject(stringData);
                // The returned task is not awaited, so this method returns before the script runs.
                // The Async variants wait for completion instead.
                this.CoreWebView2.ExecuteScriptAsync($"fromWindows({escapedStringData})");
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"[{this.GetType().Name}][SendMessageToWeb]");
            }
        }

        private async Task SendMessageToWebAsync(WindowsToWebModel windowsToWebModel)
        {
            try
            {
                var stringData = JsonUtils.Serialize(windowsToWebModel);
                var escapedStringData = Newtonsoft.Json.JsonConvert.SerializeObject(stringData);
                // Awaited, so callers resume only after the script has run, and failures of the
                // call land in the catch below.
                await this.CoreWebView2.ExecuteScriptAsync($"fromWindows({escapedStringData})");
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"[{this.GetType().Name}][SendMessageToWebAsync]");
            }
        }

        protected override void Dispose(bool disposing)
        {
            LogHelper.Info($"[{this.GetType().Name}] - Disposing");
            try
            {
                this.CoreWebView2InitializationCompleted -= WebView2OnCoreWebView2InitializationCompleted;
                // CoreWebView2 is null when initialization never completed, and then only the
                // control-level handler is removed.
                if (this.CoreWebView2 != null)
                {
                    this.CoreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
                    this.CoreWebView2.WebMessageReceived -= CoreWebView2OnWebMessageReceived;
                    this.CoreWebView2.DOMContentLoaded -= CoreWebView2OnDOMContentLoaded;
                }
                // Kept inside the try, so an exception from base disposal is logged instead of
                // thrown.
                base.Dispose(disposing);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"{this.GetType().Name}.Dispose");
            }
        }
    }
}
