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

        public bool LogCalls { get; } = true;

        /// <summary>
        /// Carries the per-request context; nothing here reads it.
        /// </summary>
        public IRestClientContextInfo ClientContextInfo { get; set; }
    }
}
