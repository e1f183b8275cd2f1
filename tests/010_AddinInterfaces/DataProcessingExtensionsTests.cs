/*
 * Feeds DataProcessingExtensions.BuildFunctionData a function widget with schema id 12 and a
 * response built from query results. Each result carries a client key, an optional error and one
 * entry keyed by 2024 and EU. Values land in FlatDataNew under the client key and then under the
 * entry's keys joined by an underscore. Query errors land in NewFunctionErrors under the same
 * client key.
 */
using System.Collections.Generic;
using AddinInterfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using Xunit;

namespace Tests.AddinInterfaces
{
    public class DataProcessingExtensionsTests
    {
        private static Widget Function() => new Widget("a.xlsx", 12, 0) { Schema = new WidgetSchema { Id = 12, Aggfun = "sum" } };

        private static FunctionDataQueryResult Result(string clientKey, object value, string error = null) => new FunctionDataQueryResult
        {
            ClientKey = clientKey,
            QueryError = error == null ? null : new FunctionDataQueryResultError { Msg = error },
            Res = new FunctionDataQueryResultEntries
            {
                new FunctionDataQueryResultEntry { Key = new List<object> { "2024", "EU" }, Value = value }
            }
        };

        [Fact]
        public void FunctionDataIsKeyedByClientKeyAndJoinedKeys()
        {
            // The first value holds an HTML-escaped ampersand and is expected back decoded as R&D.
            var response = new FunctionDataResponse { QueryResults = new FunctionDataQueryResults { Result("k1", "R&amp;D"), Result("k2", 42.5) } };

            var data = DataProcessingExtensions.BuildFunctionData(Function(), response, null);

            Assert.Equal("R&D", data.FlatDataNew["k1"]["2024_EU"]);
            // Looking up 2024_eu finds the value stored under 2024_EU, so the inner key lookup is
            // expected to ignore case.
            Assert.Equal(42.5, data.FlatDataNew["k2"]["2024_eu"]);
            Assert.Empty(data.NewFunctionErrors);
        }

        [Fact]
        public void QueryErrorIsReportedAtTheCellOfItsKey()
        {
            var response = new FunctionDataResponse { QueryResults = new FunctionDataQueryResults { Result("k1", null, "Field &lt;Region&gt; does not exist") } };
            var function = Function();
            // Marks the 2024_EU cell of k1 as missing; the failed query then fills it with 0.
            function.ClientKeyToMissingValues["k1"] = new HashSet<string> { "2024_EU" };

            // The third argument maps client keys to cell addresses and supplies the error's
            // FullAddress.
            var data = DataProcessingExtensions.BuildFunctionData(function, response, new Dictionary<string, string> { ["k1"] = "Sheet1!C3" });

            var error = Assert.Single(data.NewFunctionErrors["k1"]);
            // The error message is HTML-decoded the same way values are.
            Assert.Equal("Field <Region> does not exist", error.Message);
            Assert.Equal("Sheet1!C3", error.FullAddress);
            Assert.Equal(0, data.FlatDataNew["k1"]["2024_EU"]);
        }
    }
}
