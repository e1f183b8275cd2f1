/*
 * Tries the error message first, then the data, and returns the first non-blank "error_code" it
 * finds; blank bodies, bodies not starting with "{" and bodies that fail to parse are skipped,
 * giving null when neither yields a code.
 */
using DotNetUtils;
using Newtonsoft.Json.Linq;

namespace AddinInterfaces.Models.Filebox
{
    /// <summary>
    /// Reads the server's error code ("error_code") out of a refused request's answer.
    /// </summary>
    public static class ServerRefusalCode
    {
        public static string From(MultiParamResultHttp result)
        {
            // A null result makes both bodies null, so the method returns null.
            foreach (var body in new[] { result?.ErrorMsgHttp, result?.Data })
            {
                if (string.IsNullOrWhiteSpace(body) || !body.TrimStart().StartsWith("{"))
                    continue;
                try
                {
                    var code = JObject.Parse(body)["error_code"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(code))
                        return code;
                }
                catch (Newtonsoft.Json.JsonException)
                {
                }
            }
            return null;
        }
    }
}
