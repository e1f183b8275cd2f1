using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AddinAPI.API;
using AddinAPI.Urls;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using Newtonsoft.Json.Linq;
using SyncInterfaces.Models;
using Talvezo.DotNet.ServerModels;
using Xunit;

namespace Tests.AddinAPI
{
    public class DrApiTests : IDisposable
    {
        readonly BackendRun _b = new BackendRun();

        public void Dispose() => _b.Dispose();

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

        // Repairing a table clones it (CloneTableWidget); adding that table afterwards asks for its schema as a table
        // (GetWidgetSchema, WidgetKind.Table), which answers the table itself, not the clone made from it.
        [Fact]
        public async Task GetWidgetSchema_OfAClonedTableAnswersTheTableNotItsClone()
        {
            _b.Ctrl.TemplatesAPI = new TemplatesAPI(_b.App.Object, _b.Ctrl);
            var api = new DrAPI(_b.App.Object, _b.Ctrl, new TableUrls("m"));
            var call = _b.Call();
            var (clone, cloned) = await api.CloneTableWidget(call, 201, WidgetBaseInfo.BuildWidgetKey(201, 0), "Sheet1");

            var (schema, http) = await api.GetWidgetSchema(call, 201, WidgetBaseInfo.BuildWidgetKey(201, 0), WidgetKind.Table);

            Assert.True(cloned.Success);
            Assert.NotEqual(201, clone.Id);
            Assert.True(http.Success);
            Assert.Equal(201, schema.Id);
            Assert.Equal("Revenue by region", schema.Name);
        }

        // Submitting and publishing upload the workbook as a file (RestSharp multipart): a new filebox (CreateFileBox),
        // then a new version of it (UploadFile), each answered as the document and the version made, holding the file sent.
        [Fact]
        public async Task Uploads_MakeADocumentThenANewVersionHoldingTheFileSent()
        {
            var api = new DrAPI(_b.App.Object, _b.Ctrl, new TableUrls("m"));
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            File.WriteAllBytes(file, new byte[] { 0x50, 0x4B, 3, 4 });
            var (created, _) = await api.CreateFileBox(file, "v1", "Budget", null, null, true, null, null, null, null, null, null, CancellationToken.None);
            File.WriteAllBytes(file, new byte[] { 0x50, 0x4B, 0xFF, 13, 10, 0x2D, 0x2D, 0 });
            var tags = new TagsValues { new TagValue { name = "Status", value = "Final" } };
            var (next, result) = await api.UploadFile(_b.Call(), file, created.GetSafeDocumentId(), "v2", tags, true, created.GetSafeDocumentVersionId(), null, null, null, CancellationToken.None);
            await api.GetVersion(next.GetSafeDocumentVersionId(), file + ".got", CancellationToken.None);

            Assert.True(result.Success);
            Assert.Equal("Budget", created.document.name);
            Assert.Equal(created.document.id, next.document.id);
            Assert.True(next.GetSafeDocumentVersionId() > created.GetSafeDocumentVersionId());
            Assert.Equal(next.GetSafeDocumentVersionId(), next.document.latest_version_id);
            Assert.Equal("Final", next.document_version.tags.GetByName("Status").value);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(file + ".got"));
        }
    }
}
