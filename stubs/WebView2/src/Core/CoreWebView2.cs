// Stand-in for the WebView2 control (Edge renderer can't run here): the page side of the control.
// It records what it is told to show and run, and lets a host program or a test deliver the page's events.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly Control _view;

        public CoreWebView2(CoreWebView2Environment environment, Control view)
        {
            _view = view;
        }

        /// <summary>The address last navigated to.</summary>
        public string Source { get; private set; } = "about:blank";

        /// <summary>Every script handed to ExecuteScriptAsync, in order.</summary>
        public List<string> ExecutedScripts { get; } = new List<string>();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2DOMContentLoadedEventArgs> DOMContentLoaded;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void Navigate(string uri)
        {
            Source = uri;
            _view?.Invalidate();
            // The page's DOM is ready once the caller's current work is done, as with the real renderer.
            var context = SynchronizationContext.Current;
            if (context != null)
            {
                context.Post(_ => DeliverDOMContentLoaded(), null);
            }
            else
            {
                DeliverDOMContentLoaded();
            }
        }

        /// <summary>No script engine runs here: the script is recorded and its result is JSON null.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            ExecutedScripts.Add(javaScript);
            _view?.Invalidate();
            return Task.FromResult("null");
        }

        /// <summary>Answers Page.captureScreenshot by drawing the control; other methods are not available.</summary>
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            if (methodName != "Page.captureScreenshot")
            {
                throw new NotSupportedException(methodName);
            }
            var clip = JObject.Parse(parametersAsJson)["clip"];
            int width = clip?.Value<int?>("width") ?? _view.Width;
            int height = clip?.Value<int?>("height") ?? _view.Height;
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                _view.DrawToBitmap(bitmap, new Rectangle(0, 0, width, height));
                bitmap.Save(stream, ImageFormat.Png);
                return Task.FromResult(new JObject { ["data"] = Convert.ToBase64String(stream.ToArray()) }.ToString());
            }
        }

        /// <summary>The page posts a message (window.chrome.webview.postMessage), given as its JSON.</summary>
        public void DeliverWebMessage(string webMessageAsJson)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, webMessageAsJson));
        }

        public void DeliverDOMContentLoaded()
        {
            DOMContentLoaded?.Invoke(this, new CoreWebView2DOMContentLoadedEventArgs());
        }
    }
}
