/*
 * Json.NET shapes for the two forms of function error body that the resolver reads: a queries map,
 * and a list of per-query results whose errors carry a message.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AddinAPI.API
{
    public class FunctionsModel
    {
        /// <summary>
        /// The outer key is a query index such as "0". The inner map goes from a parameter name
        /// such as "DateAgg" to its string values.
        /// </summary>
        [JsonProperty("queries")]
        public Dictionary<string, Dictionary<string, List<string>>> Queries { get; set; }
    }

    public class FunctionsQueryResultsModel
    {
        [JsonProperty("query_results")]
        public List<QueryResultItem> QueryResults { get; set; }
    }

    public class QueryResultItem
    {
        [JsonProperty("res")]
        public List<object> Res { get; set; }

        [JsonProperty("client_key")]
        public string ClientKey { get; set; }

        [JsonProperty("error")]
        public QueryResultError Error { get; set; }
    }

    public class QueryResultError
    {
        [JsonProperty("msg")]
        public string Msg { get; set; }
    }
}
