/*
 * Uploads one workbook as a multipart REST request and turns the answer into RawResult. Callers
 * set Url, the document fields and one of the two parsers, then call Sync, which runs InitSync
 * first if no copy exists yet. FinalizeSync afterwards deletes the cached copy. A failed Sync
 * returns false with LastError set; LastHttpStatusCode is set only once a request has been
 * executed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using LormeVio;
using Newtonsoft.Json;
using RestSharp;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;

namespace WELRAREX.Syncers
{
    /// <summary>
    /// Sends one workbook to a document route of the server (a new filebox document, a new version of a
    /// document, or the export-as-values conversion) as a multipart upload with the document's fields, and
    /// keeps the parsed answer in RawResult.
    /// </summary>
    public class DRDocumentSyncer
    {
        /// <summary>
        /// The path that is actually uploaded. It is null until InitSync succeeds, and equals the
        /// user's own path when no cache copy was made.
        /// </summary>
        private string _copy;

        public IAppContext AppContext { get; set; }
        public SyncItemRequest FileSyncRequest { get; set; }
        public ExcelInfo ExcelPhysicalSupply { get; set; }
        public string Url { get; set; }
        public Method Method { get; set; } = Method.POST;
        public int DocumentId { get; set; }
        public int? CurrentVersionId { get; set; }
        public int? Parent { get; set; }
        public string DocumentVersionGuid { get; set; }
        public string DocumentName { get; set; }
        public TagsValues Tags { get; set; }
        public List<TagConf> TagConfigs { get; set; }
        public bool ShowInDashboard { get; set; }
        public string Password { get; set; }
        public string Scenario { get; set; }
        public string UseType { get; set; }
        public IReadOnlyList<string> Kinds { get; set; }
        public AnalyticsData Analytics { get; set; }
        public CancellationToken Cts { get; set; }
        /// <summary>The answer's body is the file as base64 text rather than raw bytes.</summary>
        public bool GetContentAsString { get; set; }

        /// <summary>
        /// Only one parser runs: when both are set, BytesResultParser wins.
        /// </summary>
        public Func<string, object> ResultParser { get; set; }
        public Func<byte[], object> BytesResultParser { get; set; }

        public object RawResult { get; private set; }
        public string LastError { get; private set; }
        public HttpStatusCode LastHttpStatusCode { get; private set; }

        /// <summary>
        /// Parses the JSON answer of a document upload. When the JSON deserializes to null, the
        /// decode and tag steps are skipped and null is returned.
        /// </summary>
        public object CreateDocumentResponseParseResult(string content)
        {
            var res = JsonConvert.DeserializeObject<CreateDocumentResponse>(content);
            res?.DoDecode();
            res?.InitTags();
            return res;
        }

        /// <summary>
        /// Passes the bytes through unchanged, for use as BytesResultParser.
        /// </summary>
        public object ExportAsValuesParseResult(byte[] content) => content;

        /// <summary>A copy of the workbook is taken so the open file is not locked while it is sent.</summary>
        public bool InitSync()
        {
            if (FileSyncRequest?.FilePath == null || !File.Exists(FileSyncRequest.FilePath))
            {
                LastError = "file not found";
                return false;
            }

            // With no ExcelInfo, or when the copy call returns null, the original file is sent,
            // and FinalizeSync will then not delete it.
            _copy = ExcelPhysicalSupply?.CopyToCache(FileSyncRequest.FilePath) ?? FileSyncRequest.FilePath;
            return true;
        }

        public virtual bool Sync()
        {
            // A copy from an earlier call is reused, so repeated calls (such as retries) send the
            // same file without copying it again.
            if (_copy == null && !InitSync()) return false;
            // Cancellation is checked only here, before sending; the token is not passed to the
            // request itself.
            if (Cts.IsCancellationRequested)
            {
                LastError = "cancelled";
                return false;
            }

            var request = new RestRequest(Url, Method);
            request.AddFile("file", _copy);
            // AddField drops null values, so document_id is omitted when DocumentId is 0 or
            // negative. show_in_dashboard is always sent, as "true" or "false".
            AddField(request, "document_id", DocumentId > 0 ? DocumentId.ToString() : null);
            AddField(request, "current_version_id", CurrentVersionId?.ToString());
            AddField(request, "parent", Parent?.ToString());
            AddField(request, "version_uuid", DocumentVersionGuid);
            AddField(request, "name", DocumentName);
            AddField(request, "tags", Tags == null ? null : JsonConvert.SerializeObject(Tags));
            AddField(request, "tags_config", TagConfigs == null ? null : JsonConvert.SerializeObject(TagConfigs));
            AddField(request, "show_in_dashboard", ShowInDashboard ? "true" : "false");
            AddField(request, "password", Password);
            AddField(request, "scenario", Scenario);
            AddField(request, "use_type", UseType);
            AddField(request, "kinds", Kinds == null ? null : JsonConvert.SerializeObject(Kinds));

            // This needs a signed-in session, because AppContext.RestClient is null without one.
            var r = AppContext.RestClient.Execute(request);
            // The status is recorded before the success check so a retrying caller can tell 5xx
            // from 4xx; when no response arrives, the status is 0.
            LastHttpStatusCode = r.StatusCode;
            if (!r.IsSuccessful())
            {
                // The response body is preferred; an empty body falls back to the transport error
                // message, and then to the status name.
                LastError = string.IsNullOrEmpty(r.Content) ? r.ErrorMessage ?? r.StatusCode.ToString() : r.Content;
                return false;
            }

            // For base64 answers, surrounding whitespace and quotes are stripped before decoding,
            // so "\"QUJD\"" yields the three bytes 0x41 0x42 0x43.
            if (BytesResultParser != null)
                RawResult = BytesResultParser(GetContentAsString ? Convert.FromBase64String(r.Content.Trim().Trim('"')) : r.RawBytes);
            else if (ResultParser != null)
                RawResult = ResultParser(r.Content);
            // If no parser is set, success leaves RawResult as it was.
            return true;
        }

        public void FinalizeSync()
        {
            // Only a copy that differs from the user's file is deleted.
            if (_copy != null && _copy != FileSyncRequest?.FilePath)
                _copy.SafeDeleteFile();
        }

        /// <summary>
        /// Only null values are skipped; an empty string is still sent as a field.
        /// </summary>
        private static void AddField(RestRequest request, string name, string value)
        {
            if (value != null) request.AddParameter(name, value);
        }
    }
}
