using System.Linq;
using System.Net;
using RestSharp;

namespace DotNetUtils
{
    public static class RestSharpExtensions
    {
        /// <remarks>
        /// https://www.symantec.com/connect/articles/receiving-http-response-status-codes-api-integration
        /// In order to establish whether your web integration or code ran successfully, the response code, often 
        /// the metaphorical handshake between your own infrastructure/code and the API, must be acknowledged (Refer to the RFC for HTTP - RFC 2616). 
        /// This is derived from an HTTP response code. 
        /// http codes from 200 - 299 are success codes http://tools.ietf.org/html/rfc7231#section-6.3
        /// with 300 reserved for various redirects.
        /// some clients will treat 304 "not modified" as error, but we will not. Reserved for future use
        /// </remarks>
        public static bool IsSuccessStatusCode(this HttpStatusCode responseCode)
        {
            // Treats 200 through 399 as success, so redirects and 304 do not count as failures.
            var code = (int)responseCode;
            return code >= 200 && code < 400;
        }

        /// <summary>
        /// Http response can be success in more than one way
        /// 1. WE can get bad response code
        /// 2. We get good response code but there might be some restsharp issues like missing headers 
        /// </summary>
        public static bool IsSuccessful(this IRestResponse response)
        {
            // Both checks are needed: a transport failure gives status 0 with a non-completed
            // status, and a completed call can still carry an error code.
            return response.StatusCode.IsSuccessStatusCode() && response.ResponseStatus == ResponseStatus.Completed;
        }

        public static string GetFullError(this IRestResponse response)
        {
            if (response == null)
            {
                // A null response gives an empty string rather than throwing.
                return "";
            }

            // Message and content are each cut to 255 characters to keep log lines bounded.
            return string.Format("(code={0} error={1} content={2})",
                response.StatusCode, response.ErrorMessage.CutStringAndTrimIfNeeded(255), response.Content.CutStringAndTrimIfNeeded(255));
        }

        /// <summary>
        /// The request body as text, for logging; empty when the request has none.
        /// </summary>
        public static string Payload(this IRestRequest request)
        {
            var body = request?.Parameters.FirstOrDefault(p => p.Type == ParameterType.RequestBody);
            return body?.Value?.ToString() ?? "";
        }
    }
}
