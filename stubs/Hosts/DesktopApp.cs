// Stand-in for the desktop app (TalveZoSync) while an add-in runs: it reads each command the add-in's ExternalAppAPI
// writes to the commands file in the add-in's storage folder and, where the add-in waits for a reply, answers in
// replies/reply_{addinGuid}.txt as a user who takes the first offer: the first function, table, global filter, filter
// value, report, dashboard or widget that the command carries or the backend offers (asked over HTTP, as the app asks), a
// new filebox named after the file, the document's tags, a formula of the first function, the date DESKTOP_APP_DATE
// (yyyy-MM-dd) or else today, yes to a confirmation, the organization's currency. A command with nothing to offer, or a
// window that only closes, is closed as a user closes it; one the add-in waits on for nothing is only read.
// Linked into stubs/ExcelHost, stubs/PowerPointHost and the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Hosts
{
    internal sealed class DesktopApp : IDisposable
    {
        private readonly string _storage, _backend;
        private volatile bool _stopped;

        /// <summary>Each command read, with its data, in order.</summary>
        public readonly List<KeyValuePair<string, JObject>> Read = new List<KeyValuePair<string, JObject>>();

        /// <summary>Replies a user gives instead of the first offer, taken in turn by the commands that wait on them.</summary>
        public readonly Queue<string> Choices = new Queue<string>();

        /// <summary>
        /// In tests: how long a command may stay unread. Past it the window is closed (updateState), which ends the
        /// add-in's wait; a command the add-in was waiting on (it reads the close) is named in <see cref="TimedOut"/>.
        /// </summary>
        public TimeSpan? Timeout;

        /// <summary>The commands the add-in waited on past <see cref="Timeout"/>: not answered, or answered in a reply it does not read.</summary>
        public readonly List<string> TimedOut = new List<string>();

        private readonly List<Pending> _pending = new List<Pending>();

        private sealed class Pending { public string Guid, Command; public DateTime Until; public bool Answered, Closed; }

        public DesktopApp(string storage, string backend)
        {
            _storage = storage;
            _backend = backend.TrimEnd('/') + "/";
            var commands = Path.Combine(storage, "commands.txt");
            // A command left from an earlier run is not this run's to answer.
            var answered = ReadShared(commands);
            new Thread(() =>
            {
                while (!_stopped)
                {
                    Thread.Sleep(50);
                    try
                    {
                        Watch();
                        var text = ReadShared(commands);
                        var line = Regex.Match(text, @"^(\S+) talvezo-delimiter (.*) -eol\$", RegexOptions.Singleline);
                        if (text == answered || !line.Success)
                            continue;
                        answered = text;
                        var data = JObject.Parse(line.Groups[2].Value);
                        lock (Read) Read.Add(new KeyValuePair<string, JObject>(line.Groups[1].Value, data));
                        var replied = Answer(line.Groups[1].Value, data);
                        if (Timeout != null)
                            _pending.Add(new Pending { Guid = (string)data["addinGuid"], Command = line.Groups[1].Value, Until = DateTime.UtcNow + Timeout.Value, Answered = replied });
                    }
                    catch (Exception e) { Console.WriteLine($"desktop app: a command not answered: {e.Message}"); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => _stopped = true;

        /// <summary>
        /// The file's text, read as a watcher reads it: shared for writing, so that the add-in's write of its next command
        /// is never refused while the file is being read ("" when there is no file).
        /// </summary>
        internal static string ReadShared(string path)
        {
            if (!File.Exists(path)) return "";
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// A reply read by the add-in ends its watch; a command unread past the time-out gets the close, and if the
        /// add-in reads that (it was waiting), the command timed out. A command nothing waits on leaves its close unread.
        /// </summary>
        private void Watch()
        {
            foreach (var p in _pending.ToList())
            {
                var unread = File.Exists(Path.Combine(_storage, "replies", $"reply_{p.Guid}.txt"));
                if (!unread && (p.Answered || p.Closed))
                {
                    _pending.Remove(p);
                    if (p.Closed)
                        lock (TimedOut) TimedOut.Add(p.Command);
                }
                else if (DateTime.UtcNow >= p.Until && p.Closed)
                    _pending.Remove(p);
                else if (DateTime.UtcNow >= p.Until)
                {
                    Write(p.Guid, "updateState", new JObject { ["action"] = "webClientClosed_byUser" });
                    p.Closed = true;
                    p.Until = DateTime.UtcNow.AddSeconds(3);
                }
            }
        }

        private JToken Get(string path) => JToken.Parse(new WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString(_backend + path));

        /// <summary>The first of the backend's items (of those <paramref name="which"/> takes) whose id is not among those the command says are taken.</summary>
        private JToken First(string path, JToken taken = null, Func<JToken, bool> which = null) =>
            Get(path).FirstOrDefault(o => (which == null || which(o)) && taken?.Any(t => (int)t == (int)o["id"]) != true);

        private JToken Post(string path, JObject item) =>
            JToken.Parse(new WebClient { Encoding = System.Text.Encoding.UTF8, Headers = { [HttpRequestHeader.ContentType] = "application/json" } }.UploadString(_backend + path, item.ToString(Formatting.None)));

        private static JObject Item(JToken item) => item == null ? null : new JObject { ["id"] = item["id"], ["name"] = item["name"] };

        private bool Answer(string command, JObject data)
        {
            string reply = null;
            JToken body = null;
            switch (command)
            {
                case "manage_functions":
                    reply = "selectFunction"; body = Item(First("api/functions")); break;
                case "manage_tables":
                    // The ribbon's manage window offers a table to add (selectTable); the add window (tableId -1) and the
                    // edit window (the table under the selection) answer editTable, for the table named or the first not in use.
                    var named = (int?)data["tableId"] ?? 0;
                    reply = data["tableId"]?.Type == JTokenType.Integer ? "editTable" : "selectTable";
                    body = Item(named > 0 ? Get("api/extables").FirstOrDefault(t => (int)t["id"] == named) : First("api/extables", data["usedTables"]));
                    break;
                case "globalFilters":
                case "open_unified_filters":
                    var kind = command == "globalFilters" ? "GlobalFilter" : "UnifiedFilter";
                    reply = Choose("add" + kind, "remove" + kind);
                    body = reply.StartsWith("add") ? Item(First("api/global_filters", data["filterIds"]))
                        : data["filterIds"].Any() ? new JObject { ["id"] = data["filterIds"][0] } : null;
                    // The unified window also answers the filters' order after the change.
                    if (body != null && kind == "UnifiedFilter")
                        body["filters"] = new JArray(data["filterIds"].Where(f => (int)f != (int)body["id"]).Concat(reply.StartsWith("add") ? new[] { body["id"] } : new JToken[0]));
                    break;
                case "manage_report_builder":
                case "manage_budget_builder":
                    // The first report (or budget, by its kind) not already in the workbook.
                    var builder = command == "manage_report_builder" ? "report" : "budget";
                    var report = First("api/exreports/reports", data["usedReports"] ?? data["usedBudgets"], o => ((string)o["kind"] ?? "report") == builder);
                    reply = builder == "report" ? "exportReportBuilder" : "exportBudgetBuilder";
                    body = report == null ? null : new JObject { ["reportId"] = report["id"], ["generatedReportId"] = report["id"] };
                    break;
                case "open_filter_values":
                    var filter = (int)data["activeFilterId"];
                    var value = Get($"api/global_filters/{filter}/values").FirstOrDefault();
                    reply = "updateFilterValues";
                    body = value == null ? null : new JObject { ["filterId"] = filter, ["values"] = new JArray(value) };
                    break;
                case "open_date_picker":
                    var date = DateTime.TryParse(Environment.GetEnvironmentVariable("DESKTOP_APP_DATE"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var set) ? set : DateTime.UtcNow.Date;
                    reply = "datePickerResult";
                    body = new JObject { ["currentDate"] = ((long)(date.AddHours(12) - new DateTime(1970, 1, 1)).TotalSeconds).ToString(), ["format"] = data["format"] };
                    break;
                case "fx_conversion":
                    reply = "fxResult"; body = new JObject { ["currencyCode"] = Get("api/organization")["currency"] }; break;
                case "open_import_widget":
                    var widget = First("api/metrics", data["existingWidgets"]);
                    reply = "importWidget";
                    body = widget == null ? null : new JObject { ["widgetLink"] = $"dr_chart:{widget["id"]}", ["isWithInsights"] = data["insightsEnabled"] };
                    break;
                case "open_embed_range_in_dashboard":
                    var dashboard = data["dashboards"].FirstOrDefault();
                    reply = "embedRangeInDashboard";
                    body = dashboard == null ? null : new JObject { ["selectedDashboard"] = dashboard, ["selectedWidget"] = new JObject { ["name"] = (string)data["address"] } };
                    break;
                case "open_welcome_new_embedded_range":
                    reply = "welcomeEmbeddedRange"; body = new JObject { ["selectRange"] = true }; break;
                case "open_embed_range_success":
                    reply = "embedRangeSuccess"; body = new JObject(); break;
                case "get_connect_params":
                    // A new filebox (id 0) named after the file, with the backend's tag configuration, each tag at its first value.
                    var configs = Get("api/documents/version_tags").Where(t => t["values"] is JArray).ToList();
                    reply = "connectedFilebox";
                    body = new JObject
                    {
                        ["id"] = 0, ["document_name"] = Path.GetFileNameWithoutExtension((string)data["filePath"]),
                        ["tags_config_str"] = new JArray(configs).ToString(Formatting.None),
                        ["tags"] = new JArray(configs.Select(c => new JObject { ["id"] = c["id"], ["name"] = c["name"], ["value"] = c["values"].FirstOrDefault() }))
                    };
                    break;
                case "fileInfo":
                    // The version's document, its tags kept as they are.
                    var version = Get("api/documents/versions").FirstOrDefault(v => (int)v["id"] == ((int?)data["versionId"] ?? 0));
                    reply = "tagsChanged";
                    body = version == null ? null : new JObject { ["id"] = version["parent_id"], ["tags"] = version["tags"] ?? new JArray() };
                    break;
                case "open_get_data_first_screen":
                case "open_excel_connect_formula_builder":
                    // The backend's first function, called by its name in the workbook.
                    var function = First("api/functions");
                    reply = "sendBuildedFormula";
                    body = function == null ? null : new JObject { ["functionId"] = function["id"].ToString(), ["formula"] = $"=DR.GET({Regex.Replace((string)function["name"], @"\W", "_")})" };
                    break;
                case "open_refresh_connect":
                    reply = "sendRefresh"; body = new JObject { ["isRefresh"] = true }; break;
                case "dynamic_range_add_edit":
                    // The range edited, else a new one on the template (the backend's first) made on the backend, as the app does.
                    var range = (int?)data["tableId"] > 0 ? Get("api/templates/dynamic_range").FirstOrDefault(r => (int)r["id"] == (int)data["tableId"])
                        : Post("api/templates/dynamic_range", new JObject { ["name"] = data["dynamicRangeName"], ["template_id"] = data["templateId"]?.Type == JTokenType.Integer ? data["templateId"] : First("api/templates")?["id"] });
                    reply = "addEditDynamicRange"; body = Item(range); break;
                case "open_forecast_module_design":
                    // The columns already chosen, else the range's first column; the formula and its scope kept.
                    reply = "forecastModuleDesign";
                    body = new JObject { ["columns"] = data["columns"] is JArray { Count: > 0 } columns ? columns : new JArray(data["columnsRange"]?["startColumn"] ?? data["columnsRange"]?["StartColumn"]), ["formula"] = data["formula"], ["applyTo"] = data["applyTo"] };
                    break;
                case "open_manage_embedded_ranges":
                    reply = "manageEmbeddedRanges"; body = new JObject { ["commands"] = new JArray() }; break; // the list kept as it is
                case "open_reminder_new_embedded_range":
                    reply = "reminderEmbeddedRange"; body = new JObject { ["showAgain"] = true }; break;
                case "open_embed_range_failure":
                    reply = "embedRangeFailure"; body = new JObject { ["tryAgain"] = false }; break;
                case "open_new_version":
                    reply = "downloadNewVersion"; body = new JObject(); break;
                case "open_formula_data_explorer":
                    var explored = First("api/functions");
                    reply = "exportTable"; body = explored == null ? null : new JObject { ["function"] = Item(explored) }; break;
                // Windows that only close.
                case "open_sync_connect":
                case "open_connect_lookups":
                case "open_functions_management":
                case "open_gift_modal":
                case "invite_user": // no one to invite: the backend lists no users
                    break;
                // The confirmations, answered yes (their replies carry no body).
                case "open_confirmation_dialog": reply = Choose("confirmationDialogOpened", "confirmationDialogUnavailable"); body = ""; break;
                case "open_submit_scan_confirmation": reply = Choose("submitScanAnyway", "submitScanCancel"); body = ""; break;
                case "open_agent_announcement": reply = Choose("agentAnnouncementShown", "agentAnnouncementUnavailable"); body = ""; break;
                // The invite answered "later": switching now opens a web page, which a stand-in does not.
                case "open_js_migration_invite": reply = Choose("jsMigrationSwitchLater", "jsMigrationSwitchNow", "jsMigrationInviteUnavailable"); body = ""; break;
                default: return false;
            }
            Write((string)data["addinGuid"], body == null ? "updateState" : reply, body ?? new JObject { ["action"] = "webClientClosed_byUser" });
            return true;
        }

        /// <summary>The first offer, unless the next choice queued is one of this command's replies.</summary>
        private string Choose(params string[] replies)
        {
            lock (Choices)
                return Choices.Count > 0 && replies.Contains(Choices.Peek()) ? Choices.Dequeue() : replies[0];
        }

        private void Write(string guid, string reply, JToken body)
        {
            var replies = Directory.CreateDirectory(Path.Combine(_storage, "replies")).FullName;
            var json = body.Type == JTokenType.String ? (string)body : body.ToString(Formatting.None);
            File.WriteAllText(Path.Combine(replies, $"reply_{guid}.txt"), $"{reply} talvezo-delimiter {json}-eol$\n\r");
            Console.WriteLine($"desktop app: answered {reply} {json}");
        }
    }
}
