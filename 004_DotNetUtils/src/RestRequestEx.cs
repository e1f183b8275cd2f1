using RestSharp;

namespace DotNetUtils
{
    public class RestRequestEx : RestSharp.RestRequest
    {
        public RestRequestEx(string resource, Method method) : base(resource, method)
        {
            
        }

        /// <summary>
        /// Carries the per-request context; nothing here reads it.
        /// </summary>
        public IRestClientContextInfo ClientContextInfo { get; set; }
    }
}
