/*
 * Result objects that carry a success flag and a message in Data. The HTTP subclass adds the URL,
 * payload, status code, server error text, content and try count, plus checks that classify the
 * status code.
 */
using System.Net;

namespace DotNetUtils {
		public class MultiParamResult {
				public bool Success { get; set; }
				public string Data { get; set; }

				public static MultiParamResult Create(bool s = false, string msg = null) {
						return new MultiParamResult { Success = s, Data = msg };
				}

				public void Update(bool s, string data) {
						Success = s;
						Data = data;
				}
		}

		public class MultiParamResultHttp : MultiParamResult {
				public string    Url          { get; set; }
				public string    Payload      { get; set; }
				public HttpStatusCode HttpCode { get; set; }
				public string    ErrorMsgHttp { get; set; }
				public string    Content      { get; set; }
				public int       NumOfTries   { get; set; }

				/// <summary>
				/// A code of 0, meaning nothing was recorded, counts as authenticated; only 401 and
				/// 403 do not.
				/// </summary>
				public bool IsAuthenticated() => HttpCode != HttpStatusCode.Unauthorized && HttpCode != HttpStatusCode.Forbidden;

				/// <summary>
				/// The server's message for the user, else the call's own message.
				/// </summary>
				public string UserErrorMessage => string.IsNullOrWhiteSpace(ErrorMsgHttp) ? Data : ErrorMsgHttp;

				/// <summary>
				/// Data and ErrorMsgHttp stay null, so UserErrorMessage is null until one of them
				/// is set.
				/// </summary>
				public static MultiParamResultHttp CreateSuccess() {
						return new MultiParamResultHttp { Success = true, HttpCode = HttpStatusCode.OK };
				}

				/// <summary>
				/// code defaults to 0, which HasInternetConnection treats as no connection.
				/// </summary>
				public static MultiParamResultHttp Create(bool s = false, string msg = null, HttpStatusCode code = 0, string msgHttp = null, string url = null, string payload = null) {
						return new MultiParamResultHttp { Url = url, Payload = payload, Success = s, Data = msg, HttpCode = code, ErrorMsgHttp = msgHttp };
				}

				public bool IsForbidden() {
						return HttpCode == HttpStatusCode.Forbidden;
				}

				// Bad Gateway 502/ GatewayTimeout(504)
				public bool HasInternetConnection() {
						// Also false when no status was recorded (code 0).
						return (int)HttpCode != 0 && 
						       HttpCode != HttpStatusCode.BadGateway && 
						       HttpCode != HttpStatusCode.GatewayTimeout && 
						       HttpCode != HttpStatusCode.GatewayTimeout;
				}
		}
}
