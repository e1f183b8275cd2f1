/*
 * General helpers: Win32 error text, null-tolerant ToString, URL parsing, Json.NET and
 * XmlSerializer conversions, and Basic-auth header values. It also provides a multipart file
 * upload over HttpClient and a retried request over HttpWebRequest. The upload and request methods
 * log through LogHelper and report failure through their return values instead of throwing.
 * WindowWrapper lets a raw window handle be passed where Windows Forms expects an owner window.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using Newtonsoft.Json.Converters;

namespace DotNetUtils
{
    public static class Utils
    {
        public static string GetWin32ErrorAsString(Int32 iErr)
        {
            // The Win32Exception built from the code supplies the system message text, giving
            // "err=<message>, code=<number>".
            return string.Format("err={0}, code={1}", new System.ComponentModel.Win32Exception(iErr).Message, iErr);
        }

        public static string ToStringOrDefault(this object obj, string def)
        {
            // Only null gets def; an object whose ToString returns "" is passed through as it is.
            if (obj == null)
            {
                return def;
            }

            return obj.ToString();
        }

        public static string ToStringOrEmpty(this object obj)
        {
            return obj.ToStringOrDefault("");
        }

        public static string ToStringOrNull(this object obj)
        {
            if (obj == null)
            {
                return null;
            }

            return obj.ToString();
        }

        public static string GetHostName()
        {
            return Dns.GetHostName();
        }

        public static string CombineUrl(string u1, string u2)
        {
            return new Uri(new Uri(u1), u2).ToString();
        }

        public static string GetHostFromUrl(string u1)
        {
            Uri result;
            result = new Uri(u1);
            return result.Host;
        }

        public static T DeserializeJSON<T>(string json) where T : new()
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            // StringEnumConverter lets enum values appear in the JSON as their names.
            settings.Converters.Add(new StringEnumConverter());
            return JsonConvert.DeserializeObject<T>(json, settings);
        }


        public static string SerializeJSON<T>(T obj) where T : new()
        {
            // Writes enums as names, leaves out properties whose value is null, and produces no
            // indentation.
            JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings()
                {Converters = {new StringEnumConverter()}, NullValueHandling = NullValueHandling.Ignore});

            var result = new StringBuilder();
            using (var stringWriter = new StringWriter(result))
            {
                serializer.Serialize(stringWriter, obj);
            }

            return result.ToString();
        }

        /// <summary>
        /// SerializeJSON with its settings chosen: enums as names, null properties left out, and
        /// indented output.
        /// </summary>
        public static string SerializeJSON<T>(this T obj, bool enumsAsNames, bool ignoreNulls, bool indented = false)
        {
            // Unlike the overload above there is no new() constraint, and the caller chooses each
            // setting. With both flags false, enums come out as numbers and null properties are
            // written as null.
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = ignoreNulls ? NullValueHandling.Ignore : NullValueHandling.Include,
                Formatting = indented ? Formatting.Indented : Formatting.None
            };
            if (enumsAsNames)
                settings.Converters.Add(new StringEnumConverter());
            return JsonConvert.SerializeObject(obj, settings);
        }

        public static T DerializeObject<T>(string text)
        {
            // The root element of text must match what the XmlSerializer for T expects, or
            // Deserialize throws InvalidOperationException.
            XmlSerializer ser = new XmlSerializer(typeof(T));
            object obj = "";

            using (StringReader reader = new StringReader(text))
            {
                obj = ser.Deserialize(reader);
                reader.Close();
            }

            return (T) obj;
        }


        public static string APPLICATION_JSON = "application/json";
        public static string HTTP_GET = "GET";
        public static string HTTP_POST = "POST";
        public static string HTTP_PUT = "PUT";

        /// <summary>
        /// Returns only the Base64 of "user:password" in ASCII, without the "Basic " prefix, which
        /// HTTP adds itself. Characters outside ASCII become '?' before encoding.
        /// </summary>
        public static string GetAuthorization(string basicAuthUser, string basicAuthPassword) =>
            System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{basicAuthUser}:{basicAuthPassword}"));

        /// <summary>
        /// Posts the file as multipart form data to endPoint relative to serverUrl, and the result
        /// starts out as a failure. Success is set only on a 2xx reply. A non-success reply sets
        /// HttpCode and puts the response body in ErrorMsgHttp, while an exception puts its message
        /// there and leaves HttpCode at its default.
        /// </summary>
        public static MultiParamResultHttp UploadMultiPart(string filePath, string serverUrl, string endPoint,
            IWebProxy webProxy, AuthenticationHeaderValue authenticationHeaderValue, CookieCollection cookieCollection, string csrfToken,
            string fileNameParam, string contextType)
        {
            MultiParamResultHttp result = MultiParamResultHttp.Create(false, null, default, null, null, null);
            LogHelper.Info("Uploading " + filePath + " to " + serverUrl + " " + endPoint);
            string content = "";
            try
            {
                Uri url = new Uri(serverUrl);
                CookieContainer cookies = new CookieContainer();
                using (var httpClientHandler = new HttpClientHandler() {UseCookies = true, CookieContainer = cookies})
                {
                    // A proxy is used only when one is given. For null, UseProxy is false, so no
                    // proxy at all is applied, not even the system default.
                    var setProxy = httpClientHandler.UseProxy = webProxy != null;
                    httpClientHandler.Proxy = webProxy;
                    var httpClient = new HttpClient(httpClientHandler) {BaseAddress = url};
                    using (httpClient)
                    {
                        httpClient.DefaultRequestHeaders.Authorization = authenticationHeaderValue;
                        httpClient.DefaultRequestHeaders.Referrer = url;
                        // The timeout is 30 minutes, replacing HttpClient's 100-second default.
                        httpClient.Timeout = new TimeSpan(0, 30, 0);

                        var content2 = new MultipartFormDataContent
                        {
                            RestUtils.AddContentDispositionParam("application/json", "Accept"),
                            RestUtils.AddContentDispositionParam("application/x-www-form-urlencoded", "Content-Type"),
                            RestUtils.AddContentDispositionParam(filePath, fileNameParam)
                        };

                        // The cookies go into the container the handler was built with, so they
                        // are sent with the POST. A null collection throws into the catch below.
                        cookies.Add(cookieCollection);

                        // FileShare.ReadWrite lets the file be read while another process still
                        // has it open for writing.
                        using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite))
                        {
                            var stream = new StreamContent(fileStream);
                            if (!csrfToken.IsNullOrWhiteSpace())
                            {
                                // The CSRF header is set on the headers of the whole multipart
                                // body, not on the file part.
                                content2.Headers.Add("X-CSRFToken", csrfToken);
                            }

                            stream.Headers.Add("Content-Type", contextType);
                            stream.Headers.Add("Content-Disposition",
                                "form-data; name=\"file\"; filename=\"" + filePath + "\"");

                            content2.Add(stream, fileNameParam, Path.GetFileName(filePath));
                            // Blocking on Result makes the POST and the body read synchronous. A
                            // failure arrives as an AggregateException and is caught below.
                            HttpResponseMessage response = httpClient.PostAsync(endPoint, content2).Result;

                            if (response.Content != null)
                            {
                                content = response.Content.ReadAsStringAsync().Result;
                            }

                            if (!response.IsSuccessStatusCode)
                            {
                                LogHelper.Error(
                                    $"Upload Failed -> statusCode={response.StatusCode}, content={content},  file={filePath}");
                                result.HttpCode = response.StatusCode;
                                result.ErrorMsgHttp = content;
                                return result;
                            }

                            result.Success = response.IsSuccessStatusCode;
                            return result;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                result.ErrorMsgHttp = ex.Message;
                ex.LogExceptionError("Error in upload file " + filePath);
            }

            return result;
        }


        /// <summary>
        /// Makes up to retries attempts and returns the response body from the first one that
        /// succeeds. When every attempt fails, or retries is 0 or less, it returns "". Accept and
        /// Content-Type default to application/json when blank, and a body is written only for
        /// POST, PATCH and PUT.
        /// </summary>
        public static string HTTP(string url, string postData, string method, string basicAuthUser,
            string basicAuthPassword, string contentType, string accept, WebHeaderCollection moreHeaders, int retries)
        {
            var responseFromServer = "";
            Stream dataStream = null;
            StreamReader reader = null;
            WebResponse response = null;
            var attempt = 1;
            while (attempt <= retries)
            {
                try
                {
                    // Create a request using a URL that can receive a post. 
                    var request = WebRequest.Create(url) as HttpWebRequest;
                    request.Method = method;
                    request.Accept = string.IsNullOrWhiteSpace(accept) ? APPLICATION_JSON : accept;
                    request.ContentType = string.IsNullOrWhiteSpace(contentType) ? APPLICATION_JSON : contentType;
                    if (!string.IsNullOrEmpty(basicAuthUser))
                    {
                        // Basic auth is added only when a user name is given. A null password
                        // still encodes as "user:".
                        request.Headers["Authorization"] = "Basic " +
                                                           GetAuthorization(basicAuthUser,
                                                               basicAuthPassword);
                    }

                    if (moreHeaders != null)
                    {
                        request.Headers.Add(moreHeaders);
                    }

                    if (request.Method == HTTP_POST || request.Method == "PATCH" || request.Method == HTTP_PUT)
                    {
                        // A null postData throws here; like any other error, it is logged and the
                        // loop tries again.
                        var byteArray = Encoding.UTF8.GetBytes(postData);

                        // Set the ContentLength property of the WebRequest.
                        request.ContentLength = byteArray.Length;

                        // Get the request stream.
                        dataStream = request.GetRequestStream();

                        // Write the data to the request stream.
                        dataStream.Write(byteArray, 0, byteArray.Length);
                        dataStream.Close();
                    }

                    // Get the response.
                    response = request.GetResponse();

                    // Get the stream containing content returned by the server.
                    dataStream = response.GetResponseStream();

                    // Open the stream using a StreamReader for easy access.
                    reader = new StreamReader(dataStream);

                    // Read the content.
                    responseFromServer = reader.ReadToEnd();

                    // finally still runs before this return and closes the reader, the stream and
                    // the response.
                    return responseFromServer;
                }
                catch (Exception ex)
                {
                    (ex as WebException)?.Response?.Close();
                    // An error status such as 404 arrives as a WebException. Its response is
                    // closed and the error logged with the URL, and the next attempt starts with
                    // no delay.
                    LogHelper.Warn("{0},e={1}", url, ex.ToString());
                }
                finally
                {
                    // The attempt count is increased here, so every try, failed or not, counts
                    // toward retries.
                    attempt++;
                    // Clean up the streams and the response.
                    if (reader != null)
                    {
                        reader.Close();
                    }

                    if (dataStream != null)
                    {
                        dataStream.Close();
                    }

                    if (response != null)
                    {
                        response.Close();
                    }
                }
            }

            // Reached only when every attempt failed. responseFromServer is assigned only just
            // before the successful return, so this is always "".
            return responseFromServer;
        }
    }

    /// <summary>
    /// Exposes a raw window handle as IWin32Window, so a handle from native code can be passed as
    /// the owner of a Windows Forms dialog.
    /// </summary>
    public class WindowWrapper : IWin32Window
    {
        private readonly IntPtr _hwnd;

        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        public IntPtr Handle
        {
            get { return _hwnd; }
        }
    }
}
