using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.AgentChannels.Models;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Filebox;
using DotNetUtils;
using Newtonsoft.Json;
using SyncInterfaces.Models;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Agent bridge command that connects the open workbook to a (new or existing) filebox.
    /// On success the add-in's OWN workbook is re-loaded as connected and the
    /// FileConnectionChanged event is raised.
    ///
    /// IMPORTANT: connecting UPLOADS the current model to the cloud filebox.
    ///
    /// Params (all accepted as strings):
    ///   documentName      required
    ///   existingFileboxId optional — omit or 0 to create a new filebox; a positive id (e.g. from
    ///                     agent.list_filebox_options) saves this model under that existing filebox
    ///   parent            optional numeric parent folder id
    ///   scenario          optional scenario name
    ///   useType           optional use type
    ///   tags              optional JSON array of {name, value} pairs, e.g.
    ///                     [{"name":"Scenario","value":"BUDGET"}]
    ///   password          rejected
    /// </summary>
    [MenuHandler(Names = new[] { "agent.connect_file" })]
    public class ConnectFileCommand : MenuHandlerBase
    {
        public override Bitmap GetBitmap(ICallContext context) => null;
        public override string GetLabel(ICallContext context) => "agent.connect_file";

        public override Task Do(ICallContext context)
        {
            // Validate inputs BEFORE any busy/connected check: a malformed call is reported as a
            // typed invalid_input even if the add-in happens to be busy.
            string password = null;
            // Any password param is rejected, even an empty value; its mere presence fails the
            // call.
            if (AgentParams.TryGet(context, "password", ref password))
            {
                throw new AgentRequiredParamException("password",
                    "passwords are not accepted over the bridge; connect a password-protected filebox manually");
            }

            string documentName = AgentParams.Required(context, "documentName");
            int existingFileboxId = 0;
            string fbIdRaw = null;
            if (AgentParams.TryGet(context, "existingFileboxId", ref fbIdRaw) &&
                !string.IsNullOrWhiteSpace(fbIdRaw))
            {
                // A value of 0 is allowed and means "create new"; only negative or non-numeric
                // values are rejected. A blank value is treated like an omitted one and also means
                // 0.
                if (!int.TryParse(fbIdRaw, out existingFileboxId) || existingFileboxId < 0)
                {
                    throw new AgentRequiredParamException("existingFileboxId",
                        $"expected 0 (create a new filebox) or a positive filebox id from agent.list_filebox_options, got '{fbIdRaw}'");
                }
            }

            int? parent = null;
            string parentRaw = null;
            if (AgentParams.TryGet(context, "parent", ref parentRaw) &&
                !string.IsNullOrWhiteSpace(parentRaw))
            {
                // Only whole numbers that fit in an int are accepted. A blank value leaves parent
                // null, meaning no folder was given.
                if (!int.TryParse(parentRaw, out var parentId))
                    throw new AgentRequiredParamException("parent",
                        $"expected a numeric parent folder id, got '{parentRaw}'");
                parent = parentId;
            }

            string scenario = AgentParams.Optional(context, "scenario");
            string useType = AgentParams.Optional(context, "useType");

            string tagsJson = AgentParams.Optional(context, "tags");
            TagsValues tagValues;
            try
            {
                // A JSON "null" literal deserializes to null and is replaced by an empty list, so
                // later code can always count the pairs. Malformed JSON is reported as invalid
                // tags before any busy check.
                tagValues = !string.IsNullOrWhiteSpace(tagsJson)
                    ? JsonConvert.DeserializeObject<TagsValues>(tagsJson) ?? new TagsValues()
                    : new TagsValues();
            }
            catch (JsonException)
            {
                throw new AgentRequiredParamException("tags",
                    "expected a JSON array like [{\"name\":\"Scenario\",\"value\":\"BUDGET\"}]");
            }

            return DoAsync(context, documentName, existingFileboxId, parent, scenario, useType, tagValues);
        }

        private async Task DoAsync(ICallContext context, string documentName, int existingFileboxId,
            int? parent, string scenario, string useType, TagsValues tagValues)
        {
            // The busy state is temporary, so this failure is marked retrySafe, unlike the
            // already-connected case below.
            if (IsRunningOrLoading(context, true))
            {
                context.Agent.Result = new
                {
                    documentName,
                    existingFileboxId,
                    connected = false,
                    error = "the add-in is busy (refreshing or loading); retry shortly",
                    errorCode = "Busy",
                    retrySafe = true,
                    sources = new object[0],
                };
                return;
            }
            // There is no retrySafe field here, because retrying will keep failing until the
            // workbook is disconnected.
            if (IsWorkbookConnectedToFilebox(context, true))
            {
                context.Agent.Result = new
                {
                    documentName,
                    existingFileboxId,
                    connected = false,
                    error = "this workbook is already connected to a filebox; disconnect it before connecting to another",
                    sources = new object[0],
                };
                return;
            }
            // A brand-new, unsaved Excel workbook has no path on disk, so there is nothing to
            // upload — fail with a typed error.
            if (!HasLocalFileToUpload(context))
            {
                context.Agent.Result = new
                {
                    documentName,
                    existingFileboxId,
                    connected = false,
                    error = "connect failed — this workbook has no saved copy on disk, so there is nothing to upload. Save it first (File > Save As, or Ctrl+S), then connect.",
                    errorCode = ConnectFileFailure.NoLocalFile.ToString(),
                    retrySafe = true,
                    hint = "ask the user to save the workbook, or save it yourself if you have a command for it; retrying connect without saving will fail the same way",
                    sources = new object[0],
                };
                return;
            }

            // Resolve the user's external tag names against the live Configuration tag configs
            // before any mutation.
            bool hasTagPairs = ((List<TagValue>)tagValues).Count > 0;
            TagConfs fetchedTagConfigs = null;
            if (existingFileboxId == 0 || hasTagPairs)
            {
                // Tags are fetched when a new filebox will be created, since its used tag configs
                // come from this list, or when the caller supplied tag pairs to resolve. Linking
                // an existing filebox with no tags skips the network call, and the resolver then
                // gets a null config list.
                fetchedTagConfigs = await Ctrl.API.GetDocumentVersionTags(context).ConfigureAwait(true);
                if (fetchedTagConfigs == null)
                {
                    context.Agent.Result = new
                    {
                        documentName,
                        existingFileboxId,
                        connected = false,
                        error = "could not load the filebox tag configuration; try again",
                        sources = new object[0],
                    };
                    return;
                }
            }
            // Resolution runs before UsedTagConfigs, because that method matches tag values to
            // configs by the id that resolution fills in.
            ConnectTagResolver.Resolve(fetchedTagConfigs, tagValues);

            // Tag configs and the "report" kind are sent only when creating a new filebox; an
            // existing filebox keeps its own settings, so nulls are passed.
            TagConfs usedTagConfigs = existingFileboxId == 0 ? UsedTagConfigs(fetchedTagConfigs, tagValues) : null;
            IReadOnlyList<string> serviceKinds = existingFileboxId == 0 ? FileboxKinds.Only("report") : null;
            // existingFileboxId flows straight into CreateFileBox: >0 targets that existing
            // filebox, 0 creates a new one.
            var result = await Ctrl.FilesManager.CreateFileBox(context, documentName, usedTagConfigs, tagValues,
                existingFileboxId, parent, null, scenario, useType,
                serviceKinds, null).ConfigureAwait(true);

            bool connected = result.Connected;
            // CreateFileBox may report no id on failure; falling back to the requested existing id
            // lets the result still name the target filebox. A new-filebox failure with no id
            // gives 0, which is reported as a null fileboxId.
            int id = result.DocumentId > 0 ? result.DocumentId : existingFileboxId;
            // The reload runs only after a real connect. A failed reload does not undo the
            // connect: connected stays true and the reason is carried in loadError.
            string loadError = connected ? await LoadAfterConnect(context).ConfigureAwait(true) : null;
            context.Agent.Result = new
            {
                documentName,
                existingFileboxId,
                connected,
                loaded = loadError != null ? (bool?)false : null,
                loadError,
                fileboxId = id > 0 ? (int?)id : null,
                error = connected ? null : DescribeFailure(result),
                errorCode = connected ? null : result.Failure.ToString(),
                httpCode = result.HttpCode.HasValue ? (int?)result.HttpCode.Value : null,
                serverError = result.ServerError,
                serverErrorCode = result.ServerErrorCode,
                retrySafe = connected ? (bool?)null : result.RetrySafe,
                identityRestored = result.IdentityRestoreFailed ? (bool?)false : null,
                hint = connected ? null : DescribeHint(result, existingFileboxId),
                sources = connected && id > 0
                    ? (object[])new[] { new AgentCommandSource { Type = "filebox_ref", FileboxId = id, Label = documentName } }
                    : new object[0],
            };
        }

        /// <summary>
        /// After a successful connect, re-load the add-in's OWN workbook as connected and raise
        /// the FileConnectionChanged event so the connection state is refreshed.
        /// </summary>
        private async Task<string> LoadAfterConnect(ICallContext context)
        {
            string error = null;
            try
            {
                // A refresh that reports success is still checked again. The add-in must actually
                // read the workbook as connected, or the reload counts as failed.
                if (!await Ctrl.WP.RefreshSchemas(context).ConfigureAwait(true))
                    error = "connected, but loading the workbook as connected did not complete";
                else if (!IsWorkbookConnectedToFilebox(context, false))
                    error = "connected, but the add-in does not read the workbook as connected after loading it";
            }
            catch (Exception ex)
            {
                LogHelper.Error($"agent.connect_file - load after connect failed: {ex.GetType().Name}");
                error = $"connected, but loading the workbook as connected failed ({ex.GetType().Name})";
            }
            if (error != null)
            {
                // The post-connect load failed: flag a full refresh and carry the recovery
                // signal in the error message itself.
                Ctrl.WP.SetFullRefreshNeeded(context, true);
                error += "; run refresh_ribbon before writing or reading DR functions";
            }
            // Raised even when the load failed: the connect itself succeeded.
            Ctrl.GlobalEventsPublisher?.RaiseFileConnectionChanged(context, true);
            return error;
        }

        private bool HasLocalFileToUpload(ICallContext context)
        {
            // The checks go from the add-in's own file check, to a running-app path that exists on
            // disk, to a file path starting with "https". Any one of them is enough to allow the
            // upload.
            if (IsValidFile(context))
                return true;
            var file = context.RunningApp?.File;
            if (!StringUtils.IsNullOrWhiteSpace(file) && File.Exists(file))
                return true;
            var mfs = context.File;
            return mfs?.FilePath != null && StringUtils.StartsWithNoCase(mfs.FilePath, "https");
        }

        /// <summary>
        /// Only the tag configs the agent actually supplied a value for.
        /// </summary>
        private static TagConfs UsedTagConfigs(TagConfs tagConfigs, TagsValues tagValues)
        {
            // With no configs or no tag values this returns null rather than an empty list, so
            // CreateFileBox receives no used tag configs.
            if (tagConfigs == null || tagValues == null || ((List<TagValue>)tagValues).Count == 0)
                return null;
            var used = new TagConfs();
            ((List<TagConf>)used).AddRange(
                tagConfigs.Where(c => ((List<TagValue>)tagValues).Any(t => t != null && t.id == c.id)));
            return used;
        }

        private static string DescribeHint(ConnectFileResult result, int existingFileboxId)
        {
            // A failure that is not retry-safe may have left a filebox behind; a blind retry could
            // then create a duplicate, so the caller is pointed at the inspection commands first.
            if (!result.Connected && !result.RetrySafe)
                return "do NOT retry blind — the filebox may already exist. Check agent.get_connection_info and agent.list_filebox_options first";
            return null;
        }

        // HttpStatusCode is an enum; compare against codes by value.
        private static bool Is2xx(HttpStatusCode? code) => code.HasValue && (int)code.Value >= 200 && (int)code.Value <= 299;

        // HTTP-reported codes are the server's own statuses; Failure-only codes name the
        // add-in-side step that failed.
        private static string DescribeFailure(ConnectFileResult result)
        {
            // This check comes before the ServerError and Failure branches. A 2xx status means the
            // upload may have created the filebox even though the connect failed, and that must
            // not be reported as a plain rejection.
            if (Is2xx(result.HttpCode))
            {
                // A 2xx without a usable body still means the server accepted the upload, so the
                // filebox may now exist.
                string serverErr = string.IsNullOrWhiteSpace(result.ServerError)
                    ? ""
                    : " (" + result.ServerError + ")";
                return $"connect failed — the server accepted the upload (HTTP {(int)result.HttpCode.Value}) " +
                       "but returned no document version, so the filebox may already exist" + serverErr;
            }
            if (!string.IsNullOrWhiteSpace(result.ServerError))
                return "connect failed — the server rejected the upload: " + result.ServerError;

            switch (result.Failure)
            {
                case ConnectFileFailure.NoWorkbook:
                    return "connect failed — no workbook is open";
                case ConnectFileFailure.NoLocalFile:
                    return "connect failed — this workbook has no saved copy on disk, so there is nothing to upload. " +
                           "Save it first (File > Save As, or Ctrl+S), then connect.";
                case ConnectFileFailure.BadSaveFile:
                    return "connect failed — the workbook could not be saved before uploading";
                case ConnectFileFailure.RequestNotSent:
                    // Without an HTTP code there is no proof either way about whether the upload
                    // landed, which is why the message stays neutral.
                    if (!result.HttpCode.HasValue)
                        return "connect failed — the add-in never saw a response, " +
                               "so the upload may or may not have landed; the reason is in the add-in log (AddinTalveZoNew.log)";
                    return $"connect failed — the server rejected the upload (HTTP {(int)result.HttpCode.Value}" +
                           (result.ServerErrorCode == null ? ")" : ": " + result.ServerErrorCode + ")");
                default:
                    return "connect failed — the add-in could not complete the connect; see the add-in log";
            }
        }
    }
}
