/*
 * ServiceFixture starts the service once per test class. It creates a temp folder with one
 * spreadsheet and one text file, and points the service's REST base URL at an HttpListener on a
 * free loopback port. It runs console mode on a background thread with standard input blocked, and
 * connects a PipeClient to the service's pipe. Requests reaching the listener are recorded in
 * Posts, and pipe replies are parsed into Replies, from which Send picks the wanted type. Tests
 * share this one service and folder, so they look at the latest matching request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LormeVio;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyncInterfaces.Models;
using Xunit;

namespace Tests.LormeVio
{
    /// <summary>
    /// Runs the service once, in console mode, over a folder with one spreadsheet, with its
    /// server address pointed at a loopback listener; tests talk to it through PipeClient.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// ReadLine blocks until Stop is set, keeping console mode waiting until Dispose releases
        /// it.
        /// </summary>
        private class BlockingReader : TextReader
        {
            public readonly ManualResetEventSlim Stop = new ManualResetEventSlim();
            public override string ReadLine() { Stop.Wait(); return ""; }
        }

        private readonly BlockingReader _stdin = new BlockingReader();
        private readonly Thread _serviceThread;
        private readonly HttpListener _server = new HttpListener();
        /// <summary>
        /// Each entry pairs the method and raw URL, such as "POST /api/sync/logs", with the request
        /// body.
        /// </summary>
        public readonly ConcurrentQueue<(string path, string body)> Posts = new ConcurrentQueue<(string, string)>();
        /// <summary>
        /// Filled by the pipe client's data callback and drained by Send.
        /// </summary>
        public readonly BlockingCollection<JObject> Replies = new BlockingCollection<JObject>();
        public readonly PipeClient Client = new PipeClient();
        public readonly LormeVioService Service;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "lormevio-test-" + Guid.NewGuid().ToString("N"));
        public string Sheet => Path.Combine(Folder, "a.xlsx");

        public ServiceFixture()
        {
            global::DotNetUtils.LogHelper.InitLogger("LormeVio", Path.GetTempPath());
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Sheet, "");
            // A non-spreadsheet file that the managed-files reply must leave out.
            File.WriteAllText(Path.Combine(Folder, "notes.txt"), "");

            // Binding port 0 lets the system pick a free port. The listener is then stopped so
            // HttpListener can take that port.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint) tcp.LocalEndpoint).Port}/";
            tcp.Stop();
            _server.Prefixes.Add(url);
            _server.Start();
            new Thread(Serve) {IsBackground = true}.Start();

            Service = new LormeVioService(new[] {Folder});
            // The REST client is pointed at the listener before the service thread starts.
            Service.AppContext.RestClient.BaseUrl = new Uri(url);
            // Console input is swapped before console mode starts, so its reads reach the blocking
            // reader.
            Console.SetIn(_stdin);
            _serviceThread = new Thread(() => Service.StartConsoleAppMode(new string[0])) {IsBackground = true};
            _serviceThread.Start();

            // One callback can carry several JSON objects back to back, so the reader accepts
            // multiple content and queues each object separately.
            Client.OnData += json => {
                using (var reader = new JsonTextReader(new StringReader(json)) {SupportMultipleContent = true})
                    while (reader.Read())
                        Replies.Add(JObject.Load(reader));
            };
            Client.Run(Service.AppContext.PipeName);
            // Waits up to about ten seconds, 100 tries of 100 ms, for the pipe to connect.
            for (var i = 0; i < 100 && !Client.IsConnected; i++) Thread.Sleep(100);
        }

        private void Serve()
        {
            while (_server.IsListening) {
                try {
                    // GetContext throws once the listener is stopped, and the catch then ends the
                    // loop.
                    var ctx = _server.GetContext();
                    Posts.Enqueue((ctx.Request.HttpMethod + " " + ctx.Request.RawUrl, new StreamReader(ctx.Request.InputStream).ReadToEnd()));
                    // Every request gets a bare 200 response, so each call the service makes
                    // succeeds.
                    ctx.Response.StatusCode = 200;
                    ctx.Response.Close();
                } catch { return; }
            }
        }

        /// <summary>Sends one message and returns the reply of the given type.</summary>
        public JObject Send(NotifyMessageType type, string data, NotifyMessageType replyType)
        {
            Client.WriteString(JsonConvert.SerializeObject(new {Id = Guid.NewGuid().ToString(), MessageType = type.ToString(), Data = data}));
            var deadline = DateTime.UtcNow.AddSeconds(20);
            // Replies of other types are taken and dropped. Each wait shrinks to what remains of
            // the 20-second deadline and never goes below zero.
            while (Replies.TryTake(out var reply, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero))
                if ((string) reply["MessageType"] == replyType.ToString())
                    return reply;
            throw new TimeoutException("no " + replyType);
        }

        public void Dispose()
        {
            Client.Stop();
            // Releases the blocked ReadLine so console mode can return before the thread is
            // joined.
            _stdin.Stop.Set();
            _serviceThread.Join(TimeSpan.FromSeconds(30));
            // Stopping the listener also ends the Serve loop.
            _server.Stop();
            Directory.Delete(Folder, true);
        }
    }

    public class LormeVioServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _f;

        public LormeVioServiceTests(ServiceFixture f) { _f = f; }

        [Fact]
        public void StartedServiceAnswersThroughPipeClient()
        {
            var reply = _f.Send(NotifyMessageType.GetManagedFiles, null, NotifyMessageType.GetManagedFilesReply);

            Assert.True((bool) reply["Success"]);
            var files = JArray.Parse((string) reply["Data"]);
            Assert.Contains(_f.Sheet, files.Select(t => (string) t["FilePath"]));
            Assert.DoesNotContain(files, t => ((string) t["FilePath"]).EndsWith(".txt"));
        }

        [Fact]
        public void LoginKeepsSettingsWithProxyOff()
        {
            var login = _f.Send(NotifyMessageType.DoLogin, "{\"AccountType\":\"team\",\"UseProxy\":true}", NotifyMessageType.DoLoginReply);
            var user = _f.Send(NotifyMessageType.GetUserData, null, NotifyMessageType.GetUserDataReply);

            Assert.True((bool) login["Success"]);
            Assert.Equal("team", (string) JObject.Parse((string) user["Data"])["AccountType"]);
            // The login data asked for a proxy, but the stored settings keep it off.
            Assert.False(_f.Service.AppContext.ConfigSettings.UseProxy);
        }

        [Fact]
        public void BadLoginDataRepliesFailure()
        {
            // With null data there are no login settings to apply, and the reply reports failure.
            var login = _f.Send(NotifyMessageType.DoLogin, null, NotifyMessageType.DoLoginReply);

            Assert.False((bool) login["Success"]);
        }

        [Fact]
        public void ReSyncDirectoryPermissionsSendsEachSheetToServer()
        {
            var reply = _f.Send(NotifyMessageType.MsgReSyncDirectoryPermissions, null, NotifyMessageType.MsgReSyncDirectoryPermissionsReply);

            Assert.True((bool) reply["Success"]);
            // Last is used because the shared service may have posted permissions earlier.
            var post = _f.Posts.Last(p => p.path == "POST /api/sync/physical-permissions");
            var sent = JArray.Parse(post.body).Single(t => (string) t["filename"] == _f.Sheet);
            Assert.Equal(_f.Folder, (string) sent["location_uuid"]);
            // Windows sends the file's ACL; where there is none (Mono on Linux) the entry says why.
            Assert.Equal(Environment.OSVersion.Platform == PlatformID.Unix, (bool) sent["has_error"]);
            // Reads error_info when has_error is set and connection_permissions otherwise; either
            // must be non-empty.
            Assert.NotEmpty((string) sent[(bool) sent["has_error"] ? "error_info" : "connection_permissions"]);
        }

        [Fact]
        public void ServerLogsAreSentInBatchesOf50()
        {
            var logs = new ServerLogsManager();
            logs.Init(_f.Service.AppContext);
            for (var i = 0; i < 120; i++)
                logs.Add(new ServerLog {action = ServerLogs.ERROR_LOG, text = "line " + i});

            // Counts earlier log posts so that only the ones this flush sends are checked.
            var before = _f.Posts.Count(p => p.path == "POST /api/sync/logs");
            Assert.True(logs.Flush());
            var batches = _f.Posts.Where(p => p.path == "POST /api/sync/logs").Skip(before)
                .Select(p => JObject.Parse(p.body)).ToList();

            // The 120 queued logs split into batches of 50, 50 and 20.
            Assert.Equal(new[] {50, 50, 20}, batches.Select(b => ((JArray) b["logs"]).Count));
            Assert.Equal(_f.Service.AppContext.MachineKey, (string) batches[0]["machine_id"]);
            // A second flush with nothing left queued returns false.
            Assert.False(logs.Flush());
            logs.End();
        }

        [Fact]
        public void SheetCreatedInFolderIsUploaded()
        {
            var sub = Directory.CreateDirectory(Path.Combine(_f.Folder, "sub")).FullName;
            File.WriteAllText(Path.Combine(sub, "b.xlsx"), "b");

            // The upload path uses the escaped root folder and only the file name, even though the
            // file sits in sub.
            var put = $"PUT /api/sync/folders/{Uri.EscapeDataString(_f.Folder)}/files/b.xlsx";
            // Polls up to 300 times at 100 ms, about 30 seconds, for the upload request.
            for (var i = 0; i < 300 && !_f.Posts.Any(p => p.path == put); i++) Thread.Sleep(100);

            Assert.Contains(_f.Posts, p => p.path == put);
            // A new folder under an auto-sync root gets its own config, syncing by itself.
            Assert.True(SyncFileConfig.GetConfig(sub).AutoSync);
        }

        [Fact]
        public void BlankOrNullMessageIsRejected()
        {
            // A blank message and the JSON literal null are both refused.
            Assert.False(_f.Service.AppContext.MessageHandler.OnMessage(" ", 0));
            Assert.False(_f.Service.AppContext.MessageHandler.OnMessage("null", 0));
        }
    }
}
