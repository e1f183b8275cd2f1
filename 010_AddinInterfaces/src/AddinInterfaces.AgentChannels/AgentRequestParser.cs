using AddinInterfaces.AgentChannels.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AddinInterfaces.AgentChannels
{
    /// <summary>
    /// Reads an agent request's JSON ({requestId, commandId, timeoutMs, params}). Invalid JSON
    /// throws; parameters that can't be read as values come back as an error text.
    /// </summary>
    public static class AgentRequestParser
    {
        public static AgentCommandRequest Parse(string json, out string paramError)
        {
            var o = JObject.Parse(json);
            var timeout = o["timeoutMs"];
            var request = new AgentCommandRequest
            {
                RequestId = (string)o["requestId"],
                CommandId = (string)o["commandId"],
                TimeoutMs = timeout != null && timeout.Type == JTokenType.Integer ? (int?)timeout : null
            };
            request.Params = CoerceParamsToken(o["params"], out paramError);
            return request;
        }

        /// <summary>
        /// Turns "params" into name/text pairs: an absent or null token gives none, scalars
        /// give their invariant text, arrays and objects their compact JSON. Anything but an
        /// object (or a string holding one) is an error.
        /// </summary>
        public static Dictionary<string, string> CoerceParamsToken(JToken token, out string error)
        {
            error = null;
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return result;
            if (token.Type == JTokenType.String)
            {
                var text = (string)token;
                if (string.IsNullOrWhiteSpace(text))
                    return result;
                try { token = JToken.Parse(text); }
                catch (Exception ex)
                {
                    error = $"params is not a JSON object: {ex.Message}";
                    return result;
                }
            }
            if (!(token is JObject obj))
            {
                error = $"params must be a JSON object (got {token.Type})";
                return result;
            }
            foreach (var p in obj.Properties())
            {
                switch (p.Value.Type)
                {
                    case JTokenType.Null:
                    case JTokenType.Undefined:
                        break;
                    case JTokenType.Object:
                    case JTokenType.Array:
                        result[p.Name] = p.Value.ToString(Newtonsoft.Json.Formatting.None);
                        break;
                    case JTokenType.Boolean:
                        result[p.Name] = (bool)p.Value ? "true" : "false";
                        break;
                    default:
                        result[p.Name] = Convert.ToString(((JValue)p.Value).Value, CultureInfo.InvariantCulture);
                        break;
                }
            }
            return result;
        }
    }
}
