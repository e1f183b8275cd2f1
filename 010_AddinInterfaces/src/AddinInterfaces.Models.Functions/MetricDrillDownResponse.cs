using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AddinInterfaces.Models.Functions
{
    /// <summary>
    /// Reads a metric drill-down body. It is either a row set of its own (the rows, then a header
    /// object with the fields), which stands for the whole metric, or an object whose "operands"
    /// hold one such row set per operand metric, each with its id, name and error.
    /// </summary>
    public static class MetricDrillDownResponse
    {
        /// <summary>Codes that carry no reason the user can act on.</summary>
        public static bool IsGenericFailure(string code)
            => string.IsNullOrEmpty(code) || string.Equals(code, "INTERNAL_ERROR", StringComparison.OrdinalIgnoreCase);

        public static List<MetricDrillDownOperand> Parse(string content, out string unusable)
        {
            unusable = null;
            var operands = new List<MetricDrillDownOperand>();
            JToken root;
            try
            {
                root = string.IsNullOrWhiteSpace(content) ? null : JToken.Parse(content);
            }
            catch (Exception ex)
            {
                unusable = "not JSON: " + ex.GetType().Name;
                return operands;
            }
            if (root is JArray rows)
            {
                operands.Add(new MetricDrillDownOperand { Body = rows });
                return operands;
            }
            if (!(root is JObject obj) || !(obj["operands"] is JArray entries))
            {
                unusable = root == null ? "empty body" : "no operands";
                return operands;
            }
            foreach (var entry in entries)
            {
                var operand = new MetricDrillDownOperand();
                if (!(entry is JObject e))
                {
                    operand.Unusable = "operand is not an object";
                    operands.Add(operand);
                    continue;
                }
                operand.OperandMetricId = (int?)(e["operand_metric_id"] as JValue);
                operand.OperandName = (string)(e["operand_name"] as JValue);
                operand.ErrorCode = (string)(e["error_code"] as JValue);
                operand.Truncated = (bool?)(e["truncated"] as JValue) ?? false;
                if (e["error"] is JObject error)
                {
                    operand.Error = new MetricOperandError { Code = (string)(error["code"] as JValue), Message = (string)(error["message"] as JValue) };
                }
                var body = e["body"] ?? e["rows"];
                if (body is JArray array)
                {
                    operand.Body = array;
                }
                else if (body != null && body.Type != JTokenType.Null)
                {
                    operand.Unusable = "body is not a row set";
                }
                operands.Add(operand);
            }
            return operands;
        }

        /// <summary>The name of the values column of a row set: the field of the given id in its
        /// header, else the header's value field, else "value".</summary>
        public static string ValueColumnOf(JArray body, int? valueFieldId)
        {
            var header = body?.LastOrDefault() as JObject;
            if (header != null && valueFieldId.HasValue)
            {
                var field = (header["fields"] as JArray)?.OfType<JObject>()
                    .FirstOrDefault(f => (int?)(f["id"] as JValue) == valueFieldId);
                var name = (string)(field?["name"] as JValue);
                if (!string.IsNullOrEmpty(name)) return name;
            }
            var valueName = (string)(header?["value_field"]?["name"] as JValue);
            return !string.IsNullOrEmpty(valueName) ? valueName : "value";
        }
    }
}
