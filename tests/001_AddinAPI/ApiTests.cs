using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using AddinAPI.API;
using AddinAPI.Urls;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.AddinAPI
{
    public class ApiTests : IDisposable
    {
        readonly BackendRun _b = new BackendRun();

        /// <summary>
        /// Each call builds a new TablesAPI. The cache test keeps one instance in a local so that
        /// both reads go through the same object.
        /// </summary>
        TablesAPI Tables() => new TablesAPI(_b.App.Object, _b.Ctrl, new TableUrls("m"));

        public void Dispose() => _b.Dispose();

        [Fact]
        public async Task GetTableData_FetchesTheTableGroupedByItsRows()
        {
            // One call context serves both requests, so the schema and the data are read for the
            // same workbook.
            var call = _b.Call();
            var (schemas, _) = await Tables().GetTables(call);
            // Table 201, its North total of 3500 and its three rows come from the data.json seed
            // that BackendRun hands the server.
            var table = new Widget("book.xlsx", 201, 0, true) { Schema = schemas.Single(s => s.Id == 201) };

            var (data, http) = await Tables().GetTableData(call, table, new FilterValuesList(), new FilterValuesList(), null);

            Assert.True(http.Success);
            // Each row is keyed by its first column (the row label), and its second column is read
            // as a double.
            var rows = data.WidgetDataForTable.Data.ToDictionary(r => r[0].ToString(), r => Convert.ToDouble(r[1]));
            Assert.Equal(3500.0, rows["North"]);
            Assert.Equal(3, rows.Count);
        }

        [Fact]
        public async Task GetTables_AnswersFromTheCacheUntilItIsDeleted()
        {
            var api = Tables();
            var call = _b.Call();
            await api.GetTables(call);
            // Posted straight to the server, so the API object that has already listed the tables
            // is not told of the new one.
            _b.Server.Handle("POST", "api/extables", new NameValueCollection(), "{\"name\":\"Units by product\",\"template_id\":1}");

            var (cached, _) = await api.GetTables(call);
            // The second read is answered from the cache filled by the first, so the new table is
            // missing.
            Assert.DoesNotContain(cached, t => t.Name == "Units by product");

            api.DeleteTablesCache();
            // Once the cache is deleted, the next read goes to the server and sees the table
            // posted above.
            var (fresh, http) = await api.GetTables(call);
            Assert.True(http.Success);
            Assert.Contains(fresh, t => t.Name == "Units by product");
        }

        [Fact]
        public async Task GetSchemas_FetchesTheTemplates()
        {
            var (templates, http) = await new TemplatesAPI(_b.App.Object, _b.Ctrl).GetSchemas(_b.Call());

            Assert.True(http.Success);
            Assert.Contains(templates, t => t.Id == 1);
        }

        [Fact]
        public async Task GetGlobalFilter_UnknownFilterFailsWithTheServersAnswer()
        {
            var (filter, http) = await new GlobalFiltersAPI(_b.App.Object, _b.Ctrl).GetGlobalFilter(_b.Call(), 999, false);

            Assert.Null(filter);
            Assert.False(http.Success);
            // Filter 999 is not in the seed data. The server's 404 comes back in the HTTP result,
            // with a null filter.
            Assert.Equal(HttpStatusCode.NotFound, http.HttpCode);
        }

        [Fact]
        public async Task GetSchemas_AfterAFetchByIdsStillAnswersEveryRange()
        {
            var call = _b.Call();
            var api = new DynamicRangesAPI(_b.App.Object, _b.Ctrl, new DynamicRangesUrls("m"));
            // Handle returns the server's response; its Body bytes are the created range as JSON,
            // from which the id is read.
            var regions = _b.Server.Handle("POST", "api/templates/1/dynamic_range", new NameValueCollection(), "{\"name\":\"Regions\"}");
            _b.Server.Handle("POST", "api/templates/1/dynamic_range", new NameValueCollection(), "{\"name\":\"Products\"}");

            // A fetch narrowed to the Regions id comes first. The unfiltered fetch after it must
            // still list both ranges, so the narrowed fetch must not leave a partial list in place
            // of the whole.
            await api.GetSchemas(call, new List<int> { (int)JObject.Parse(Encoding.UTF8.GetString(regions.Body))["id"] }, null);
            var (all, http) = await api.GetSchemas(call);

            Assert.True(http.Success);
            Assert.Equal(new[] { "Products", "Regions" }, all.Select(s => s.Name).OrderBy(n => n));
        }

        [Fact]
        public async Task Delete_RefusedByTheServerIsRecordedAsADataError()
        {
            var call = _b.Call();
            var (deleted, http) = await new DynamicRangesAPI(_b.App.Object, _b.Ctrl, new DynamicRangesUrls("m"))
                .Delete(call, new DynamicRangeSchema { Id = 77, TemplateId = 1 }, null);

            Assert.False(deleted);
            Assert.Equal(HttpStatusCode.NotFound, http.HttpCode);
            // Errors is the DataErrorsAPI wired into Ctrl. The refusal is recorded there under the
            // call's file path as its only entry, carrying the same 404.
            Assert.Equal(HttpStatusCode.NotFound, _b.Errors.Get(call.FilePath).Values.Single().MultiParamResultHttp.HttpCode);
        }
    }
}
