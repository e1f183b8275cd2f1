using System;
using System.IO;
using System.Net;
using DotNetUtils;
using LormeVio;
using Newtonsoft.Json.Linq;
using RestSharp;
using SyncInterfaces;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;

namespace WELRAREX.Syncers
{
    /// <summary>
    /// Syncs one workbook with its server file: asks the server for the file's hash and uploads
    /// the workbook when it differs. The server file lives under the folder id of the folder's
    /// config and the workbook's name.
    /// </summary>
    public class DRSyncer : IFileSync
    {
        private string _copy;
        private string _hash;

        public IAppContext AppContext { get; set; }
        public SyncItemRequest FileSyncRequest { get; set; }
        public ExcelInfo ExcelPhysicalSupply { get; set; }

        public SyncStatus Status { get; private set; } = SyncStatus.Ready;
        public SyncResult Result { get; private set; }
        public string LastError { get; private set; }
        public string DocumentId { get; private set; }
        public DateTime? RecordModifiedTime { get; private set; }

        private string Url => AppContext.Urls.SyncFile(FileSyncRequest.SyncFileConfig?.FolderID,
            Path.GetFileName(FileSyncRequest.FilePath));

        /// <summary>
        /// A workbook that is gone has nothing to sync.
        /// </summary>
        public bool InitSync()
        {
            if (!File.Exists(FileSyncRequest.FilePath))
            {
                Result = SyncResult.NotRelevant;
                return false;
            }

            _copy = ExcelPhysicalSupply.CopyToCache(FileSyncRequest.FilePath);
            _hash = ExcelPhysicalSupply.GetHash(_copy);
            Status = SyncStatus.Initialized;
            return true;
        }

        /// <summary>
        /// False when the server has no such file (ServerFileNotFound), refuses the user
        /// (SkippedNotAuthorized), already holds this content (NotChanged) or fails.
        /// </summary>
        public bool IsSyncable()
        {
            var r = AppContext.RestClient.Execute(new RestRequest(Url, Method.GET));
            if (r.StatusCode == HttpStatusCode.NotFound)
                Result = SyncResult.ServerFileNotFound;
            else if (r.StatusCode == HttpStatusCode.Unauthorized || r.StatusCode == HttpStatusCode.Forbidden)
                Result = SyncResult.SkippedNotAuthorized;
            else if (!r.IsSuccessful())
                Fail(r);
            else if (_hash != null && TryGet(r.Content, "hash") == _hash)
                Result = SyncResult.NotChanged;
            else
                return true;
            return false;
        }

        public bool Sync()
        {
            Status = SyncStatus.Syncing;
            var request = new RestRequest(Url, Method.PUT);
            request.AddFile("file", _copy);
            request.AddParameter("hash", _hash);
            var r = AppContext.RestClient.Execute(request);
            if (!r.IsSuccessful())
            {
                Fail(r);
                return false;
            }

            Result = SyncResult.Success;
            DocumentId = TryGet(r.Content, "document_id");
            RecordModifiedTime = DateTime.UtcNow;
            return true;
        }

        public void FinalizeSync()
        {
            Status = SyncStatus.Done;
        }

        private void Fail(IRestResponse r)
        {
            Result = SyncResult.Failed;
            LastError = string.IsNullOrEmpty(r.Content) ? r.ErrorMessage ?? r.StatusCode.ToString() : r.Content;
        }

        private static string TryGet(string json, string key)
        {
            try
            {
                return (string) JObject.Parse(json)[key];
            }
            catch
            {
                return null;
            }
        }
    }
}
