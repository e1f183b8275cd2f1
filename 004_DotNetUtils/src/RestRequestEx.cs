using RestSharp;

namespace DotNetUtils
{
    public class RestRequestEx : RestSharp.RestRequest
    {
        public RestRequestEx(string resource, Method method) : base(resource, method)
        {
            
        }

        /// <summary>
        /// logCalls false marks a request whose payload is not to be logged (the sync service's
        /// own log upload).
        /// </summary>
        public RestRequestEx(string resource, Method method, bool logCalls) : base(resource, method)
        {
            LogCalls = logCalls;
        }

        /// <summary>
        /// Carries the settings' trace id in the X-Trace-Id header and asks for compressed answers when allowed.
        /// </summary>
        public RestRequestEx(string resource, Method method, RestRequestSettings settings) : base(resource, method)
        {
            TraceId = (settings ?? new RestRequestSettings()).NewTraceId();
            if (settings?.AllowRestRequestCompression == true) AddHeader("Accept-Encoding", "gzip, deflate");
        }

        public string TraceId { get => Parameters.Find(p => p.Name == "X-Trace-Id")?.Value?.ToString(); set { Parameters.RemoveAll(p => p.Name == "X-Trace-Id"); if (value != null) AddHeader("X-Trace-Id", value); } }

        public bool LogCalls { get; } = true;

        /// <summary>
        /// Carries the per-request context; nothing here reads it.
        /// </summary>
        public IRestClientContextInfo ClientContextInfo { get; set; }
    }
}
