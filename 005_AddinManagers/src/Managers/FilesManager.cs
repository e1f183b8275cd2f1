/*
 * Connects an open workbook to a server-side file box and submits new versions of it, putting the
 * workbook's identity GUIDs back when a step fails. ConnectFile gets a saved local path, asking
 * for a save-as if needed. It then regenerates the document GUID custom properties, lets the
 * external app choose a file box, and hands off to CreateFileBox, which saves, writes a cache copy
 * when needed and uploads. On any uncommitted exit, CreateFileBox restores the captured identity
 * unless it is empty. SubmitFile runs user confirmations, rotates the version GUID, saves and
 * uploads, and RestoreOnFailure reverses the rotation on failure. A rejected upload becomes a user
 * message and a failure reason by matching status codes and marker substrings in the server's
 * error text.
 */
using AddinAPI.Analytics;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filebox;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using ExcelExtensions.FeatureFlags;
using SyncInterfaces.Helpers;
using SyncInterfaces.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AddinManagers.Managers
{
    /// <summary>
    /// Besides ControlObjects and the replaceable SaveWorkbookCopy delegate it keeps no fields;
    /// each connect or submit call tracks its own rollback progress in local variables.
    /// </summary>
    public class FilesManager : IFilesManager
    {
        // Markers of the server's rejection messages.
        private const string DimensionTagLockedResponseMarker = "dimension tags are blocked";
        /// <summary>
        /// Markers are matched case-insensitively as substrings of the error text; a 400 body
        /// containing this one is classified as DateTagLocked rather than DimensionTagLocked.
        /// </summary>
        private const string DateTagLockedResponseMarker = "datetag is locked";
        private const string FileBoxLockedResponseMarker = "filebox is currently locked";
        /// <summary>
        /// The marker includes its surrounding double quotes, so it only matches the word as a
        /// quoted token, as in a JSON key or value.
        /// </summary>
        private const string OfficeJsOrgResponseMarker = "\"office_js_org\"";
        /// <summary>
        /// Either marker makes IsLockedTagRejection true; ClassifyUploadRejection then checks the
        /// date marker on its own to tell the two kinds apart.
        /// </summary>
        private static readonly string[] LockedTagResponseMarkers = { DimensionTagLockedResponseMarker, DateTagLockedResponseMarker };

        #region Properties

        /// <summary>
        /// Aggregate of every collaborator the methods reach through; it is set in the constructor
        /// and the shown code never replaces it.
        /// </summary>
        public ControlObjects ControlObjects { get; private set; }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// The constructor subscribes to nothing; Init must be called before save-as events refresh
        /// widget data.
        /// </summary>
        public FilesManager(ControlObjects controlObjects)
        {
            ControlObjects = controlObjects;
        }

        #endregion Constructor

        #region Public Methods

        /// <summary>
        /// Init the manager
        /// </summary>
        public void Init()
        {
            // Nothing shown unsubscribes this handler, so it stays attached for the manager's
            // lifetime, and each further Init call adds another subscription.
            ControlObjects.GlobalEvents.FileSavedAs += GlobalEvents_FileSavedAs;
        }

        /// <summary>
        /// ConnectFile raises this event itself after a save-as, passing the path from before the
        /// rename as prevFileName. The refresh is queued on the UI synchronization context and the
        /// handler returns without waiting for it.
        /// </summary>
        private void GlobalEvents_FileSavedAs(ICallContext contextSource, string prevFileName)
        {
            // Only widgets bound to the saved document - or to the document it is leaving - are affected.
            bool belongsHere = ControlObjects.WP.Widgets.For(contextSource).Any() ||
                               ControlObjects.WP.Widgets.For(prevFileName).Any();
            // When neither the new nor the old name has widgets, no server refresh is started.
            if (!belongsHere)
            {
                LogHelper.Info($"FileSavedAs {contextSource.File.FilePath}, prevName={prevFileName} -> ignored since no widgets.");
                return;
            }

            // The posted callback works on its own copy of the context, marked with the save-as
            // event source, instead of the caller's instance.
            ICallContext updatedContext = CallContext.CloneWithNewToken(contextSource);
            updatedContext.AppEventSource = ApplicationEvents.SaveAsFile;
            // The lambda given to Post runs as an async void callback with no caller to observe
            // it, so every exception has to be caught and logged inside it.
            ControlObjects.UI.SynchronizationContext.Post(async (state) =>
            {
                try
                {
                    var cntx = state as ICallContext;
                    if (cntx == null)
                        return;

                    LogHelper.Info("Post -> FileSavedAs " + cntx.File.FilePath);
                    // ConfigureAwait(false) lets the refresh continue off the UI context; the next
                    // await returns to the context's UI synchronization context before the closing
                    // log line.
                    var openResult = await ControlObjects.WP.RefreshSchemasAndData(cntx).ConfigureAwait(false);

                    await cntx.UI.SynchronizationContext;
                    LogHelper.Info("END Post -> FileSavedAs " + cntx.File.FilePath);
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("FileSavedAs");
                }
            }, updatedContext);
        }

        /// <summary>
        /// Show the connect to active file / new file UI.
        /// </summary>
        /// <returns>Whether connected to the file.</returns>
        public async Task<bool> ConnectFile(ICallContext context, string password, AnalyticsData analytics)
        {
            // Rollback state read by the finally block. previousGuids is the identity to put back,
            // handedToCreateFileBox prevents a second restore once CreateFileBox owns it, and
            // fileSaved tells the restore whether the workbook was already written to disk.
            ConnectGuids previousGuids = null;
            bool handedToCreateFileBox = false;
            bool fileSaved = false;
            string saveAsFileName = string.Empty;

            try
            {
                // Kept before any rename so RaiseFileSaveAs can report the old path.
                string cntxFilePath = context.FilePath;
                (string newFilePath, bool needToSaveAs) = GetSaveAsIfNeeded(context);
                saveAsFileName = newFilePath;
                // GetSaveAsIfNeeded returns null when the save-as dialog gives no string. Nothing
                // has been changed yet at that point, so returning false needs no restore.
                if (string.IsNullOrWhiteSpace(saveAsFileName))
                {
                    LogHelper.Info("User pressed cancel on save as.");
                    return false;
                }

                // The server data and the running app are renamed and the save-as event is raised
                // before the file is written; the actual write happens in SaveAs further down.
                if (needToSaveAs)
                {
                    ControlObjects.WP.RenameServerData(context.FilePath, saveAsFileName);
                    context.RunningApp.UpdateFileName(saveAsFileName);
                    ControlObjects.GlobalEventsPublisher.RaiseFileSaveAs(context, cntxFilePath);
                }

                // Shows the busy UI with a wait cursor, which EndOperation in the finally block
                // closes. Awaiting the synchronization context then moves the rest of the method
                // onto the UI context.
                await ControlObjects.WP.UiContext.BeginOperation(waitCursor: true, true, context.Cts).ConfigureAwait(false);
                await ControlObjects.WP.UiContext.SynchronizationContext;

                LogHelper.Info("Try connect file");
                // IsSyncConnect always returns false in this class, so ConnectFile takes the
                // branches that capture and regenerate the GUIDs and call CreateFileBox.
                bool syncConnect = IsSyncConnect();
                if (!syncConnect)
                {
                    ControlObjects.WP.InitProperties(context.RunningApp);
                    // Captured before the GUIDs are regenerated so a failure can restore the previous identity.
                    previousGuids = ConnectGuids.Capture(ControlObjects.WP.GetOrCreateServerData(context.RunningApp.File));
                    // Fresh master and version GUIDs mark the workbook as a new document before
                    // the file box dialog opens. CreateFileBox later writes yet another pair into
                    // both the server data and these properties.
                    context.RunningApp.SetCustomProperties(new Dictionary<string, string> {
                        { "dr_document_master", Guid.NewGuid().ToString() },
                        { "dr_document", Guid.NewGuid().ToString() } });
                }
                // Runs in both modes, before the optional SaveAs.
                ControlObjects.DataStorage.CreateStorage(context.RunningApp.Document);
                if (needToSaveAs)
                {
                    LogHelper.Info("New file needs to be created " + saveAsFileName);
                    // When SaveAs fails, the finally block restores previousGuids with fileSaved
                    // still false, so the workbook is not saved again.
                    if (!context.RunningApp.SaveAs(context.FilePath))
                    {
                        ControlObjects.Alerts.ErrorMessage(ControlObjects.RM.GetString("SaveFailed"));
                        return false;
                    }
                    fileSaved = true;
                }

                // Both APIs receive a fresh request id and the local path. A null or closed result
                // counts as no selection and returns false, and the finally block then restores
                // the identity.
                FileboxInfo fb;
                if (syncConnect)
                {
                    fb = await ControlObjects.ExternalAppAPI.CreateNewSyncFilebox(new ConnectFileModel(Guid.NewGuid().ToString())
                    {
                        FilePath = context.File.LocalPath
                    }, context.Cts.Token);
                }
                else
                {
                    fb = await ControlObjects.ExternalAppAPI.CreateNewFilebox(new ConnectFileModel(Guid.NewGuid().ToString())
                    {
                        FilePath = context.File.LocalPath
                    }, context.Cts.Token);
                }
                if (fb == null || fb.IsClosed())
                {
                    LogHelper.Info("Create file box -> got nothing.");
                    return false;
                }

                LogHelper.Info($"Create file box UI, got {fb.ContextId} as result id.");

                if (syncConnect)
                {
                    // In sync mode CreateFileBox is never called. TryRefreshFilebox reports
                    // nothing back, so true is returned once its polling has ended.
                    if (!ExternalAppUserActionExtension.IsValidContext(fb))
                    {
                        LogHelper.Info("Have no files box in syncConnect. Ignore.");
                        return false;
                    }
                    ControlObjects.WP.UiContext.SetLabelText(ControlObjects.RM.GetString("UploadingFile"));
                    LogHelper.Info("Sync connect is true, need to try to refresh.");
                    await TryRefreshFilebox(context);
                    return true;
                }
                else
                {
                    // Try to get the new cycle values and changing the document tags if the values have changed
                    CycleValues scenarioCycleValue = await GetScenarioCycleTag(context, fb.Tags, fb.Scenario);
                    LogHelper.Info($"Get scenario cycle values: {scenarioCycleValue != null}");

                    // The tags chosen in the dialog go on to CreateFileBox unchanged; the cycle
                    // values only reach the before-submit event.
                    TagsValues cntxTags = fb.Tags;
                    ControlObjects.GlobalEventsPublisher.RaiseFileBeforeSubmit(context, fb.TagsConfig, cntxTags, scenarioCycleValue);

                    // From here on CreateFileBox restores the previous identity itself on failure.
                    handedToCreateFileBox = true;

                    ConnectFileResult connectResult;
                    // A ContextId of 0 means a new file box; any other id is an existing document
                    // to upload a version into. Example: ContextId 0 calls CreateFileBox with
                    // existingDocumentId 0 plus the tag configs and parent. ContextId 42 passes 42
                    // with null tag configs and a null parent, so CreateFileBox takes its
                    // UploadFile path.
                    bool connectOntoExisting = fb.ContextId != 0;
                    if (!connectOntoExisting) //Create new file
                    {
                        LogHelper.Info("Creating new filebox");
                        connectResult = await CreateFileBox(context, fb.DocumentName, fb.TagsConfig,
                            cntxTags, 0, fb.Parent, password, fb.Scenario, fb.UseType, null, analytics, previousGuids);
                    }
                    else
                    {
                        ControlObjects.WP.UiContext.SetLabelText(ControlObjects.RM.GetString("UploadingFile"));
                        LogHelper.Info($"Connect to existing filebox {fb.ContextId}");
                        connectResult = await CreateFileBox(context, fb.DocumentName, null,
                            cntxTags, fb.ContextId, null, password, fb.Scenario, fb.UseType, null, analytics, previousGuids);
                    }

                    // connectResult is never null here, because the private CreateFileBox assigns
                    // and returns a result on every path, including its catch.
                    return connectResult.Connected;
                }
            }
            catch (Exception ex)
            {
                // The exception text is shown as is; after the finally block the method falls
                // through to return false.
                ControlObjects.Alerts.ErrorMessage(ex.Message);
            }
            finally
            {
                // Restores only when this method captured the GUIDs on the non-sync path, has not
                // yet handed off to CreateFileBox, and the captured identity is not empty. The
                // restore's result is not used here.
                if (previousGuids != null && !handedToCreateFileBox && !previousGuids.IsEmpty)
                {
                    RestoreConnectGuidsOnFailure(context, ControlObjects.WP.GetOrCreateServerData(context.RunningApp.File), previousGuids, fileSaved);
                }
                ControlObjects.WP.UiContext.EndOperation();
            }

            return false;
        }

        /// <summary>
        /// Connect to an existing filebox without showing the create file box UI.
        /// </summary>
        public async Task<bool> ConnectToExisting(ICallContext context, string documentName, int existingDocument,
            TagsValues tags, string password, string scenario, AnalyticsData analytics)
        {
            // Skips the dialog and the GUID capture done in ConnectFile; the public CreateFileBox
            // passes no captured identity, so the current one is captured inside.
            ConnectFileResult result = await CreateFileBox(context, documentName, null, tags, existingDocument, null,
                password, scenario, null, null, analytics);
            return result.Connected;
        }

        /// <summary>
        /// Synchronize the date picker with the date of the file
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tags"></param>
        protected void SyncDatePickerWithDate(ICallContext context, TagsValues tags)
        {
            try
            {
                // Finds the date tag among the given values through the document's tag
                // configuration; with no document or no date tag, the picker is left unchanged.
                var tag = context.File.Document?.tags_config.GetDateTagValue(tags);
                if (tag == null)
                    return;

                // Only workbooks that have stored date picker settings get their picker updated.
                var datePickerSettings = ControlObjects.DataStorage.GetDatePickerSettings(context.RunningApp.Document);
                if (datePickerSettings != null)
                {
                    // The tag value goes through ToLongOrZero, is read as a Unix timestamp and is
                    // set on the picker as a UTC DateTime.
                    var date = DateUtils.UnixTimestampToUtcDateTime(tag.value.ToLongOrZero());
                    LogHelper.Info($"Sync date picker with date to {date}");
                    ControlObjects.DatePickerManager.SetDatePickerValue(context, date);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a date sync never aborts a connect or a
                // submit.
                ex.LogExceptionError(nameof(SyncDatePickerWithDate));
            }
        }

        /// <summary>
        /// Submit the file.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tagValuesResolver">Giving the permission to change the tags values of the file.</param>
        /// <param name="currentVersionId">The version the submit is based on, passed on to the upload.</param>
        /// <param name="refreshAfterTagChange">Refresh the document after the tag committed.</param>
        /// <param name="showInDashboard">Passed on to the upload.</param>
        /// <param name="skipWidgets">The functions and tables are left as they stand around the save: a file without data on submit is uploaded with their values (a published range's upload).</param>
        /// <returns>The result of the submit.</returns>
        public async Task<SubmitFileResult> SubmitFile(ICallContext context, TagValuesResolver tagValuesResolver, int? currentVersionId,
            bool refreshAfterTagChange, string password, string scenario, AnalyticsData analytics, bool showInDashboard = true, bool skipWidgets = false)
        {
            // succeeded turns false only in the catch; early failures inside the try return their
            // own results directly.
            bool succeeded = true;

            bool shouldRestore = false; //On failure the document version guid update is undone
            string prevDocVersionGuid = string.Empty;
            // saved and committed steer the finally block. RestoreOnFailure saves again only if
            // the workbook had already been saved, and an exception after the server accepted the
            // version triggers no restore.
            bool saved = false;
            bool committed = false;
            CreateDocumentResponse responseDoc = null;

            // Declared outside the try so the local FileAfterLoadDocument handler below can
            // capture it and copy it into a reloaded version.
            TagsValues newTags = null;
            try
            {
                LogHelper.Info("Start SubmitFile");

                // Both confirmations run before any check or change, so declining either one
                // leaves the workbook untouched.
                if (!DeletedPublishItemsFromSheetsUserDecision(context))
                {
                    return SubmitFileResult.Fail(SubmitFailureReason.Unknown);
                }

                // Unlike the ConfigureAwait(false) awaits elsewhere, this await keeps the captured
                // context for the rest of the submit.
                if (!await ScanInProgressUserDecision(context).ConfigureAwait(true))
                {
                    return SubmitFileResult.Fail(SubmitFailureReason.Unknown);
                }

                if (string.IsNullOrWhiteSpace(context.RunningApp.File))
                {
                    ControlObjects.Alerts.ErrorMessage(ControlObjects.RM.GetString("NoFilesOpened"));
                    return SubmitFileResult.Fail(SubmitFailureReason.Unknown);
                }

                ControlObjects.WP.InitProperties(context.RunningApp);
                // Only a workbook already tied to a versioned document can be submitted; otherwise
                // an error is shown and nothing changes.
                if (!ControlObjects.WP.IsVersioned(context.RunningApp.File))
                {
                    ControlObjects.Alerts.ErrorMessage(ControlObjects.RM.GetString("FileNotVersioned"));

                    return SubmitFileResult.Fail(SubmitFailureReason.Unknown);
                }

                // Without a resolver, the current version's tags are uploaded unchanged; the
                // resolver gets those tags and returns the ones to send. Both can be null when
                // there is no DocumentVersion.
                newTags = context.File.DocumentVersion?.tags;
                if (tagValuesResolver != null)
                {
                    newTags = tagValuesResolver(context.File.DocumentVersion?.tags);
                }
                ControlObjects.DataStorage.CreateStorage(context.RunningApp.Document);

                // The refresh reloads data from the server, which can replace the version's tags.
                // The temporary handler writes newTags back each time a document load completes
                // during that refresh.
                if (refreshAfterTagChange)
                {
                    try
                    {
                        SyncDatePickerWithDate(context, newTags);
                        LogHelper.Info("Refreshing before submit.");
                        ControlObjects.GlobalEvents.FileAfterLoadDocument += localTagsOverride;
                        await ControlObjects.WP.RefreshSchemasAndData(context);
                    }
                    finally
                    {
                        // Unsubscribing in finally keeps the override from touching later document
                        // loads, even when the refresh throws.
                        ControlObjects.GlobalEvents.FileAfterLoadDocument -= localTagsOverride;
                    }

                    // The handler ignores the success flag and overrides the tags whenever a
                    // version object exists.
                    void localTagsOverride(ICallContext cntx, bool success)
                    {
                        try
                        {
                            if (cntx.File.DocumentVersion != null) //The file version changed. we want to override the new data come from server.
                            {
                                LogHelper.Info("Overriding tags values.");
                                cntx.File.DocumentVersion.tags = newTags;
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.LogExceptionError(nameof(localTagsOverride));
                        }
                    }
                }

                // Captured before UpdateFileProperties moves the current GUID into
                // PrevDocumentVersionGuid; RestoreOnFailure puts this value back as the previous
                // GUID.
                prevDocVersionGuid = context.File.PrevDocumentVersionGuid;
                // Rotates the version GUID. Example: current A with previous P becomes a new
                // current B with previous A; a restore turns it back into current A with previous
                // P.
                UpdateFileProperties(context);

                ControlObjects.GlobalEventsPublisher.RaiseFileBeforeSubmit(context, context.File.Document?.tags_config, newTags, context.File.DocumentVersion?.CycleValues);
                // With no-data-on-submit enabled, widgets are recalculated to empty before the
                // save, so the saved file carries no data; the finally block recalculates them
                // back.
                if (!skipWidgets) BeforeAfterSubmitSave(context, setZero: true);
                // A failed save still undoes the GUID rotation. saved is false there, so the
                // restore only resets the custom property and does not save.
                if (!context.RunningApp.Save())
                {
                    ControlObjects.Alerts.ErrorMessage(ControlObjects.RM.GetString("SaveFailed"));
                    shouldRestore = true;
                    return SubmitFileResult.Fail(SubmitFailureReason.Unknown);
                }

                saved = true;

                // When the upload reads from a separate local cache path, a copy of the just-saved
                // workbook is written there after the old file is deleted.
                if (context.File.WorkbookCopyNeeded)
                {
                    LogHelper.Info("Workbook copy is needed");
                    context.File.LocalPath.SafeDeleteFile();
                    var workbook = context.RunningApp.Document.AsWorkbook();
                    LogHelper.Info($"Saving as {context.File.LocalPath}");
                    try
                    {
                        workbook.SaveCopyAs(context.File.LocalPath);
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError(nameof(workbook.SaveCopyAs));
                        ControlObjects.Alerts.ErrorMessage(ControlObjects.RM.GetString("SaveFailed"));
                        shouldRestore = true;
                        return SubmitFileResult.Fail(SubmitFailureReason.Unknown);
                    }
                }

                MultiParamResultHttp uploadResult;
                (responseDoc, uploadResult) = await ControlObjects.API.UploadFile(
                    context, context.File.LocalPath, context.File.DocumentId, context.File.DocumentVersionGuid, newTags,
                    showInDashboard, currentVersionId, password, scenario, analytics, context.Cts.Token);

                // A missing response or a version id of 0 or below counts as a rejection.
                // UploadErrorMessage shows the resolved message, and the failure reason is
                // classified from the same status code and error text.
                if (responseDoc == null || responseDoc.GetSafeDocumentVersionId() <= 0)
                {
                    shouldRestore = true;
                    UploadErrorMessage(uploadResult, out string uiError);
                    return SubmitFileResult.Fail(
                        ClassifyUploadRejection(uploadResult?.HttpCode ?? 0, uploadResult.TryGetUserErrorMessage()), uiError);
                }

                // committed is set as soon as the server has accepted the version, so an exception
                // after this point no longer reverts the GUIDs.
                int newVersionId = responseDoc.GetSafeDocumentVersionId();
                committed = true;

                // The reload, the date sync and the after-upload event run only when the server
                // returned a version id different from the loaded one.
                if (context.File.DocumentVersionId != newVersionId)
                {
                    // Get the new version from the server, so the context reflects what was just committed.
                    await ControlObjects.WP.LoadFileDataFromServer(context);

                    try
                    {
                        if (refreshAfterTagChange)
                        {
                            // Uses the tags the server returned for the new version rather than
                            // the locally resolved ones.
                            SyncDatePickerWithDate(context, responseDoc.document_version?.tags);
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError(nameof(SubmitFile) + " > " + nameof(SyncDatePickerWithDate));
                    }

                    LogHelper.Info($"New version created id={newVersionId}");

                    ControlObjects.GlobalEventsPublisher.RaiseAfterUpload(context);
                }

                // Cleared at the end of the success path; nothing after the try reads them.
                newTags = null;
                responseDoc = null;
            }
            catch (Exception ex)
            {
                // An exception before the commit undoes the rotation only when a previous GUID
                // existed; with a blank one, the new GUID stays in place.
                if (!committed && !string.IsNullOrWhiteSpace(prevDocVersionGuid)) //restore document version guid so not loading from server
                {
                    shouldRestore = true;
                }

                ex.LogExceptionError("OnButtonCommit");
                ControlObjects.Alerts.ErrorMessage(ControlObjects.RM.GetString("ErrorUploadingFile"));
                succeeded = false;
            }
            finally
            {
                // The GUID restore runs before the widgets are recalculated back with data.
                if (shouldRestore)
                {
                    RestoreOnFailure(context, saved, prevDocVersionGuid);
                }
                // Runs on every exit (even an early return) of a submit that emptied the widgets, so
                // ReturnEmptyData never stays on after a submit.
                if (!skipWidgets) BeforeAfterSubmitSave(context, setZero: false);
            }

            LogHelper.Info("End SubmitFile");
            // Early failure returns inside the try carry their own reason and never reach this
            // line; only the exception path gets Unknown here.
            return succeeded ? SubmitFileResult.Ok() : SubmitFileResult.Fail(SubmitFailureReason.Unknown);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Returns true to go on with the submit and false to stop it. It asks only for
        /// UI-triggered submits with the feature flag on and a template still scanning, and any
        /// exception counts as true.
        /// </summary>
        internal async Task<bool> ScanInProgressUserDecision(ICallContext context)
        {
            try
            {
                // Only gate user-initiated submits.
                if (context == null || !context.UITriggered)
                {
                    return true;
                }

                // Flag-off default: keep submits unblocked until the rollout is explicitly enabled.
                if (!ScanIndicationFeatureFlags.IsScanInProgressIndicationEnabled)
                {
                    return true;
                }

                TableTemplatesStatuses statuses = ControlObjects.AddinManager?.TableTemplatesStatuses;
                // A null LowestScanning, or null statuses, counts as no scan in progress.
                KeyValuePair<string, TableTemplateStatus>? lowest = statuses?.LowestScanning;
                if (!lowest.HasValue)
                {
                    return true;
                }

                // Progress falls back to 0 when the template reports no ScanProgress. Tables
                // counts every scanning template, not just the one shown, and ViewDetailsUrl can
                // be null.
                var model = new SubmitScanConfirmationModel(Guid.NewGuid().ToString())
                {
                    TemplateId = lowest.Value.Key,
                    Progress = lowest.Value.Value.ScanProgress ?? 0,
                    Tables = statuses.Scanning.Count(),
                    ViewDetailsUrl = ViewDetailsUrl(lowest.Value.Key)
                };

                // Scanned and Total keep their defaults when the template id is not numeric or the
                // scan graph has no counts.
                await FillFileCounts(context, model).ConfigureAwait(true);

                LogHelper.Info($"[ScanStatus] submit confirmation: progress={model.Progress}"
                    + $", tables={model.Tables}, files={model.Scanned}/{model.Total}");

                // Analytics are best-effort and never block the submit flow.
                bool trackScanProgress = ScanProgressAnalyticsFeatureFlags.IsEnabled;
                if (trackScanProgress)
                {
                    // The analytics payload is built inside a lambda handed to TrySend, with no
                    // cancellation token.
                    ScanProgressAnalytics.TrySend(ControlObjects.API,
                        () => ScanProgressAnalytics.ModalOpened(context, "submit_confirmation", model.Progress, model.Tables),
                        CancellationToken.None, nameof(ScanInProgressUserDecision) + "->ModalOpened");
                }

                // The busy screen must be down before the modal so the user can interact with it.
                ControlObjects.UI?.EndOperation();

                // Only the submitScanAnyway command continues the submit; a null answer, a cancel
                // or a dismissal all stop it.
                WidgetExternalInfo answer = await ControlObjects.ExternalAppAPI
                    .GetSubmitScanConfirmation(model, context.Cts.Token).ConfigureAwait(true);
                bool submitAnyway = answer?.Command == "submitScanAnyway";
                string outcome = ScanConfirmationOutcome(answer);

                LogHelper.Info($"[ScanStatus] submit confirmation answered: outcome={outcome}"
                    + $", reply={answer?.Command}, submitAnyway={submitAnyway}");

                // When ActionNameFor gives null for an outcome, no action event is sent.
                string action = ScanProgressAnalytics.ActionNameFor(outcome);
                if (trackScanProgress && action != null)
                {
                    ScanProgressAnalytics.TrySend(ControlObjects.API,
                        () => ScanProgressAnalytics.ActionTaken(context, action, model.Progress, model.Tables),
                        CancellationToken.None, nameof(ScanInProgressUserDecision) + "->ActionTaken");
                }

                // The busy screen was taken down before the modal, so it is shown again only when
                // the submit goes on.
                if (submitAnyway && ControlObjects.UI != null)
                {
                    await ControlObjects.UI.BeginOperation(waitCursor: true, false, null,
                        ControlObjects.RM?.GetString("CommittingData")).ConfigureAwait(true);
                }
                return submitAnyway;
            }
            catch (Exception ex)
            {
                // Any failure, including a failed modal call, lets the submit continue.
                ex.LogExceptionWarn(nameof(ScanInProgressUserDecision));
                return true;
            }
        }

        /// <summary>
        /// How the user answered the in-progress-scan confirmation, as a stable analytics value.
        /// </summary>
        private static string ScanConfirmationOutcome(WidgetExternalInfo result)
        {
            // A missing answer is kept apart from an unrecognized command.
            if (result == null)
            {
                return "no_answer";
            }
            // Example: Command "updateState" maps to "dismissed"; any other unlisted command,
            // including a null one, maps to "unknown".
            switch (result.Command)
            {
                case "submitScanAnyway": return "submit_anyway";
                case "submitScanCancel": return "cancel";
                case "updateState": return "dismissed";
                default: return "unknown";
            }
        }

        /// <summary>
        /// The status monitor for the scan, or null while the add-in host base URL is unknown.
        /// </summary>
        private string ViewDetailsUrl(string templateId)
        {
            // Each step of the chain is null-conditional, so a missing manager, app context or
            // settings yields null just like a blank host.
            string host = ControlObjects.AddinManager?.AppContext?.ConfigSettings?.Host;
            return host.IsNullOrWhiteSpace()
                ? null
                : ScanMonitorUrls.ScanMonitor(ScanMonitorUrls.WebClientRootFor(host), templateId);
        }

        /// <summary>
        /// Reads the scan's file counts from the templates API.
        /// </summary>
        private async Task FillFileCounts(ICallContext context, SubmitScanConfirmationModel model)
        {
            // The template id comes from the statuses' string key; a non-numeric key skips the API
            // call entirely.
            if (!int.TryParse(model.TemplateId, out int templateId))
            {
                return;
            }

            TableScanExecutionGraph scan = await ControlObjects.TemplatesAPI
                .GetScanExecutionGraph(context, templateId).ConfigureAwait(true);
            if (scan == null || !scan.HasFileCounts)
            {
                return;
            }

            model.Scanned = scan.ScannedDocVersions;
            model.Total = scan.TotalDocVersions;
        }

        /// <summary>
        /// Asks the user whether to go on with the submit when sheets have deleted publish items.
        /// Only active with the published-items feature flags.
        /// </summary>
        private bool DeletedPublishItemsFromSheetsUserDecision(ICallContext context)
        {
            // Either of the two flags turns the check on.
            bool featureEnabled = ControlObjects.AddinManager.HasFeatureFlag("enable_connect_published_items") ||
                                  ControlObjects.AddinManager.HasFeatureFlag("enable_published_item_new_design");
            if (!featureEnabled)
            {
                return true;
            }

            // A null PublishObjectData is treated the same as a list with no deleted items.
            List<string> sheetsWithDeletedItems = ControlObjects.PublishObjectData?.GetSheetNamesWithDeletedPublishItems(context);
            if (sheetsWithDeletedItems == null || !sheetsWithDeletedItems.Any())
            {
                return true;
            }

            // Message layout: the intro text, a line break, one sheet name per line, then the
            // continue question.
            var message = new StringBuilder(ControlObjects.RM.GetString("SubmitPublishItemsDeletedMessage"));
            message.AppendLine();
            foreach (string sheetName in sheetsWithDeletedItems)
            {
                message.AppendLine(sheetName);
            }
            message.AppendLine(ControlObjects.RM.GetString("SureToContinueMessage"));

            // The warning's boolean result is returned as the decision, and SubmitFile stops the
            // submit when it is false.
            return ControlObjects.Alerts.WarnMessage(message.ToString(), true, "Yes", "No", null);
        }

        /// <summary>
        /// Sets the new version GUID both in memory and in the dr_document custom property, and
        /// stamps the current culture into the document storage; SubmitFile saves right after
        /// calling this.
        /// </summary>
        private void UpdateFileProperties(ICallContext context)
        {
            // Order matters: the current GUID has to move into the previous slot before it is
            // overwritten.
            context.File.PrevDocumentVersionGuid = context.File.DocumentVersionGuid;
            context.File.DocumentVersionGuid = Guid.NewGuid().ToString();

            LogHelper.Info("prev guid=" + context.File.PrevDocumentVersionGuid);
            LogHelper.Info("new guid=" + context.File.DocumentVersionGuid);

            context.RunningApp.SetCustomProperties(new Dictionary<string, string>()
            {
                {"dr_document", context.File.DocumentVersionGuid},
            });

            ControlObjects.DataStorage.SetLocalCulture(context.RunningApp.Document, CultureInfo.CurrentCulture);
        }

        private void RestoreOnFailure(ICallContext context, bool wasSaved, string prevGuidBackup)
        {
            LogHelper.Info("RestoreOnFailure " + context.FilePath);
            try
            {
                // Reverses UpdateFileProperties: the GUID that was moved into the previous slot
                // becomes current again, and the previous slot gets the value SubmitFile captured
                // before the rotation.
                context.File.DocumentVersionGuid = context.File.PrevDocumentVersionGuid;
                context.File.PrevDocumentVersionGuid = prevGuidBackup;
                context.RunningApp.SetCustomProperties(new Dictionary<string, string>()
                {
                    {"dr_document", context.File.DocumentVersionGuid},
                });

                // Before a save, the disk file still holds the old GUID, so only the in-memory
                // property is reset; after a save, the workbook is saved again to write the old
                // GUID back.
                if (!wasSaved)
                    return;

                if (!context.RunningApp.Save())
                {
                    LogHelper.Error("RestoreOnFailure failed to save " + context.FilePath);
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(RestoreOnFailure));
            }
        }


        /// <summary>
        /// Switches empty-data mode and recalculates and redraws the workbook's widgets; it does
        /// nothing unless the document has no-data-on-submit enabled. SubmitFile calls it with true
        /// before saving and with false in its finally block.
        /// </summary>
        protected void BeforeAfterSubmitSave(ICallContext context, bool setZero)
        {
            if (!ControlObjects.DataStorage.IsNoDataOnSubmit(context.RunningApp.Document))
                return;

            LogHelper.Info($"BeforeAfterSubmitSave - Submit with no data: enabled");
            LogHelper.Info("BeforeSubmitSave " + context.FilePath);
            // Functions return empty data from here until the call with setZero false resets the
            // flag.
            ControlObjects.Functions.ReturnEmptyData = setZero;

            try
            {
                // Recalculation and redraw each have their own try block, so a failed
                // recalculation still lets the table widgets be redrawn.
                ControlObjects.CallerInfoProvider.ClearCache();
                ControlObjects.WP.Widgets.For(context).ForceRecalc(context, false, false);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError( "BeforeSubmitSave");
            }

            try
            {
                Widgets widgets = ControlObjects.WP.Widgets.For(context).GetNewTableWidgetsByFileName(context.FilePath);
                ControlObjects.Draw.Redraw(context, widgets);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("BeforeSubmitSave");
            }
        }

        /// <summary>
        /// Waits a moment, then polls the server on a background thread until the sync connected file
        /// has a valid document version or the call is cancelled.
        /// </summary>
        protected async Task TryRefreshFilebox(ICallContext context)
        {
            // ended is set once cancellation is seen; the last argument to DoWithRetry returns
            // !ended, which ends the retries.
            bool ended = false;
            // A fixed three-second wait comes before the first attempt.
            await Task.Delay(3000);
            // The loop runs on a thread-pool thread because each attempt blocks on
            // HandleDocumentOpen(...).Result.
            await Task.Run(() =>
            {
                Retry.DoWithRetry(() =>
                {
                    try
                    {
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        // The open result is overwritten; only IsValidDocumentVersion decides
                        // whether an attempt succeeded.
                        var result = ControlObjects.WP.HandleDocumentOpen(context).Result;
                        result = context.File.IsValidDocumentVersion();

                        LogHelper.Info($"TryRefreshFilebox -> result {result}");
                        return result;
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError("Polling -> try to refresh sync connected file.");
                    }
                    // An exception counts as a failed attempt, and polling goes on.
                    return false;
                }, DateUtils.Seconds3, 15, (idx) => !ended);
            });
        }


        /// <summary>
        /// Public entry point without a captured identity; the private overload captures the
        /// current GUIDs itself.
        /// </summary>
        public Task<ConnectFileResult> CreateFileBox(ICallContext context,
            string documentName,
            TagConfs tagConfigs, TagsValues tagValues,
            int existingDocumentId, int? parent, string password, string scenario, string useType, IReadOnlyList<string> kinds,
            AnalyticsData analytics)
        {
            return CreateFileBox(context, documentName, tagConfigs, tagValues, existingDocumentId, parent, password, scenario, useType, kinds, analytics, capturedGuids: null);
        }

        /// <summary>
        /// Creates a new file box or uploads a new version of an existing one. On failure the workbook's
        /// previous identity (the captured one, or the one found here) is restored.
        /// </summary>
        private async Task<ConnectFileResult> CreateFileBox(ICallContext context,
            string documentName,
            TagConfs tagConfigs, TagsValues tagValues,
            int existingDocumentId, int? parent, string password, string scenario, string useType, IReadOnlyList<string> kinds,
            AnalyticsData analytics, ConnectGuids capturedGuids)
        {
            // data stays null if the method exits before the server data is loaded, and the
            // finally restore then receives null for it.
            ManagedFileServerData data = null;
            // bookmark is the identity to put back. committed blocks the restore once the server
            // has accepted the upload, and saved tells the restore whether to save the workbook
            // again.
            ConnectGuids bookmark = capturedGuids;
            bool saved = false;
            bool committed = false;
            ConnectFileResult result = null;

            try
            {
                // This exit happens before any GUID is regenerated, yet a bookmark passed in from
                // ConnectFile is still restored in finally.
                if (StringUtils.IsNullOrWhiteSpace(context.RunningApp.File))
                {
                    ControlObjects.Alerts.ErrorMessage(ControlObjects.RM.GetString("NoFilesOpened"));
                    result = ConnectFileResult.Failed(ConnectFileFailure.NoFileOpened);
                    return result;
                }

                ControlObjects.WP.InitProperties(context.RunningApp);
                data = ControlObjects.WP.GetOrCreateServerData(context.RunningApp.File);

                // Callers without a captured identity get the current one captured before it is regenerated.
                if (bookmark == null)
                {
                    bookmark = ConnectGuids.Capture(data);
                }

                // New master and version GUIDs go into both the server data and the custom
                // properties, so the upload carries a new document identity.
                data.DocumentGuid = Guid.NewGuid().ToString();
                data.DocumentVersionGuid = Guid.NewGuid().ToString();

                context.RunningApp.SetCustomProperties(new Dictionary<string, string> {
                    { "dr_document_master", data.DocumentGuid },
                    { "dr_document", data.DocumentVersionGuid } });

                ControlObjects.DataStorage.SetLocalCulture(context.RunningApp.Document, CultureInfo.CurrentCulture);

                // The save writes the new GUIDs to disk before the upload reads the file.
                if (!context.RunningApp.Save())
                {
                    ControlObjects.Alerts.ErrorMessage(ControlObjects.RM.GetString("SaveFailed"));
                    result = ConnectFileResult.Failed(ConnectFileFailure.SaveFailed);
                    return result;
                }
                saved = true;
                // When a cache copy is needed and cannot be written, the connect fails after the
                // save; saved is already true, so the restore saves the old identity back.
                if (context.File.WorkbookCopyNeeded && !TryWriteWorkbookCopy(context))
                {
                    ControlObjects.Alerts.ErrorMessage(ControlObjects.RM.GetString("SaveFailed"));
                    result = ConnectFileResult.Failed(ConnectFileFailure.SaveFailed);
                    return result;
                }

                CreateDocumentResponse createDocumentResult;
                MultiParamResultHttp uploadResult;

                //Create new file
                if (0 == existingDocumentId)
                {
                    // Only the new file box path syncs the date picker from tagValues; uploads
                    // into an existing document send the tags without that step.
                    SyncDatePickerWithDate(context, tagValues);  //changing the date tag to be the date of the date picker.
                    (createDocumentResult, uploadResult) =
                        await ControlObjects.API.CreateFileBox(context.File.LocalPath, data.DocumentVersionGuid, documentName, tagConfigs?.ToList(), tagValues, true, parent,
                            password, scenario, useType, kinds, analytics, context.Cts.Token);
                }
                else //Save new version
                {
                    (createDocumentResult, uploadResult) = await ControlObjects.API.UploadFile(context, context.File.LocalPath,
                         existingDocumentId, data.DocumentVersionGuid, tagValues, true, null, password, scenario, analytics, context.Cts.Token);
                }

                // A version id of 0 or below is a rejection. The message is shown to the user, and
                // the result keeps the status code, the server's own text, the document id and a
                // refusal code.
                int newVersionId = createDocumentResult.GetSafeDocumentVersionId();
                if (newVersionId <= 0)
                {
                    string serverMessage = UploadErrorMessage(uploadResult);
                    result = ConnectFileResult.Rejected(uploadResult?.HttpCode, serverMessage,
                        createDocumentResult.GetSafeDocumentId(), ServerRefusalCode.From(uploadResult));
                    return result;
                }

                // The response's tags are initialised before the server data is loaded from it.
                createDocumentResult.InitTags();
                data.LoadFromDocumentResponse(createDocumentResult);

                int documentId = createDocumentResult.GetSafeDocumentId();
                LogHelper.Info($"New version created id={newVersionId}, docId={documentId}");
                // committed is set before the event and the success result, so nothing after this
                // point can trigger the restore.
                committed = true;
                ControlObjects.GlobalEventsPublisher.RaiseAfterUpload(context);
                result = ConnectFileResult.Success(documentId);
                return result;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(CreateFileBox));
                // An exception becomes a Failed result instead of propagating; callers read
                // Connected or the failure.
                result = ConnectFileResult.Failed(ConnectFileFailure.Exception);
                return result;
            }
            finally
            {
                // The restore runs on every uncommitted exit with a non-empty bookmark, including
                // early returns. A restore that fails marks the result already built.
                if (!committed && bookmark != null && !bookmark.IsEmpty
                    && !RestoreConnectGuidsOnFailure(context, data, bookmark, saved))
                {
                    result?.MarkIdentityRestoreFailed();
                }
            }
        }

        /// <summary>
        /// Puts this workbook's previous identity back after a failed connect.
        /// Best effort: a restore that cannot complete is logged.
        /// </summary>
        private bool RestoreConnectGuidsOnFailure(ICallContext context, ManagedFileServerData excelData,
            ConnectGuids previousGuids, bool fileSaved)
        {
            // Returns true only when ConnectGuids.Restore reports success; a false result or an
            // exception is logged and returns false.
            try
            {
                LogHelper.Info($"Connect failed - restoring previous DR identity, wasSaved={fileSaved}");
                if (ConnectGuids.Restore(context.RunningApp, excelData, previousGuids, fileSaved))
                {
                    return true;
                }
                LogHelper.Error(nameof(RestoreConnectGuidsOnFailure) + " failed to save the workbook");
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(RestoreConnectGuidsOnFailure));
            }
            return false;
        }

        #endregion Private Methods

        /// <summary>
        /// A constant false, which sends ConnectFile down its non-sync path.
        /// </summary>
        public bool IsSyncConnect()
        {
            return false;
        }

        /// <summary>
        /// Saves a copy of the given workbook document to a path.
        /// </summary>
        internal Action<object, string> SaveWorkbookCopy { get; set; } =
            (document, path) => document.AsWorkbook().SaveCopyAs(path);

        /// <summary>
        /// Saves the opened file if needed (save as dialog).
        /// If the file already exists - we are ok.
        /// </summary>
        /// <param name="context"></param>
        /// <returns>
        /// file path or null/whitespace for cancel
        /// flag whether we need to save as (e.g the user chose another name)
        /// </returns>
        internal (string, bool) GetSaveAsIfNeeded(ICallContext context)
        {
            // Three outcomes. An existing local path gives (path, false), and so does a missing
            // path when the cache copy is written. Otherwise the save-as dialog decides: (chosen,
            // true) for a string answer, (null, false) for anything else.
            string saveAsFileName;
            bool needToSaveAs;
            string cntxFilePath = context.File.LocalPath;
            if (File.Exists(cntxFilePath) == false)
            {
                if (context.File.WorkbookCopyNeeded && TryWriteWorkbookCopy(context))
                {
                    saveAsFileName = cntxFilePath;
                    needToSaveAs = false;
                }
                else
                {
                    // GetSaveAsFilename returns object, so any non-string value is treated as a
                    // cancel.
                    object objSaveAsFileName = context.RunningApp.GetSaveAsFilename(cntxFilePath);
                    if (objSaveAsFileName is string)
                    {
                        needToSaveAs = true;
                        saveAsFileName = objSaveAsFileName.ToString();
                    }
                    else
                    {
                        saveAsFileName = null;
                        needToSaveAs = false;
                    }
                }
            }
            else
            {
                saveAsFileName = cntxFilePath;
                needToSaveAs = false;
            }

            return (saveAsFileName, needToSaveAs);
        }

        /// <summary>
        /// Writes the running workbook to the local cache path through a temporary copy that then
        /// replaces (or becomes) the target file.
        /// </summary>
        private bool TryWriteWorkbookCopy(ICallContext context)
        {
            string targetPath = context.File.LocalPath;
            // When the cache path is the running workbook's own file, nothing is copied and the
            // result is just whether that file exists; the paths are compared case-insensitively.
            if (string.Equals(targetPath, context.RunningApp.File, StringComparison.OrdinalIgnoreCase))
            {
                return File.Exists(targetPath);
            }

            // The copy goes to a .new sibling first, so a failed or empty copy never overwrites an
            // existing target.
            string directPath = targetPath + ".new";
            try
            {
                LogHelper.Info("Connect: writing the workbook cache copy");
                // A .new file left from an earlier attempt is removed before writing.
                TryDeleteTempCopy(directPath);
                SaveWorkbookCopy(context.RunningApp.Document, directPath);

                var image = new FileInfo(directPath);
                // A missing or zero-length copy counts as a failure.
                if (image.Exists && image.Length > 0)
                {
                    if (File.Exists(targetPath))
                    {
                        // File.Replace with a null backup path swaps the new file in over an
                        // existing target without keeping a backup; Move is used when there is no
                        // target yet.
                        File.Replace(directPath, targetPath, null);
                    }
                    else
                    {
                        File.Move(directPath, targetPath);
                    }
                    return true;
                }

                LogHelper.Warn("Connect: SaveCopyAs left no usable cache copy");
            }
            catch (Exception ex) when (ex is COMException || ex is IOException || ex is UnauthorizedAccessException)
            {
                // COM, I/O and access errors are expected and logged as warnings.
                // OperationCanceledException is not caught and propagates, and any other exception
                // is logged as an error.
                LogHelper.Warn($"Connect: SaveCopyAs failed ({ex.GetType().Name})");
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                LogHelper.Error($"Connect: unexpected failure writing the cache copy ({ex.GetType().Name})");
            }

            // Every failure that does not throw reaches this cleanup of the temporary file.
            TryDeleteTempCopy(directPath);
            return false;
        }

        /// <summary>
        /// Only I/O and access errors are swallowed, so a failed cleanup does not replace the
        /// copy's own outcome; other exceptions still propagate.
        /// </summary>
        private static void TryDeleteTempCopy(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                LogHelper.Warn($"Connect: could not remove a temporary cache copy ({ex.GetType().Name})");
            }
        }

        /// <summary>
        /// Resolves the user-facing message for a rejected upload/connect request: the locked tag or locked file box wording,
        /// or a translated message for specific status codes. Falls back to the generic "error uploading" message.
        /// </summary>
        internal static string ResolveUploadErrorMessage(HttpStatusCode httpCode, string responseError, Func<string, string> getResourceString)
        {
            // Status codes without an HttpStatusCode member, cast from their numbers.
            const HttpStatusCode NginxUpstreamTimeout = (HttpStatusCode)524;
            const HttpStatusCode CloudflareUnknownError = (HttpStatusCode)520;

            string message;
            // Checks run in order and the first match wins, and each marker check also needs its
            // own status code. Example: 400 with "Datetag is locked." gives "Datetag is locked. "
            // followed by the locked-tag suffix resource; 524 with any text gives the
            // ErrorUploading524 resource.
            if (IsLockedTagRejection(httpCode, responseError))
            {
                message = $"{responseError.TrimEnd('.', ' ')}. {getResourceString("ErrorUploadingLockedTagSuffix")}";
            }
            else if (IsLockedFileBoxRejection(httpCode, responseError))
            {
                // The server's locked-file-box text is shown word for word.
                message = responseError;
            }
            else if (IsOfficeJsOrgRejection(httpCode, responseError))
            {
                message = getResourceString("ErrorUploadingOfficeJsOrg");
            }
            else if (NginxUpstreamTimeout == httpCode)
            {
                message = getResourceString("ErrorUploading524");
            }
            else if (CloudflareUnknownError == httpCode)
            {
                message = getResourceString("ErrorUploading520");
            }
            else
            {
                message = getResourceString("ErrorUploadingFile");
            }
            return message;
        }

        /// <summary>
        /// True when the server rejected the request because a requested tag value is locked.
        /// </summary>
        internal static bool IsLockedTagRejection(HttpStatusCode httpCode, string responseError)
        {
            // Example: 400 with "dimension tags are blocked for this period" is a locked tag,
            // while the same text under 403 is not.
            return HttpStatusCode.BadRequest == httpCode && ContainsMarker(responseError, LockedTagResponseMarkers);
        }

        /// <summary>
        /// True when the server answered 403 with the office_js_org marker.
        /// </summary>
        internal static bool IsOfficeJsOrgRejection(HttpStatusCode httpCode, string responseError)
        {
            return HttpStatusCode.Forbidden == httpCode && ContainsMarker(responseError, OfficeJsOrgResponseMarker);
        }

        /// <summary>
        /// True when the server answered 405 because the file box is locked.
        /// </summary>
        internal static bool IsLockedFileBoxRejection(HttpStatusCode httpCode, string responseError)
        {
            return HttpStatusCode.MethodNotAllowed == httpCode && ContainsMarker(responseError, FileBoxLockedResponseMarker);
        }

        private static bool ContainsMarker(string responseError, params string[] markers)
        {
            // A null or blank error text never matches. Otherwise this is a case-insensitive
            // substring search that is true on the first marker found.
            return !responseError.IsNullOrWhiteSpace() &&
                   markers.Any(marker => responseError.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private string UploadErrorMessage(MultiParamResultHttp multiParamResult)
        {
            // Overload for callers that only need the server's text; the UI message is still
            // shown.
            return UploadErrorMessage(multiParamResult, out _);
        }

        private string UploadErrorMessage(MultiParamResultHttp multiParamResult, out string uiError)
        {
            string responseError = multiParamResult.TryGetUserErrorMessage();
            // A missing result maps to status 0, which matches none of the rules and gives the
            // generic ErrorUploadingFile message.
            uiError = ResolveUploadErrorMessage(multiParamResult?.HttpCode ?? 0, responseError, ControlObjects.RM.GetString);

            LogHelper.Error(GetType().Name + $".UploadErrorMessage - uploading error response={responseError} error={uiError}");
            // Every call shows an error alert, and the callers here show none of their own.
            ControlObjects.Alerts.ErrorMessage(uiError);

            // The return value is the server's own text for the caller's result, separate from the
            // localized UI message.
            return ExtractServerMessage(multiParamResult);
        }

        /// <summary>
        /// Classifies a rejected upload into a reason. A locked date tag is told apart from a locked dimension tag
        /// by the server's rejection message.
        /// </summary>
        internal static SubmitFailureReason ClassifyUploadRejection(HttpStatusCode httpCode, string responseError)
        {
            // Uses the same predicates as ResolveUploadErrorMessage, so reason and message agree.
            // Example: 400 with both markers is DateTagLocked because the date marker is checked
            // first, and 524 or 520 gives Unknown.
            if (IsLockedTagRejection(httpCode, responseError))
            {
                return ContainsMarker(responseError, DateTagLockedResponseMarker)
                    ? SubmitFailureReason.DateTagLocked
                    : SubmitFailureReason.DimensionTagLocked;
            }
            if (IsLockedFileBoxRejection(httpCode, responseError))
            {
                return SubmitFailureReason.FileBoxLocked;
            }
            if (IsOfficeJsOrgRejection(httpCode, responseError))
            {
                return SubmitFailureReason.OfficeJsOrgClaimed;
            }

            return SubmitFailureReason.Unknown;
        }

        /// <summary>
        /// Recovers the server's own explanation of a rejected upload, or null when there is no readable one.
        /// A serialized error body is unwrapped to its "Message"; plain text is kept as-is.
        /// </summary>
        internal static string ExtractServerMessage(MultiParamResultHttp multiParamResult)
        {
            // A status of 0 counts as no server response at all.
            if (multiParamResult == null || multiParamResult.HttpCode == 0)
            {
                return null;
            }

            // Surrounding quotes are removed before trimming, so a quoted plain string is treated
            // as plain text.
            string raw = multiParamResult.ErrorMsgHttp?.RemoveSurroundingQuotes()?.Trim();
            if (raw.IsNullOrWhiteSpace())
            {
                return null;
            }

            // When the body parses as an error object, its Message is preferred; if that is
            // missing or fails the prose test, the raw text is tried.
            string serverProblem = ServerError.TryLoadFromJson(raw)?.Message?.Trim();
            if (LooksLikeProse(serverProblem))
            {
                return serverProblem;
            }

            // Example: {"Message":"File is locked"} returns "File is locked", while an HTML page
            // returns null because it contains '<'.
            return LooksLikeProse(raw) ? raw : null;
        }

        /// <summary>
        /// True for short text that reads as a sentence. Markup and long dumps are rejected.
        /// </summary>
        private static bool LooksLikeProse(string value)
        {
            // Example: a 300-character sentence is rejected by length, and any text with a line
            // break or a brace is rejected too.
            return !value.IsNullOrWhiteSpace()
                && value.Length <= 255
                && value.IndexOfAny(new[] { '{', '[', '<', '>', '\r', '\n' }) < 0;
        }

        /// <summary>
        /// Get the new cycle values via webapi call and check if the file tags need to be changed
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tagsValues"></param>
        /// <param name="scenario"></param>
        /// <param name="ignoreNullValuesInJsonObj"></param>
        /// <returns></returns>
        private async Task<CycleValues> GetScenarioCycleTag(ICallContext context, TagsValues tagsValues, string scenario, bool ignoreNullValuesInJsonObj = true)
        {
            // ignoreNullValuesInJsonObj is passed through to the serializer; ConnectFile uses the
            // default of true.
            var cycleTagRequest = new CycleTagRequest()
            {
                Tags = JsonUtils.Serialize(tagsValues, ignoreNullValuesInJsonObj, false, false),
                Scenario = scenario
            };

            // The response is returned as is; ConnectFile only forwards it to the before-submit
            // event.
            return await ControlObjects.API.GetScenarioCycleTags(context, cycleTagRequest);
        }
    }
}
