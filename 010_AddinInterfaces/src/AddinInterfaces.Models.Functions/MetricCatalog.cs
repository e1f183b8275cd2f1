/*
 * Reads catalogue JSON into decoded widget schemas, whether the list comes as a bare array or sits
 * under "items" or "metrics".
 */
using System.Linq;
using AddinInterfaces.Models;
using DotNetUtils;
using Newtonsoft.Json.Linq;

namespace AddinInterfaces.Models.Functions
{
    /// <summary>Reads the metrics catalogue: a list of metric schemas, bare or under "items"/"metrics".</summary>
    public static class MetricCatalog
    {
        public static WidgetSchemas ParseSchemas(string content)
        {
            // Blank content becomes null and yields an empty list, while malformed JSON throws
            // from JToken.Parse.
            var root = string.IsNullOrWhiteSpace(content) ? null : JToken.Parse(content);
            // "items" is checked before "metrics", and a missing or non-array list becomes an
            // empty array, so {"metrics":{}} gives no schemas rather than null.
            var list = root as JArray ?? (root?["items"] ?? root?["metrics"]) as JArray ?? new JArray();
            var schemas = list.ToObject<WidgetSchemas>() ?? new WidgetSchemas();
            foreach (var schema in schemas.Where(s => s != null))
            {
                schema.DoDecode();
            }
            return schemas;
        }
    }
}
