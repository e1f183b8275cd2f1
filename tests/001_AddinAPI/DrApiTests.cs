using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AddinAPI.API;
using AddinAPI.Urls;
using AddinInterfaces.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.AddinAPI
{
    public class DrApiTests : IDisposable
    {
        readonly BackendRun _b = new BackendRun();

        public void Dispose() => _b.Dispose();

        [Fact]
        public async Task GetServerVersion_ReadsTheBackendsVersion()
        {
            var version = await new DrAPI(_b.App.Object, _b.Ctrl, new TableUrls("m")).GetServerVersion(_b.Call());

            Assert.Equal("1.0.0-standin", version?.Version);
        }

        // The add-in's poll (its timer's job): a version uploaded to the document of an open workbook, connected through
        // its synced folder's location, makes the workbook's version no longer the latest.
        [Fact]
        public async Task Poll_ReportsANewerVersionOfTheOpenWorkbooksDocument()
        {
            int Post(string path, string body) => (int)JObject.Parse(Encoding.UTF8.GetString(_b.Server.Handle("POST", path, new NameValueCollection(), body).Body))["id"];
            var api = new DrAPI(_b.App.Object, _b.Ctrl, new TableUrls("m"));
            var doc = Post("api/documents", "{\"name\":\"book.xlsx\",\"location_uuid\":\"loc-1\"}");
            Post($"api/documents/{doc}/versions", "{}");
            var context = _b.Call();
            var files = new ManagedFileServerDatas { [context.File.FilePath] = context.File };
            context.File.LoadFromDocumentResponse((await api.CheckDocumentByUuid(context, "book.xlsx", "loc-1")).document);
            Assert.True(context.File.IsLatestVersion);

            Post($"api/documents/{doc}/versions", "{}");
            var (polled, _) = await api.AddinPolling(new List<int>(), new List<int>(), files.GetAllOpenedFilesVersionIds(), CancellationToken.None);

            Assert.True(files.LoadFromOpenFilesReports(polled.TrackedVersions));
            Assert.False(context.File.IsLatestVersion);
        }
    }
}
