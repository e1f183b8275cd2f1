// Stand-in for the product's backend: a loopback HTTP server (HttpListener) that answers the routes the
// add-ins' *Urls classes name. It keeps what it is sent (tables, functions, filters, dynamic ranges,
// publish items, documents ...) and answers from that and from data.json (an organisation, a user,
// fields with a few rows of facts), computing function values, table rows and drill-downs from that data.
// Usage: Backend.exe [port] [data.json]   (port also from env BACKEND_PORT; default 5081)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public class Reply
    {
        public int Code = 200;
        public string ContentType = "application/json";
        public byte[] Body;
        public static Reply Json(JToken t, int code = 200) => new Reply { Code = code, Body = Encoding.UTF8.GetBytes(t.ToString(Formatting.None)) };
        public static Reply Error(int code, string errorCode, string msg) => Json(new JObject { ["error_code"] = errorCode, ["message"] = msg }, code);
        public static Reply File(byte[] bytes, string type) => new Reply { Body = bytes, ContentType = type };
    }

    public class BackendServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly JObject _data;
        readonly Dictionary<string, List<JObject>> _store = new Dictionary<string, List<JObject>>();
        readonly object _lock = new object();
        int _nextId = 1000;
        readonly Dictionary<string, long> _changedAt = new Dictionary<string, long>(); // "coll/id" -> unix seconds of its last PUT/POST
        const int PageRows = 5; // rows of a drill-down page
        public int Port { get; }
        public string BaseAddress => $"http://127.0.0.1:{Port}/";

        public BackendServer(int port, string dataFile)
        {
            Port = port;
            _data = JObject.Parse(System.IO.File.ReadAllText(dataFile));
            foreach (var kind in new[] { "functions", "metrics", "extables", "templates", "global_filters", "dashboards", "folders" })
                _store["api/" + kind] = (_data[kind] as JArray ?? new JArray()).Cast<JObject>().Select(o => (JObject)o.DeepClone()).ToList();
            _store["api/exreports/reports"] = (_data["reports"] as JArray ?? new JArray()).Cast<JObject>().Select(o => (JObject)o.DeepClone()).ToList();
            // a template carries its fields (TemplateTable.Fields, TemplateItem.Fields)
            foreach (var t in List("api/templates")) t["fields"] = new JArray(Fields().Where(f => Str(f["template_id"]) == Str(t["id"])));
            _listener.Prefixes.Add(BaseAddress);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }

        void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        void Serve(HttpListenerContext ctx)
        {
            Reply reply;
            try
            {
                var raw = new MemoryStream();
                ctx.Request.InputStream.CopyTo(raw);
                var path = ctx.Request.Url.AbsolutePath.Trim('/');
                lock (_lock) reply = Handle(ctx.Request.HttpMethod, path, ctx.Request.QueryString, Encoding.UTF8.GetString(raw.ToArray()), raw.ToArray());
            }
            catch (Exception e)
            {
                reply = Reply.Error(400, "bad_request", e.Message);
            }
            try
            {
                ctx.Response.StatusCode = reply.Code;
                ctx.Response.ContentType = reply.ContentType;
                ctx.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        // A body that is not JSON (a file upload) is kept as base64 under "content"; a multipart one (the add-in's
        // uploads) as its form fields, with the file part's bytes under "content".
        static JObject ParseBody(string body, byte[] raw)
        {
            if (string.IsNullOrWhiteSpace(body)) return new JObject();
            if (body.StartsWith("--")) return Multipart(raw ?? Encoding.UTF8.GetBytes(body));
            try { var t = JToken.Parse(body); return t as JObject ?? new JObject { ["items"] = t }; }
            catch (JsonReaderException) { return new JObject { ["content"] = Convert.ToBase64String(raw ?? Encoding.UTF8.GetBytes(body)) }; }
        }

        // Export as values: the Office stand-in's saved workbook (base64 of its JSON, each cell [row, col, value, formula,
        // format]) with every formula dropped and its value kept; another file is sent back as it came.
        static string ValuesOnly(string content)
        {
            try
            {
                var book = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(content)));
                foreach (var cell in book["Sheets"]?.SelectMany(sheet => sheet["Cells"] as JArray ?? new JArray()) ?? Enumerable.Empty<JToken>())
                    cell[3] = null;
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(book.ToString(Formatting.None)));
            }
            catch (JsonReaderException) { return content; }
        }

        // multipart/form-data: parts between "--boundary" lines, each its headers, a blank line and its value. A field
        // that holds JSON (tags, tags_config, kinds) is kept as that JSON.
        static JObject Multipart(byte[] raw)
        {
            var latin1 = Encoding.GetEncoding(28591); // a char a byte, so the file's bytes come back as sent
            var text = latin1.GetString(raw);
            var o = new JObject();
            foreach (var part in text.Split(new[] { text.Substring(0, text.IndexOf("\r\n")) }, StringSplitOptions.None))
            {
                var start = part.IndexOf("\r\n\r\n");
                if (start < 0) continue;
                var value = latin1.GetBytes(part.Substring(start + 4, Math.Max(0, part.Length - start - 6))); // up to the line break before the next boundary
                var name = System.Text.RegularExpressions.Regex.Match(part.Substring(0, start), "; name=\"([^\"]*)\"(; filename=)?");
                var field = Encoding.UTF8.GetString(value);
                o[name.Groups[2].Success ? "content" : name.Groups[1].Value] = name.Groups[2].Success ? Convert.ToBase64String(value)
                    : field.StartsWith("[") || field.StartsWith("{") ? JToken.Parse(field) : (JToken)field;
            }
            return o;
        }

        public Reply Handle(string method, string path, System.Collections.Specialized.NameValueCollection query, string body, byte[] raw = null)
        {
            var seg = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (seg.Count > 1 && seg[1] == "v2") seg.RemoveAt(1);
            var p = string.Join("/", seg.Select(s => int.TryParse(s, out _) ? "{}" : s));
            var ids = seg.Where(s => int.TryParse(s, out _)).Select(int.Parse).ToList();
            int id = ids.Count > 0 ? ids[ids.Count - 1] : 0;
            JObject req = method == "GET" || method == "DELETE" ? new JObject() : ParseBody(body, raw);

            switch (p)
            {
                case "api/version": return Reply.Json(new JObject { ["version"] = _data["version"] });
                case "api/organization": return Reply.Json(_data["organization"]);
                // The LLM service (ai-service): no language model runs here. Its token is a fresh id; an answer is computed from
                // the prompt and the data rows sent (AiAnswer), a forecast continues the series sent by its linear trend (Forecast).
                case "api/ai-service/v1/Authentication/authenticate": return Reply.Json(new JObject { ["token"] = Guid.NewGuid().ToString("N") });
                case "ai-service/external/v3/addin/run_ai_model": return string.IsNullOrWhiteSpace((string)req["ui_prompt"]) ? Reply.Error(400, "empty_prompt", "no prompt") : Reply.Json(new JObject { ["response"] = AiAnswer(req), ["model"] = "stand-in" });
                case "ai-service/external/v3/addin/run_forecast_model": return Reply.Json(Forecast(req));
                case "api/user": return Reply.Json(_data["user"]);
                case "api/organization/logo": return Reply.File(BlankPng, "image/png");
                case "api/addin/polling": return Polling(req);
                case "api/functions/{}/data":
                case "api/metrics/{}/data": return FunctionData(Kind(seg[1]), id, req);
                case "api/functions/{}/filter_values":
                case "api/metrics/{}/filter_values": return FilterValuesOf(Kind(seg[1]), id, req);
                case "api/functions/{}/drilldown":
                case "api/metrics/{}/drilldown":
                case "api/extables/{}/drilldown":
                case "api/widgets/{}/drilldown":
                case "api/templates/{}/drilldown":
                    return DrillDown(FindWidget(id), req, query["page"], p.StartsWith("api/extables"));
                case "api/functions/{}/drilldown/export":
                case "api/metrics/{}/drilldown/export": return DrillDownExport(FindWidget(id), req);
                case "api/extables/{}/data": return TableData(id, req);
                case "api/extables/{}/clone": return Clone("api/extables", id, " " + (query["suffix"] ?? "copy"));
                case "api/templates/catalog": return Reply.Json(new JArray(List("api/templates"))); // the list TemplateCatalog reads, as api/templates
                case "api/extables/catalog": // the list ExTableCatalog reads: each table with its template and its first row field
                    return Reply.Json(new JArray(List("api/extables").Select(CatalogItem)));
                case "api/extables" when method == "POST" && req["Template"] != null: // ExTableCreateRequest: kept as the tables of data.json, answered as a catalog item
                    var vals = (req["ExTableVals"] as JArray ?? new JArray()).Select(v => (JObject)Field(v["Field"])?.DeepClone()).Where(f => f != null).ToList();
                    var tableFields = (req["Fields"] as JArray ?? new JArray()).Select(f => Field(f["Id"])).Where(f => f != null).ToList();
                    var rowFields = req["DimensionField"]?.Type == JTokenType.Integer ? tableFields.Where(f => Str(f["id"]) == Str(req["DimensionField"])) : tableFields.Except(vals, JToken.EqualityComparer).Cast<JObject>();
                    return Reply.Json(CatalogItem(Keep("api/extables", new JObject { ["name"] = req["Name"], ["template_id"] = req["Template"],
                        ["aggfun"] = ((string)req["ExTableVals"]?.FirstOrDefault()?["Aggregator"] ?? "sum").ToLowerInvariant(), ["rows"] = Axis(rowFields), ["cols"] = new JArray(),
                        ["vals"] = Axis(vals), ["fields"] = new JArray(tableFields.Select(f => new JObject { ["id"] = f["id"], ["name"] = f["name"], ["type"] = f["type"] })), ["filters"] = new JArray() })));
                case "api/widgets/{}": return FindWidget(id) is JObject w ? Reply.Json(w) : Reply.Error(404, "function_not_found", "no widget " + id);
                case "api/templates/{}/execution_graph": return Reply.Json(new JObject { ["template_id"] = id, ["nodes"] = new JArray(Fields().Where(f => (int?)f["template_id"] == id).Select(f => f["name"])) });
                case "api/filters/{}/values":
                case "api/global_filters/{}/values": // a filter id that names no field is a global filter's (the add-in asks api/filters for those too)
                    return Reply.Json(new JArray(DistinctValues(FieldOfFilter(p.StartsWith("api/global") || Field(id) == null ? Get("api/global_filters", id) : null, id), Rows(req["filter"]))));
                case "api/templates/dynamic_range/data":
                    return Reply.Json(new JArray(IdsOf(query).Select(i => DynamicRangeData(Get("api/templates/dynamic_range", i), req)).Where(d => d != null)));
                case "api/templates/{}/dynamic_range" when method == "POST": // CreateDynamicRangeSchema: kept with its fields as axes (by index), as the ranges are read
                    req["fields"] = Axis((req["fields"] as JArray ?? new JArray()).OrderBy(f => (int?)f["index"] ?? 0).Select(f => Field(f["field"])).Where(f => f != null));
                    req["table_id"] = id;
                    return Reply.Json(Keep("api/templates/dynamic_range", req));
                case "api/templates/{}/dynamic_range/{}/data":
                    return Get("api/templates/dynamic_range", id) is JObject dr ? Reply.Json(DynamicRangeData(dr, req)) : Reply.Error(404, "not_found", "no dynamic range " + id);
                case "api/templates/dynamic_range/clone":
                    return Reply.Json(new JArray(IdsOf(query).Select(i => Clone("api/templates/dynamic_range", i, " copy")).Where(r => r.Code == 200).Select(r => JToken.Parse(Encoding.UTF8.GetString(r.Body)))));
                case "api/published_items/widget_id":
                    var item = List("api/documents/publish/create_widget").FirstOrDefault(o => (string)o["name"] == query["name"] && (int?)o["doc_id"] == int.Parse(query["doc_id"] ?? "0"));
                    return item != null ? Reply.Json(item) : Reply.Error(404, "not_found", "no published item " + query["name"]);
                case "api/documents/{}/publish/create_widget":
                    // Kept with its document (api/published_items/widget_id finds it) and standing on its dashboard as a
                    // widget, which widget_id names and whose published_item it is (the dashboards' widgets list).
                    var published = Keep("api/dashboards/widgets", new JObject { ["name"] = req["widget_name"], ["dashboard_id"] = req["dashboard_id"], ["dashboard_name"] = req["dashboard_name"] });
                    req["doc_id"] = id; req["widget_id"] = published["id"]; published["published_item"] = req;
                    return Reply.Json(Keep("api/documents/publish/create_widget", req));
                case "api/dashboards/widgets/{}/data": return WidgetData(id, req);
                case "api/dashboards/widgets/{}/image": return FindWidget(id) == null ? Reply.Error(404, "not_found", "no widget " + id) : Reply.File(Encoding.ASCII.GetBytes(Convert.ToBase64String(BlankPng)), "text/plain");
                case "api/dashboards/widgets/{}/image_ai_text": return FindWidget(id) is JObject aw ? Reply.Json(new JObject { ["image"] = Convert.ToBase64String(BlankPng), ["text"] = new JObject { ["title"] = aw["name"], ["description"] = Describe(id, req) } }) : Reply.Error(404, "widget_not_found", "no widget " + id);
                case "api/dashboards/widgets/images/prepare":
                case "api/dashboards/widgets/images/prepare_ai_text": // WidgetIds, or widgets [{id, generate_image, ...}]
                    var asked = (req["WidgetIds"] as JArray ?? new JArray((req["widgets"] as JArray ?? new JArray()).Select(w => w["id"]))).Select(t => (int)t).ToList();
                    var unknown = asked.Where(i => FindWidget(i) == null).ToList();
                    return unknown.Count > 0 ? Reply.Error(404, "widget_not_found", "no widget " + string.Join(",", unknown)) : Reply.Json(new JObject { ["widgets"] = new JArray(asked) });
                case "api/documents" when method == "POST" && body.StartsWith("--"):
                case "api/documents/{}/versions" when method == "POST" && body.StartsWith("--"):
                    // An upload (the add-in's multipart: the file and its fields): a new document, named by the query, with
                    // the file as its first version, or a new version of the document; the version keeps the file, its
                    // guid and tags, the document the rest. Answered as the document and that version (CreateDocumentResponse).
                    // A JSON body is kept as sent (Generic).
                    var versionFields = new[] { "content", "version_uuid", "tags", "current_version_id", "document_id" };
                    var uploaded = id > 0 ? Get("api/documents", id) : Keep("api/documents", new JObject(req.Properties().Where(f => !versionFields.Contains(f.Name)))
                        { ["name"] = query["name"] ?? req["name"], ["file_name"] = query["file_name"], ["owner_id"] = _data["user"]["id"] });
                    if (uploaded == null) return Reply.Error(404, "document_not_found", "no document " + id);
                    // A DATE tag (unix seconds) sent without a label is labelled by its month, as the period shows.
                    foreach (var tag in (req["tags"] as JArray ?? new JArray()).Where(t => t["label"]?.Type is null or JTokenType.Null && long.TryParse(Str(t["value"]), out _)
                        && (string)TagConf(uploaded, t)?["type"] == "DATE"))
                        tag["label"] = DateTimeOffset.FromUnixTimeSeconds(long.Parse(Str(tag["value"]))).ToString("MMM yyyy", CultureInfo.InvariantCulture);
                    return Reply.Json(DocAnswer(uploaded, Keep("api/documents/versions", new JObject(req.Properties().Where(f => versionFields.Contains(f.Name))) { ["parent_id"] = uploaded["id"], ["create_time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() })));
                case "api/documents/{}/export_values": return req["content"] != null ? Reply.File(Encoding.ASCII.GetBytes(ValuesOnly((string)req["content"])), "text/plain") : Reply.Error(400, "no_file", "no file");
                case "api/documents/check": // {fileGuid, versionGuid}: the version the file stands for (its guid, sent at upload), else the document of that name
                    var byGuid = List("api/documents/versions").LastOrDefault(v => v["version_uuid"] != null && (string)v["version_uuid"] == (string)req["versionGuid"]);
                    var doc = byGuid != null ? Get("api/documents", (int)byGuid["parent_id"]) : List("api/documents").FirstOrDefault(o => (string)o["name"] == query["name"]);
                    return Reply.Json(new JObject { ["documents"] = doc != null ? new JArray(DocAnswer(doc, byGuid)) : new JArray() }); // the list DrAPI.CheckDocument reads
                case "api/documents/check_by_location": // {filename, layout_uuid}: the documents of that name at that location
                    return Reply.Json(new JObject { ["documents"] = new JArray(List("api/documents").Where(o => (string)o["name"] == (string)req["filename"] && (string)o["location_uuid"] == (string)req["layout_uuid"]).Select(o => DocAnswer(o))) });
                case "api/documents/{}/latest":
                    var latest = List("api/documents/versions").Where(v => (int?)v["parent_id"] == id).LastOrDefault();
                    return latest != null ? Reply.Json(latest) : Reply.Error(404, "not_found", "no version of document " + id);
                case "api/documents/{}/file":
                case "api/versions/{}/file":
                    var v1 = p.StartsWith("api/doc") ? List("api/documents/versions").LastOrDefault(v => (int?)v["parent_id"] == id) : Get("api/documents/versions", id);
                    return v1?["content"] != null ? Reply.File(Convert.FromBase64String((string)v1["content"]), "application/octet-stream") : Reply.Error(404, "not_found", "no file");
                case "api/exreports/reports/{}/commands": // ReportAndCommands: a kept report changes nothing of the sheet drawn (no commands)
                    return Get("api/exreports/reports", id) == null ? Reply.Error(404, "not_found", "no report " + id) : Reply.Json(new JObject { ["Id"] = id, ["Commands"] = new JArray() });
                case "api/files/{}/csv":
                    return Reply.File(Encoding.UTF8.GetBytes(Csv(Get("api/exreports/reports", id) ?? FindWidget(id), null)), "text/csv");
                case "api/files/{}/excel": // a workbook as the Office stand-in saves one: the report's own file (named as the add-in finds it), else a sheet of its rows
                    var report = Get("api/exreports/reports", id) ?? FindWidget(id);
                    var book = report?["file"] != null ? Named((JObject)report["file"].DeepClone(), report) : new JObject { ["Sheets"] = new JArray(new JObject { ["Name"] = "report_builder", ["Visible"] = -1, ["Cells"] = new JArray(Csv(report, null)
                        .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).SelectMany((line, r) => line.Split(',').Select((v, c) => new JArray(r + 1, c + 1, v, null, null)))) }) };
                    return Reply.File(Encoding.UTF8.GetBytes(book.ToString(Formatting.None)), "application/octet-stream");
                case "api/documents/mini":
                case "api/dashboards/mini":
                    return Reply.Json(new JArray(List("api/" + seg[1]).Select(o => new JObject { ["id"] = o["id"], ["name"] = o["name"] })));
                case "api/documents/version_tags": return Reply.Json(_data["tags_config"] ?? new JArray()); // the tag configuration (TagConfs)
                case "api/documents/tags": // {tags (JSON of the version's tags), scenario} -> CycleTagResponse: the cycle a forecast label ("4+8") names
                    var cycle = ((string)req["tags"] ?? "").Length > 0 ? JArray.Parse((string)req["tags"]).Select(t => System.Text.RegularExpressions.Regex.Match((string)t["label"] ?? "", @"(\d+)\+(\d+)"))
                        .FirstOrDefault(m => m.Success) : null;
                    return Reply.Json(new JObject { ["ScenarioCycleValues"] = new JObject { ["scenario_cycle"] = cycle?.Value, ["planning_scenario"] = req["scenario"],
                        ["prev_scenario_cycle"] = cycle == null ? null : $"{int.Parse(cycle.Groups[1].Value) - 1}+{int.Parse(cycle.Groups[2].Value) + 1}" } });
                case "api/dashboards/hidden":
                    var hidden = List("api/dashboards").FirstOrDefault(o => (bool?)o["hidden"] == true) ?? Keep("api/dashboards", new JObject { ["name"] = "Hidden", ["hidden"] = true, ["widgets"] = new JArray() });
                    // its filters (HiddenDashboard.Filters): the global filters kept, each with the fields it filters
                    hidden["filters"] = new JArray(List("api/global_filters").Select(g => new JObject { ["id"] = g["id"], ["name"] = g["name"], ["type"] = g["type"],
                        ["fields"] = new JArray((g["fields"] as JArray ?? new JArray()).Select(FieldOf).Where(f => f != null).Select(f => new JObject { ["id"] = f["id"], ["name"] = f["name"] })) }));
                    return Reply.Json(hidden);
                case "api/global_filters" when method == "POST": // a created filter's fields carry their field's template (data.json's fields)
                    req["fields"] = new JArray((req["Fields"] as JArray ?? new JArray()).Select(FieldOf).Where(f => f != null).Select(f => new JObject { ["id"] = f["id"], ["template_id"] = f["template_id"] }));
                    req.Remove("Fields");
                    break;
            }
            return Generic(method, p, seg, ids, query, req);
        }

        // Everything without its own computation is kept as sent: POST adds (with a new id), PUT merges,
        // GET answers the item or the list (?id=a&id=b picks), DELETE removes.
        Reply Generic(string method, string p, List<string> seg, List<int> ids, System.Collections.Specialized.NameValueCollection query, JObject req)
        {
            var lastIsId = seg.Count > 0 && int.TryParse(seg[seg.Count - 1], out _);
            var coll = string.Join("/", seg.Where(s => !int.TryParse(s, out _)));
            int id = lastIsId ? ids.Last() : 0;
            if (!lastIsId && ids.Count > 0) req["parent_id"] = ids.Last();
            switch (method)
            {
                case "POST" when !lastIsId:
                    return Reply.Json(Keep(coll, req));
                case "GET" when lastIsId:
                    return Get(coll, id) is JObject o ? Reply.Json(o) : Reply.Error(404, "not_found", $"{coll} {id}");
                case "GET":
                    var wanted = IdsOf(query);
                    var list = List(coll).Where(x => wanted.Count == 0 || wanted.Contains((int)x["id"]));
                    // the personal configuration: the keys of every PUT, the later winning (each PUT sends only the keys it changes)
                    return Reply.Json(coll == "api/personal_configuration"
                        ? new JObject { ["personal_config"] = List(coll).Aggregate(new JObject(), (all, o) => { all.Merge(o["personal_config"]); return all; }) }
                        : (JToken)new JArray(list));
                case "PUT" when !lastIsId:
                    if (coll != "api/personal_configuration") _store[coll] = new List<JObject>();
                    return Reply.Json(Keep(coll, req));
                case "DELETE":
                    var n = List(coll).RemoveAll(x => (int?)x["id"] == id);
                    return n > 0 ? Reply.Json(new JObject { ["deleted"] = id }) : Reply.Error(404, "not_found", $"{coll} {id}");
                default: // PUT or POST on an id
                    _changedAt[$"{coll}/{id}"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    var existing = Get(coll, id);
                    if (existing == null) { req["id"] = id; return Reply.Json(Keep(coll, req, false)); }
                    existing.Merge(req, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                    return Reply.Json(existing);
            }
        }

        List<JObject> List(string coll) => _store.TryGetValue(coll, out var l) ? l : (_store[coll] = new List<JObject>());
        JObject Get(string coll, int id) => List(coll).FirstOrDefault(o => (int?)o["id"] == id);
        JObject Keep(string coll, JObject o, bool newId = true)
        {
            if (newId || o["id"] == null) o["id"] = ++_nextId;
            List(coll).Add(o);
            return o;
        }
        static List<int> IdsOf(System.Collections.Specialized.NameValueCollection q) =>
            (q.GetValues("id") ?? new string[0]).SelectMany(v => v.Split(',')).Where(v => int.TryParse(v, out _)).Select(int.Parse).ToList();
        static string Kind(string s) => "api/" + s;
        JObject FindWidget(int id) => new[] { "api/functions", "api/metrics", "api/extables", "api/dashboards/widgets", "api/templates" }.Select(c => Get(c, id)).FirstOrDefault(o => o != null);

        // Fields as a table's or range's axis (rows, vals, a dynamic range's fields): each by its id, as a field entry.
        static JArray Axis(IEnumerable<JToken> fields) => new JArray(fields.Select(f => new JObject { ["id"] = f["id"], ["field"] = f["id"], ["name"] = f["name"], ["type"] = f["type"] }));

        JObject CatalogItem(JObject o) => new JObject { ["id"] = o["id"], ["name"] = o["name"], ["templateId"] = o["template_id"], ["dimensionField"] = FieldOf((o["rows"] as JArray)?.FirstOrDefault()) };

        // A report's (budget's) file with the name the add-in finds it by, dr_<kind>_<id>: its own sheet's cells, first to last.
        static JObject Named(JObject book, JObject report)
        {
            var cells = book["Sheets"].First(s => (string)s["Name"] == (string)report["name"])["Cells"].ToList();
            string Letters(int c) => c == 0 ? "" : Letters((c - 1) / 26) + (char)('A' + (c - 1) % 26);
            string At(Func<IEnumerable<int>, int> end) => $"${Letters(end(cells.Select(c => (int)c[1])))}${end(cells.Select(c => (int)c[0]))}";
            ((JArray)book["Names"]).Add(new JArray(null, $"dr_{report["kind"]}_{report["id"]}", $"='{report["name"]}'!{At(Enumerable.Min)}:{At(Enumerable.Max)}"));
            return book;
        }

        Reply Clone(string coll, int id, string suffix)
        {
            var src = Get(coll, id);
            if (src == null) return Reply.Error(404, "not_found", $"{coll} {id}");
            var copy = (JObject)src.DeepClone();
            copy["name"] = src["name"] + suffix;
            return Reply.Json(Keep(coll, copy));
        }

        // ---- data ----
        List<JObject> Fields() => ((JArray)_data["fields"]).Cast<JObject>().ToList();
        JObject Field(JToken idOrName)
        {
            if (idOrName == null) return null;
            var s = idOrName.ToString();
            return Fields().FirstOrDefault(f => f["id"].ToString() == s || string.Equals((string)f["name"], s, StringComparison.OrdinalIgnoreCase));
        }
        int Col(JObject field) => Fields().FindIndex(f => (int)f["id"] == (int)field["id"]);
        static string Str(JToken t) => t == null || t.Type == JTokenType.Null ? "" : t.Type == JTokenType.Float ? ((double)t).ToString(CultureInfo.InvariantCulture) : t.ToString();

        // The field an axis or filter of a schema stands for: its "field", else its "id" (the add-in sends "Fields":[{"Id"}]).
        JObject FieldOf(JToken axis) => axis == null ? null : Field(axis["field"] ?? axis["id"] ?? axis["Id"]) ?? Field(axis["name"]);
        JObject FieldOfFilter(JObject filter, int id) => filter != null ? (FieldOf((filter["fields"] ?? filter["Fields"])?.FirstOrDefault()) ?? FieldOf(filter)) : Field(id);

        // Rows that pass every filter given: [{fields:[{id}], values, is_excluded}] or [{field, name, values}].
        List<JArray> Rows(JToken filters, JObject schema = null)
        {
            IEnumerable<JArray> rows = ((JArray)_data["rows"]).Cast<JArray>();
            foreach (var f in filters as JArray ?? new JArray())
            {
                var values = (f["values"] as JArray)?.Select(Str).ToList();
                if (values == null || values.Count == 0) continue;
                var excluded = (bool?)f["is_excluded"] == true;
                var cols = (f["fields"] as JArray)?.Select(FieldOf).Where(x => x != null).Select(Col).ToList()
                           ?? new List<int>();
                if (cols.Count == 0 && ResolveFilterField(f, schema) is JObject one) cols.Add(Col(one));
                if (cols.Count == 0) continue;
                rows = rows.Where(r => cols.Any(c => values.Contains(Str(r[c]))) != excluded).ToList();
            }
            return rows.ToList();
        }

        JObject ResolveFilterField(JToken f, JObject schema)
        {
            var byName = (schema?["filters"] as JArray)?.FirstOrDefault(x => string.Equals((string)x["name"], (string)f["name"], StringComparison.OrdinalIgnoreCase));
            return FieldOf(byName) ?? Field(f["field"]) ?? Field(f["name"]);
        }

        static object Aggregate(IEnumerable<JToken> values, string agg)
        {
            var vals = values.ToList();
            var nums = vals.Where(v => v.Type == JTokenType.Float || v.Type == JTokenType.Integer).Select(v => (double)v).ToList();
            switch ((agg ?? "sum").ToLowerInvariant())
            {
                case "avg": case "average": return nums.Count == 0 ? 0 : nums.Average();
                case "min": return nums.Count == 0 ? 0 : nums.Min();
                case "max": return nums.Count == 0 ? 0 : nums.Max();
                case "count": return vals.Count;
                case "unique_count": return vals.Select(Str).Distinct().Count();
                case "unique_values": return new JArray(vals.Select(Str).Distinct());
                default: return nums.Sum();
            }
        }

        JObject ValueField(JObject schema) => FieldOf((schema?["vals"] as JArray)?.FirstOrDefault()) ?? Fields().FirstOrDefault(f => (string)f["type"] == "float");

        // PUT .../functions/{id}/data: {queries:[{client_key, fields:[{name, values}], agg_type}], global_filters, function_filters}
        // Each query answers one entry per combination of the values asked, k = those values, v = the aggregate.
        Reply FunctionData(string coll, int id, JObject req)
        {
            var schema = Get(coll, id);
            if (schema == null) return Reply.Error(404, coll.EndsWith("metrics") ? "METRIC_NOT_FOUND" : "function_not_found", $"no {coll} {id}");
            var rate = Rate(req);
            if (rate == null) return Reply.Error(400, "currency_missing", $"no rate for {req["currency_code"]}"); // a whole failure, no query_results
            var dateField = Field(Get("api/templates", (int?)schema["template_id"] ?? 0)?["date_field"]);
            var valueCol = Col(ValueField(schema));
            var baseRows = Rows(req["global_filters"]).Intersect(Rows(req["function_filters"], schema)).ToList();
            var results = new JArray();
            foreach (var q in req["queries"] as JArray ?? new JArray())
            {
                // A field named "*" asks for all values (the add-in's query of a call without parameters): it filters
                // nothing and its key is "*", the total marker.
                var qFields = (q["fields"] as JArray ?? new JArray()).ToList();
                var star = qFields.Select(f => (string)f["name"] == "*").ToList();
                // The date parameters (date, dateFrom, dateTo) stand for the template's date field (its date_field), compared by month.
                var dateParam = qFields.Select(f => ((string)f["name"] ?? "").ToLowerInvariant()).Select(n => n == "date" || n == "datefrom" || n == "dateto" ? n : null).ToList();
                var resolved = qFields.Select((f, i) => star[i] ? null : dateParam[i] != null ? dateField : ResolveFilterField(f, schema)).ToList();
                var result = new JObject { ["client_key"] = q["client_key"], ["res"] = new JArray() };
                // A date aggregation (DateAggField, DateAggBy ...) needs a date field: the one DateAggField names must be the
                // template's date field, and without one named the template must have one; either fault fails the request (400).
                // Those parameters filter nothing and are keyed by the value asked.
                var dateAgg = qFields.Select(f => ((string)f["name"] ?? "").StartsWith("DateAgg", StringComparison.OrdinalIgnoreCase)).ToList();
                var aggField = qFields.FirstOrDefault(f => string.Equals((string)f["name"], "DateAggField", StringComparison.OrdinalIgnoreCase))?["values"]?.FirstOrDefault();
                var aggError = !dateAgg.Contains(true) ? null : aggField != null && Field(aggField) != dateField ? $"DateAgg: field {aggField} is invalid, {schema["name"]} has no default aggregation date field of that name"
                    : dateField == null ? $"DateAgg: no aggregation date field is set for {schema["name"]}" : null;
                if (aggError != null) { result["error"] = new JObject { ["Msg"] = aggError }; return Reply.Json(new JObject { ["query_results"] = new JArray(result) }, 400); }
                for (int i = 0; i < resolved.Count; i++) if (dateAgg[i]) { star[i] = true; resolved[i] = dateField; }
                // A dimension the schema lacks fails its query; a metric's carries the catalog's code INVALID_DIMENSION instead of a text.
                var unknown = qFields.Where((f, i) => resolved[i] == null && !star[i]).Select(f => (string)f["name"]).FirstOrDefault();
                if (unknown != null && coll == "api/metrics") { result["error"] = new JObject { ["Msg"] = "" }; result["error_code"] = "INVALID_DIMENSION"; results.Add(result); continue; }
                if (unknown != null) { result["error"] = new JObject { ["Msg"] = $"Unknown field {unknown}" }; results.Add(result); continue; }
                // A period window (the metric functions' MTD, QTD, YTD, MTG, QTG, YTG, RM = 12 months, SA = all up to) takes
                // the rows of the months in the window of a month asked ("2024-02"), keyed by it; a window and "DEFAULT" use
                // the function's own aggregation.
                var window = new[] { "MTD", "QTD", "YTD", "MTG", "QTG", "YTG", "RM", "SA" }.Contains((string)q["agg_type"]) ? (string)q["agg_type"] : null;
                // A row counts under each value asked it matches (spans and windows overlap).
                IEnumerable<string> At(int i, JArray r) => star[i] ? new[] { dateAgg[i] ? Str(qFields[i]["values"]?.FirstOrDefault()) : "*" } : !(qFields[i]["values"] is JArray vs) || vs.Count == 0 ? new[] { Str(r[Col(resolved[i])]) }
                    : vs.Select(Str).Where(v => dateParam[i] == "datefrom" ? string.CompareOrdinal(Str(r[Col(resolved[i])]), Month(v)) >= 0
                        : dateParam[i] == "dateto" ? string.CompareOrdinal(Str(r[Col(resolved[i])]), Month(v)) <= 0
                        : InWindow(window, dateParam[i] != null ? Month(v) : v, Str(r[Col(resolved[i])])));
                var rows = baseRows.SelectMany(r => qFields.Select((f, i) => At(i, r)).Aggregate(new[] { new string[0] }.AsEnumerable(), (ks, at) => ks.SelectMany(k => at.Select(a => k.Concat(new[] { a }).ToArray()))).Select(k => (r, k))).ToList();
                var agg = window != null || (string)q["agg_type"] == "DEFAULT" ? (string)schema["aggfun"] : (string)q["agg_type"] ?? (string)schema["aggfun"];
                foreach (var g in rows.GroupBy(x => string.Join("\u0001", x.k)))
                    ((JArray)result["res"]).Add(new JObject { ["k"] = new JArray(resolved.Select((f, i) => f == null ? "*" : window != null || dateParam[i] != null || dateAgg[i] || g.First().k[i].Contains("__") ? g.First().k[i] : g.First().r[Col(f)])), ["v"] = JToken.FromObject(Converted(Aggregate(g.Select(x => x.r[valueCol]), agg), rate.Value)) });
                results.Add(result);
            }
            return Reply.Json(new JObject { ["query_results"] = results });
        }

        // The rate of the currency asked (currency_code) from the organisation's currency, by data.json's fx_rates; null without one.
        double? Rate(JObject req)
        {
            var code = (string)req["currency_code"];
            return string.IsNullOrEmpty(code) || code == (string)_data["organization"]["currency"] ? 1 : (double?)_data["fx_rates"]?[code];
        }

        // An amount (not a count) in the currency asked.
        static object Converted(object value, double rate) => value is double d ? d * rate : value;

        // A date asked ("2024-01", "2024-01-15", "1/15/2024") as its month "yyyy-MM".
        static string Month(string v) => DateTime.TryParseExact(v, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            || DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d.ToString("yyyy-MM") : v;

        // Whether a row's month ("2024-01") falls in the window of the month asked; without a window (or months), the same value.
        // A span of two Excel dates ("45292__45322", from DR.MONTH, DR.QUARTER, DR.YEAR) takes the months from the first's to the last's.
        static bool InWindow(string window, string asked, string month)
        {
            var span = asked.Split(new[] { "__" }, StringSplitOptions.None).Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? DateTime.FromOADate(x).ToString("yyyy-MM") : null).ToArray();
            if (span.Length == 2 && !span.Contains(null)) return string.CompareOrdinal(month, span[0]) >= 0 && string.CompareOrdinal(month, span[1]) <= 0;
            if (window == null || !DateTime.TryParseExact(asked, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var a)
                || !DateTime.TryParseExact(month, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var m))
                return asked == month;
            bool sameQuarter = m.Year == a.Year && (m.Month - 1) / 3 == (a.Month - 1) / 3;
            switch (window)
            {
                case "QTD": return sameQuarter && m <= a;
                case "QTG": return sameQuarter && m >= a;
                case "YTD": return m.Year == a.Year && m <= a;
                case "YTG": return m.Year == a.Year && m >= a;
                case "RM": return m <= a && m > a.AddMonths(-12);
                case "SA": return m <= a;
                default: return m == a; // MTD, MTG: the month itself
            }
        }

        // PUT .../filter_values {fields:[names]} -> [{name, values}]
        Reply FilterValuesOf(string coll, int id, JObject req)
        {
            var schema = Get(coll, id);
            if (schema == null) return Reply.Error(404, "function_not_found", $"no {coll} {id}");
            return Reply.Json(new JArray((req["fields"] as JArray ?? new JArray()).Select(n =>
                new JObject { ["name"] = n, ["values"] = new JArray(DistinctValues(ResolveFilterField(new JObject { ["name"] = n }, schema), Rows(null))) })));
        }

        IEnumerable<string> DistinctValues(JObject field, List<JArray> rows) =>
            field == null ? Enumerable.Empty<string>() : rows.Select(r => Str(r[Col(field)])).Distinct().OrderBy(s => s);

        // PUT api/extables/{id}/data {globalFilters, epochTimeNow, referenceDate} -> {table_id, fields, data}
        Reply TableData(int id, JObject req)
        {
            var schema = Get("api/extables", id);
            if (schema == null) return Reply.Error(404, "table_not_found", "no table " + id);
            var (fields, data) = Grouped(schema, Rows(req["globalFilters"] ?? req["global_filters"]), null);
            return Reply.Json(new JObject { ["table_id"] = id, ["fields"] = fields, ["data"] = data });
        }

        // Rows grouped by the schema's row and column axes (or the dimensions asked), one aggregate per value axis.
        (JArray fields, JArray data) Grouped(JObject schema, List<JArray> rows, List<JObject> dims)
        {
            dims = dims ?? ((schema["rows"] as JArray ?? new JArray()).Concat(schema["cols"] as JArray ?? new JArray())).Select(FieldOf).Where(f => f != null).ToList();
            var vals = (schema["vals"] as JArray ?? new JArray()).Select(FieldOf).Where(f => f != null).ToList();
            if (vals.Count == 0) vals.Add(ValueField(schema));
            var fields = new JArray(dims.Concat(vals).Select(f => new JObject { ["field"] = f["id"], ["field_name"] = f["name"], ["type"] = f["type"], ["value"] = f["name"], ["is_pivot"] = (schema["vals"] as JArray)?.Any(r => FieldOf(r) == f) == true }));
            var data = new JArray(rows.GroupBy(r => string.Join("\u0001", dims.Select(d => Str(r[Col(d)])))).OrderBy(g => g.Key)
                .Select(g => new JArray(dims.Select(d => g.First()[Col(d)]).Concat(vals.Select(v => JToken.FromObject(Aggregate(g.Select(r => r[Col(v)]), (string)schema["aggfun"])))))));
            return (fields, data);
        }

        // Drill-down: rows matching the filters, grouped by the dimensions shown (show_in_graph) or, with none
        // named, by every text dimension; answered as objects by field name, the header {fields} (the dimensions
        // and the value field) last; a table's as that header with the objects under data.
        Reply DrillDown(JObject schema, JObject req, string page, bool table = false)
        {
            if (schema == null) return Reply.Error(404, "function_not_found", "no such widget");
            var filters = req["table_filters"] is JArray t && t.Count > 0 ? t : req["function_filters"] as JArray ?? new JArray();
            var groups = CellGroups(filters).Select(g => new JArray(g.Where(f => FieldOf(f) != ValueField(schema)))).ToList(); // a table's value column drilled names no rows
            filters = new JArray(groups.SelectMany(g => g));
            var rows = Rows(req["global_filters"]).Intersect(groups.SelectMany(g => Rows(g, schema)).Distinct()).ToList();
            var dims = filters.Where(f => (bool?)f["show_in_graph"] == true).Select(f => ResolveFilterField(f, schema)).Where(f => f != null).ToList();
            if (req["dimension"] != null) dims.Add(Field(req["dimension"]));
            if (dims.Count == 0) dims = Fields().Where(f => (string)f["type"] == "string").ToList();
            var (fields, data) = Grouped(schema, rows, dims);
            var value = ValueField(schema);
            var objects = new JArray(data.Select(r => { var o = new JObject(); for (int i = 0; i < fields.Count; i++) o[(string)fields[i]["field_name"]] = r[i]; return o; }));
            objects.Add(new JObject { ["fields"] = new JArray(dims.Concat(new[] { value }).Select(d => new JObject { ["id"] = d["id"], ["field"] = d["id"], ["name"] = d["name"], ["type"] = d["type"] })), ["empty_fields"] = new JArray(), ["value_field"] = new JObject { ["id"] = value["id"], ["name"] = value["name"], ["type"] = value["type"] } });
            if (table) { objects.Last["data"] = new JArray(objects.Take(data.Count)); return Reply.Json(objects.Last); }
            if (page == null) return Reply.Json(objects);
            // PageRows rows a page; the last page ends with the header.
            int n = int.Parse(page), pages = Math.Max(1, (data.Count + PageRows - 1) / PageRows);
            var onPage = new JArray(objects.Take(data.Count).Skip((n - 1) * PageRows).Take(PageRows));
            if (n == pages) onPage.Add(objects.Last);
            return Reply.Json(new JObject { ["page"] = n, ["total_pages"] = pages, ["objects"] = onPage });
        }

        Reply DrillDownExport(JObject schema, JObject req)
        {
            if (schema == null) return Reply.Error(404, "function_not_found", "no such widget");
            var doc = Keep("api/exreports/reports", new JObject { ["name"] = schema["name"] + " drill-down", ["widget_id"] = schema["id"], ["filters"] = req["function_filters"] });
            return Reply.Json(new JObject { ["report_id"] = doc["id"] }); // what DrillDownReportData reads
        }

        // The add-in's poll {function_ids, widget_ids, version_ids}, answered as PollingResponseAddin reads it: each
        // tracked function (metric) or other widget changed here (a PUT or POST on its id) with the time of its last
        // change, which the add-in compares with its last refresh; each opened version with its document as it stands
        // now (a newer version uploaded makes it not the latest), and data.json's latest release of the add-in. Only this user opens documents here.
        Reply Polling(JObject req)
        {
            JArray Changed(string key, params string[] colls) => new JArray((req[key] as JArray ?? new JArray()).Select(t => (int)t)
                .Select(i => new JObject { ["id"] = i, ["update_time"] = colls.Select(c => _changedAt.TryGetValue($"{c}/{i}", out var at) ? at : (long?)null).Max() })
                .Where(o => o["update_time"].Type != JTokenType.Null));
            var versions = (req["version_ids"] as JArray ?? new JArray()).Select(t => Get("api/documents/versions", (int)t))
                .Where(v => v != null && Get("api/documents", (int?)v["parent_id"] ?? 0) != null)
                .Select(v => { var d = DocAnswer(Get("api/documents", (int)v["parent_id"]), v); d["document_version_id"] = v["id"]; d["opened_by"] = new JArray(); return d; });
            return Reply.Json(new JObject { ["tracked_reports"] = Changed("widget_ids", "api/extables", "api/dashboards/widgets", "api/templates"),
                ["tracked_functions"] = Changed("function_ids", "api/functions", "api/metrics"), ["tracked_versions"] = new JArray(versions),
                ["latest_release"] = _data["latest_release"] });
        }

        // A kept document as the add-in reads it (CreateDocumentResponse): as kept when kept in that form, else
        // {document (with its latest version's id), document_version (the one given, else the latest)}, without file content.
        JObject DocAnswer(JObject doc, JObject version = null)
        {
            if (doc["document"] != null) return (JObject)doc.DeepClone();
            var latest = List("api/documents/versions").LastOrDefault(v => (int?)v["parent_id"] == (int?)doc["id"]);
            var d = (JObject)doc.DeepClone();
            var dv = (JObject)(version ?? latest)?.DeepClone();
            d.Remove("content"); dv?.Remove("content");
            d["latest_version_id"] = latest?["id"];
            // Its dimension tags: the version's LIST tags but File Status (which has a button of its own), as {name, value}.
            d["dimension_tags"] = new JArray((dv?["tags"] as JArray ?? new JArray()).Where(t => (string)TagConf(d, t)?["type"] == "LIST" && (string)t["name"] != "File Status")
                .Select(t => new JObject { ["name"] = t["name"], ["value"] = Str(t["value"]) }));
            d["is_owner"] = d["can_submit"] = d["owner_id"] != null && (int)d["owner_id"] == (int)_data["user"]["id"]; // who uploaded it (the signed-in user)
            return new JObject { ["document"] = d, ["document_version"] = dv };
        }

        // A version tag's configuration: the document's own (sent at its upload), else data.json's.
        JToken TagConf(JToken doc, JToken tag) => (doc["tags_config"] ?? _data["tags_config"])?.FirstOrDefault(c => Str(c["id"]) == Str(tag["id"]));

        // A drill's filters come as one list, or (the add-in's function drill) as one list per drilled cell:
        // the rows of any cell are drilled.
        static List<JArray> CellGroups(JArray filters)
            => filters.Count > 0 && filters.All(f => f is JArray) ? filters.Cast<JArray>().ToList() : new List<JArray> { filters };

        string Csv(JObject schema, JToken filters)
        {
            if (schema == null) return "";
            var src = schema["widget_id"] != null ? FindWidget((int)schema["widget_id"]) ?? schema : schema;
            var (fields, data) = Grouped(src, Rows(filters ?? schema["filters"], src), src["rows"] == null ? Fields().Where(f => (string)f["type"] == "string").ToList() : null);
            var sb = new StringBuilder(string.Join(",", fields.Select(f => (string)f["field_name"])) + "\n");
            foreach (JArray r in data) sb.Append(string.Join(",", r.Select(Str))).Append('\n');
            return sb.ToString();
        }

        // The rows of the data sent (tab-separated lines): how many, and the count, sum and average of their numbers.
        static string AiAnswer(JObject req)
        {
            var rows = (req["contexts"] as JArray ?? new JArray()).SelectMany(c => ((string)c ?? "").Split('\n')).Where(l => l.Trim().Length > 0).ToList();
            var nums = rows.SelectMany(r => r.Split('\t')).Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (double?)d : null).Where(d => d != null).Select(d => d.Value).ToList();
            var text = $"{req["ui_prompt"]}: {rows.Count} data row(s)";
            return nums.Count == 0 ? text + "." : text + $", {nums.Count} number(s), sum {nums.Sum().ToString(CultureInfo.InvariantCulture)}, average {Math.Round(nums.Average(), 4).ToString(CultureInfo.InvariantCulture)}.";
        }

        // The least-squares line through historical_data, continued for forecast_points points.
        static JObject Forecast(JObject req)
        {
            var ys = (req["historical_data"] as JArray ?? new JArray()).Select(v => (double)v).ToList();
            int n = ys.Count, points = (int?)req["forecast_points"] ?? 1;
            double mx = (n - 1) / 2.0, my = n == 0 ? 0 : ys.Average();
            double sxx = Enumerable.Range(0, n).Sum(i => (i - mx) * (i - mx)), slope = sxx == 0 ? 0 : Enumerable.Range(0, n).Sum(i => (i - mx) * (ys[i] - my)) / sxx;
            return new JObject { ["forecast_data"] = new JArray(Enumerable.Range(n, points).Select(x => Math.Round(my + slope * (x - mx), 4))), ["forecast_points"] = points, ["method"] = "linear_trend" };
        }

        // A dynamic range's data (DynamicRangeData): its rows, one a distinct combination of its fields' values among the
        // rows its filters and the global filters let through.
        JArray DynamicRangeData(JObject dr, JObject req)
        {
            if (dr == null) return null;
            var fields = (dr["fields"] as JArray ?? new JArray()).Select(FieldOf).Where(f => f != null).ToList();
            return new JArray(Rows(req?["global_filters"]).Intersect(Rows(dr["filters"])).Select(r => new JArray(fields.Select(f => r[Col(f)])))
                .Distinct(JToken.EqualityComparer).OrderBy(r => string.Join("\u0001", r.Select(Str))));
        }

        Reply WidgetData(int id, JObject req)
        {
            var w = FindWidget(id);
            if (w == null) return Reply.Error(404, "widget_not_found", "no widget " + id);
            var (fields, data) = Grouped(w, Rows(req["global_filters"] ?? req["globalFilters"] ?? req["GlobalFilter"], w), null);
            // A published value is an HTML page whose first cell is the figure (the values' total), then the rows.
            var total = data.Sum(r => r.Last.Type == JTokenType.Float || r.Last.Type == JTokenType.Integer ? (double)r.Last : 0);
            var html = new StringBuilder($"<html><body><table><tr><td>{total.ToString("#,##0.##", CultureInfo.InvariantCulture)}</td></tr>");
            foreach (var r in data) html.Append("<tr>").Append(string.Concat(r.Select(c => $"<td>{WebUtility.HtmlEncode(c.ToString())}</td>"))).Append("</tr>");
            return Reply.File(Encoding.UTF8.GetBytes(html.Append("</table></body></html>").ToString()), "text/html");
        }

        string Describe(int id, JObject req)
        {
            var w = FindWidget(id);
            if (w == null) return "";
            var (fields, data) = Grouped(w, Rows(req["global_filters"] ?? req["GlobalFilter"], w), null);
            return $"{w["name"]}: {data.Count} rows; total {data.Sum(r => r.Last.Type == JTokenType.Float || r.Last.Type == JTokenType.Integer ? (double)r.Last : 0).ToString(CultureInfo.InvariantCulture)}.";
        }

        // 1x1 transparent PNG for logos and widget images.
        static readonly byte[] BlankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : int.TryParse(Environment.GetEnvironmentVariable("BACKEND_PORT"), out var p) ? p : 5081;
            var data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            using (var server = new BackendServer(port, data))
            {
                server.Start();
                Console.WriteLine("Backend stand-in listening on " + server.BaseAddress);
                var done = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
                done.WaitOne();
            }
            return 0;
        }
    }
}
