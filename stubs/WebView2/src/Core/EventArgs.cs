// Stand-in for the WebView2 control (Edge renderer can't run here): the event arguments it raises.
using System;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _webMessageAsJson;

        public CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
        {
            Source = source;
            _webMessageAsJson = webMessageAsJson;
        }

        public string Source { get; }

        public string WebMessageAsJson => _webMessageAsJson;
    }

    public class CoreWebView2DOMContentLoadedEventArgs : EventArgs
    {
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public CoreWebView2InitializationCompletedEventArgs(Exception initializationException = null)
        {
            InitializationException = initializationException;
        }

        public bool IsSuccess => InitializationException == null;

        public Exception InitializationException { get; }
    }

    /// <summary>
    /// Both enums are empty here, whereas WebView2 names the kinds and reasons of a failed process,
    /// such as a browser or renderer exit.
    /// </summary>
    public enum CoreWebView2ProcessFailedKind { }

    public enum CoreWebView2ProcessFailedReason { }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind, CoreWebView2ProcessFailedReason reason, int exitCode)
        {
            ProcessFailedKind = kind;
            Reason = reason;
            ExitCode = exitCode;
        }

        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
        public CoreWebView2ProcessFailedReason Reason { get; }
        public int ExitCode { get; }
    }
}
