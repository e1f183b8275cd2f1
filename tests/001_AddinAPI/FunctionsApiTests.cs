using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AddinAPI.API;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using Talvezo.DotNet.ServerModels;
using Xunit;

namespace Tests.AddinAPI
{
    public class FunctionsApiTests : IDisposable
    {
        readonly BackendRun _b = new BackendRun();

        public void Dispose() => _b.Dispose();

        static FunctionDataQuery Query(string clientKey, string region) => new FunctionDataQuery
        {
            ClientKey = clientKey,
            Fields = new FunctionDataFields { ["Region"] = new FunctionDataField { Name = "Region", Values = new HashSet<object> { region } } }
        };

        [Fact]
        public async Task GetFunctionData_AnswersEachQueryForItsFilterValue()
        {
            var call = _b.Call();
            var api = new FunctionsAPI(_b.App.Object, _b.Ctrl);
            var (schemas, _) = await api.GetFunctions(call);
            var revenue = new Widget("book.xlsx", 101, 0, WidgetKind.Function) { Schema = schemas.Single(s => s.Id == 101) };
            var request = new FunctionDataRequest { Queries = new FunctionDataQueriesList { Query("q1", "North"), Query("q2", "South") } };

            var (data, http) = await api.GetFunctionData(call, revenue, request, false, null);

            Assert.True(http.Success);
            Assert.Equal(3500.0, Convert.ToDouble(data.FlatDataNew["q1"]["North"]));
            Assert.Equal(new[] { "South" }, data.FlatDataNew["q2"].Keys.ToArray());
            Assert.NotEqual(data.FlatDataNew["q1"]["North"], data.FlatDataNew["q2"]["South"]);
        }
    }
}
