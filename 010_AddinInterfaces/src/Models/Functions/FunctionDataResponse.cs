/*
 * Holds the server's reply to function data queries: a list of results, each with its client key,
 * entries of key parts and value, an optional error message and a performance summary. DoDecode
 * runs from the response down through each result, where only the client key is HTML-decoded.
 * Entry DoDecode does nothing and is not reached from a result.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DotNetUtils;
using SyncInterfaces.Interfaces;
using AddinInterfaces.Models.Performance;
using System.Linq;

namespace AddinInterfaces.Models.Functions
{
    [DataContract]
    public class FunctionDataResponse : ISafeJsonValues
    {
        [DataMember(Name = "query_results")]
        public FunctionDataQueryResults QueryResults { get; set; }

        public void DoDecode()
        {
            // A response with no query_results decodes nothing.
            QueryResults?.DoDecode();
        }
    }

    [DataContract]
    public class FunctionDataQueryResultError
    {
        [DataMember(Name = "Msg")]
        public string Msg { get; set; }
    }

    [DataContract]
    public class FunctionDataQueryResult : ISafeJsonValues
    {
        [DataMember(Name = "res")]
        public FunctionDataQueryResultEntries Res { get; set; }

        [DataMember(Name = "client_key")]
        public string ClientKey { get; set; }

        [DataMember(Name = "error")]
        public FunctionDataQueryResultError QueryError { get; set; }

        [DataMember(Name = "performance")]
        public RequestPerformanceSummary Performance { get; set; }

        public void DoDecode()
        {
            ClientKey = StringUtils.HtmlDecode(ClientKey);
        }
    }

    [DataContract]
    public class FunctionDataQueryResultEntry : ISafeJsonValues
    {
        [DataMember(Name = "k")]
        public List<object> Key { get; set; }

        /// <summary>
        /// Key parts are joined with "_" and then HTML-decoded, e.g. ["EU", 2020] gives "EU_2020";
        /// a null or empty key gives an empty string.
        /// </summary>
        public string AllKeys => Key.IsNullOrEmpty() ? "" : StringUtils.HtmlDecode(string.Join("_", Key));

        [DataMember(Name = "v")]
        public object Value { get; set; }

        public void DoDecode()
        {
        }
    }

    [DataContract]
    public class FunctionDataQueryResultEntries : List<FunctionDataQueryResultEntry>, ISafeJsonValues
    {
        public void DoDecode()
        {
            ForEach(a => a.DoDecode());
        }
    }

    public class FunctionDataQueryResults : List<FunctionDataQueryResult>, ISafeJsonValues
    {
        public void DoDecode()
        {
            ForEach(a => a.DoDecode());
        }
    }
}
