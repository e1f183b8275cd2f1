/*
 * Keeps workbook named ranges and charts marked as published items in step with server widgets,
 * and draws or removes a highlight on them. The outer class answers repair, removal and highlight
 * requests, runs the publish-and-submit flow against the server, and records which items
 * disappeared with deleted sheets. Naming and formatting work goes to the nested
 * PublishObjectDraw, which finds items by PublishPrefix, keeps start-cell and end-cell names for
 * published ranges, and writes or reverts the highlight. Highlighting stores the cells' original
 * fill and borders as a snapshot in DataStorage, and deleting an item reads that snapshot back.
 * Init must run before the handlers and the before-submit redraw take effect.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Data;
using AddinInterfaces.Interfaces.Highlight;
using AddinInterfaces.Interfaces.Repair;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Connect;
using AddinInterfaces.Models.Widgets;
using AddinInterfaces.Draw;
using Talvezo.DotNet.Infra.Constants;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using SyncInterfaces.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Action = System.Action;
using Talvezo.DotNet.Models.PublishItems;
using AddinInterfaces.Interfaces.PublishRange;

namespace TelteBex.PublishObjects
{
    /// <summary>
    /// Detached-object requests are matched against PublishItem and highlight requests against
    /// HighlightPublishItemModel. Server calls go through _ctrl.PublishObjectsAPI and _ctrl.API.
    /// Most changes to names, charts and cell formatting are handed to the private
    /// PublishObjectDraw instance; this class only deletes leftover shapes itself.
    /// </summary>
    public class PublishObjectDataManager : Functions.DataManagerBase, IPublishRangeManager, IServerDataProvider, IRepairObjectsHandler,
        IHighlightObjectsHandler
    {
        /// <summary>
        /// Single drawing helper created in the constructor. It shares the same ControlObjects and
        /// owns the replaceable date service, so SetDateService updates the helper rather than this
        /// class.
        /// </summary>
        private PublishObjectDraw _publishObjectDraw;
        /// <summary>
        /// Maps context.FilePath to a second map from deleted sheet name to the publish names
        /// removed with that sheet. It lives only in memory, is filled by HandleSheetDeletion and
        /// read by GetSheetNamesWithDeletedPublishItems, and nothing in this class removes entries.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, List<string>>> _deletedItemsMap = new Dictionary<string, Dictionary<string, List<string>>>();


        #region Constructors

        /// <summary>
        /// The date service passed here only feeds PublishObjectDraw, which uses it to timestamp
        /// new publish names; SetDateService can swap it later.
        /// </summary>
        public PublishObjectDataManager(ControlObjects ctrl, DateService dateService, IDrawingUtils drawingUtils) : base(ctrl)
        {
            _publishObjectDraw = new PublishObjectDraw(ctrl, dateService, drawingUtils);
        }

        #endregion

        /// <summary>
        /// From this call on, the two managers route detached-object and highlight calls to this
        /// instance, and published items are redrawn whenever a file is about to be submitted.
        /// </summary>
        public override void Init()
        {
            base.Init();
            _ctrl.DetachedObjectsManager.RegisterHandler(this);
            _ctrl.HighlightObjectsManager.RegisterHandler(this);
            _ctrl.GlobalEvents.FileBeforeSubmit += GlobalEvents_FileBeforeSubmit;
        }

        /// <summary>
        /// Replaces the clock used for new publish names; names that already exist keep their
        /// timestamps.
        /// </summary>
        public void SetDateService(IDateService dateService)
        {
            _publishObjectDraw.SetDateService(dateService);
        }


        /// <summary>
        /// Before submission the published ranges are reconciled with their start and end boundary
        /// names, so the uploaded workbook carries the adjusted addresses.
        /// </summary>
        private void GlobalEvents_FileBeforeSubmit(ICallContext context, TagConfs tagconfs, TagsValues tagvalues, CycleValues scenarioCycleValues)
        {
            LogHelper.Info("GlobalEvents_FileBeforeSubmit --> Begin");

            RedrawPublishedItems(context);

            LogHelper.Info("GlobalEvents_FileBeforeSubmit --> End");
        }

        protected override void BeforeDataFill(ICallContext context, Widgets widgets)
        {
        }

        protected override void AfterDataFill(ICallContext context, Widgets widgets)
        {
        }


        /// <summary>
        /// Only redraws the published ranges after resuming on
        /// _ctrl.WP.UiContext.SynchronizationContext; no data is fetched, and the result is true
        /// whenever the redraw returns.
        /// </summary>
        public async Task<bool> RefreshData(ICallContext context, bool deleteAndRecalcData, bool refreshPivotsAndConnections, AnalyticsData analytics = null)
        {
            await _ctrl.WP.UiContext.SynchronizationContext;
            RedrawPublishedItems(context);
            return true;
        }

        public Task<Widget> AddOrUpdate(ICallContext context, int id, bool getData, bool ignoreEmptyOrError)
        {
            return null;
        }

        /// <summary>
        /// There is no in-place fix for a published item: Repair removes it exactly like Remove,
        /// including the server widget when the item has one.
        /// </summary>
        public async Task<bool> Repair(ICallContext context, IDetachedObject obj)
        {
            return await RemoveItem(context, obj);
        }

        public async Task<bool> Remove(ICallContext context, IDetachedObject obj)
        {
            return await RemoveItem(context, obj);
        }

        /// <summary>
        /// Deletes the item locally and, where possible, on the server, then deletes a worksheet
        /// shape carrying the item's name. When the deletion succeeded and the sheet still exists,
        /// the shape removal result becomes the return value. An argument that is not a PublishItem
        /// short-circuits to false without touching anything.
        /// </summary>
        private async Task<bool> RemoveItem(ICallContext context, IDetachedObject obj)
        {
            var res = obj is PublishItem publishItem && await DeletePublishItem(context, publishItem, true, null);
            if (res)
            {
                // The sheet is looked up by the name stored on the detached object; if that sheet
                // is gone the lookup yields null and the earlier success is returned unchanged.
                var worksheet = context.RunningApp.Document.AsWorkbook().TryGetWorksheetByName(obj.WorksheetName);
                if (worksheet != null)
                {
                    return RemoveHighlightFromRemovedObject(worksheet, obj.Name);
                }
            }
            return res;
        }

        /// <summary>
        /// Lists only range items built from the names that NameRangesManager returns per sheet for
        /// PublishPrefix, so chart publish items do not appear as detached objects here.
        /// </summary>
        public List<IDetachedObject> GetDetachedObjects(ICallContext context, string worksheet = null)
        {
            var publishedItems = _publishObjectDraw.GetLocalSheetPublishedItems(context, worksheet);

            return publishedItems.Select(publishItem => (IDetachedObject)publishItem).ToList();
        }

        public Type GetDetachObjectType() { return typeof(PublishItem); }

        public string AnalyticsStr => "published_item";

        /// <summary>
        /// Builds one highlight model per published name whose range still resolves; names that no
        /// longer point at cells are skipped silently. Each model is named with the highlight
        /// prefix, an underscore and the item name, so an item named X gives a model named
        /// prefix_X, and ClearHighlights can pass the prefix alone.
        /// </summary>
        public List<IHighlightObject> GetHighlightObjects(ICallContext context, string worksheet = null)
        {
            var wb = context.RunningApp.Document.AsWorkbook();
            var publishedItems = _publishObjectDraw.GetAllPublishedItems(context, worksheet);
            var highlightObjects = new List<IHighlightObject>();

            foreach (PublishItem publishItem in publishedItems)
            {
                var nameInstance = wb.TryGetNamedValue(publishItem.Name);
                var publishRange = nameInstance?.SafeGetRange();
                if (publishRange != null)
                {
                    highlightObjects.Add(new HighlightPublishItemModel
                    {
                        RangeToHighlight = publishRange,
                        Name = $"{GetHighlightNamePrefix()}_{publishItem.Name}",
                        ShapeFeatures = new HighlightFeatures()
                    });
                }
            }
            return highlightObjects;
        }

        /// <summary>
        /// Each of the three highlight operations rejects any other model type with false, so
        /// objects belonging to another handler pass through untouched; the drawing itself is left
        /// to the helper.
        /// </summary>
        public async Task<bool> Highlight(ICallContext context, IHighlightObject obj, IHighlightHelper helper)
        {
            if (!(obj is HighlightPublishItemModel))
            {
                return false;
            }
            return await helper.Highlight(obj);
        }

        public async Task<bool> RemoveHighlight(ICallContext context, IHighlightObject obj, IHighlightHelper helper)
        {
            if (!(obj is HighlightPublishItemModel))
            {
                return false;
            }

            return await helper.RemoveHighlight(obj);
        }

        public async Task<bool> RefreshHighlight(ICallContext context, IHighlightObject obj, IHighlightHelper helper)
        {
            if (!(obj is HighlightPublishItemModel))
            {
                return false;
            }

            return await helper.RefreshHighlight(obj);
        }

        /// <summary>
        /// Hands the helper the workbook and the shared highlight prefix; which highlights match
        /// that prefix is decided by the helper.
        /// </summary>
        public Task<bool> ClearHighlights(ICallContext context, IHighlightHelper helper, string worksheet = null)
        {

            var wb = context.RunningApp.Document.AsWorkbook();
            return helper.ClearHighlights(wb, PublishItemsConstant.PUBLISH_HIGHLIGHT_PREFIX);
        }

        public Type GetHighlightObjectType() { return typeof(HighlightPublishItemModel); }

        /// <summary>
        /// Used both when naming models in GetHighlightObjects and in ClearHighlights, which is
        /// what lets a clear find the highlights that were created.
        /// </summary>
        public string GetHighlightNamePrefix()
        {
            return PublishItemsConstant.PUBLISH_HIGHLIGHT_PREFIX;
        }

        /// <summary>
        /// Deletes the shape on the worksheet that has the item's own name, if there is one. A
        /// missing shape counts as success, while a COM error is logged and reported as false.
        /// </summary>
        private bool RemoveHighlightFromRemovedObject(_Worksheet worksheet, string publishItemName)
        {
            try
            {
                worksheet.TryGetShape(publishItemName)?.Delete();
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"{GetType().Name}.{nameof(RemoveHighlightFromRemovedObject)}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Answers from the metadata stored by the last GetObjects run with updateMetadata set,
        /// without scanning the workbook; with no workbook or no stored metadata the answer is
        /// false.
        /// </summary>
        public bool? HasPublishItems(ICallContext context)
        {
            if (context.RunningApp.Document.AsWorkbook() == null) return false;

            return _ctrl.DataStorage.GetPublishItemsMetadata(context.RunningApp.Document.AsWorkbook())?.HasItems ?? false;
        }

        /// <summary>
        /// Publishes in one of two orders. With upload-before-widget on, the file is submitted
        /// first and the widget created afterwards; with it off, PublishWidgetFirstLegacy creates
        /// the widget before uploading. Both may first create a new file box, need a publish name
        /// from PublishObjectDraw.Create, and end in CompletePublishedWidget. Failures come back as
        /// a PublishRangeAndSubmitResult rather than being thrown, and finally restores the alert
        /// mode and ends the operation on every path.
        /// </summary>
        public async Task<PublishRangeAndSubmitResult> PublishRangeAndSubmit(ICallContext context, IFileSubmitHandler handler,
            PublishRangeParams publishRangeParams, AnalyticsData analytics)
        {
            // The current alert mode is saved here and put back in finally, since this call may
            // switch error display off for its own duration only.
            var temporaryMode = _ctrl.Alerts.AllowShowErrorsToTheUser;
            try
            {
                // With null parameters error display stays on.
                _ctrl.Alerts.AllowShowErrorsToTheUser = publishRangeParams?.ShowErrorsToTheUser ?? true;
                _ctrl.API.SendTrackAnalytics(analytics, context.Cts.Token);
                await context.UI.BeginOperation(true, true, context.Cts,
                    _ctrl.RM.GetString(publishRangeParams?.BeginOperationText)).ConfigureAwait(false);

                // An explicit UploadBeforeWidget value wins; otherwise the feature flag is read
                // inside Task.Run. Writing the chosen value back onto the parameters keeps a
                // repeated call with the same object on the same path, even if the flag changes in
                // between.
                var isUploadBeforeWidgetEnabled = publishRangeParams?.UploadBeforeWidget ?? await Task
                    .Run(() => ExcelExtensions.FeatureFlags.PublishFeatureFlags.IsUploadBeforeWidgetEnabled).ConfigureAwait(false);
                
                if (publishRangeParams != null) publishRangeParams.UploadBeforeWidget = isUploadBeforeWidgetEnabled;
                
                // The awaits above use ConfigureAwait(false), so execution is brought back to the
                // SynchronizationContext exposed by context.UI before the workbook is used again;
                // the same pattern follows each server call in this method.
                await context.UI.SynchronizationContext;
                
                // Default meaning no new file box: success false, no password, no failure code.
                // When no file box is requested only Item2 is read later, and it is null, so the
                // upload gets no password.
                var newFileUploadResult = new ValueTuple<bool, string, string>(false, null, null);
                if (publishRangeParams?.NewFileBoxParams != null)
                {
                    // Item1 reports success, Item2 carries the password that the upload must
                    // reuse, and Item3 a server refusal code that is returned as FailureCode when
                    // creation fails.
                    var result = await CreateNewFileBoxSilently(context, handler, publishRangeParams?.NewFileBoxParams)
                        .ConfigureAwait(false);
                    newFileUploadResult = result;
                    await _ctrl.UI.SynchronizationContext;

                    if (!newFileUploadResult.Item1)
                    {
                        LogHelper.Error($"{GetType().Name}.{nameof(PublishRangeAndSubmit)} - failed creating new filebox with name = {publishRangeParams?.NewFileBoxParams?.FileBoxName}");
                        _ctrl.Alerts.ErrorMessage("Submit failed.");
                        return new PublishRangeAndSubmitResult {FailureReason = SubmitFailureReason.Unknown, FailureCode = newFileUploadResult.Item3}; 
                    }
                }

                // Returns the new or reused publish name. An empty string means the selected
                // object could not be renamed, and the flow stops before any server call.
                var publishItemName = _publishObjectDraw.Create(context, publishRangeParams?.SelectedObject);
                if (publishItemName.IsNullOrEmpty())
                {
                    return new PublishRangeAndSubmitResult {FailureReason = SubmitFailureReason.Unknown};
                }

                if (publishRangeParams != null && !publishRangeParams.GenerateLinkText.IsNullOrWhiteSpace())
                {
                    _ctrl.UI.SetLabelText(_ctrl.RM.GetString(publishRangeParams.GenerateLinkText));
                }

                // Local description of the widget for the server. A blank WidgetName is sent as
                // null, table widgets are typed with TableDataRange.TypeName instead of the
                // selected object's type, and only the last segment of context.FilePath is kept,
                // so a path ending in Q1.xlsx gives SourceFile Q1.xlsx.
                var localPublishItemWidget = new PublishItemWidget
                {
                    DashBoardId = publishRangeParams?.DashboardId,
                    NameRangeName = publishItemName,
                    SheetName = publishRangeParams?.SheetName,
                    WidgetName = publishRangeParams == null || publishRangeParams.WidgetName.IsNullOrWhiteSpace()
                        ? null
                        : publishRangeParams?.WidgetName,
                    Type = publishRangeParams is {IsTableWidget: true}
                        ? TableDataRange.TypeName
                        : publishRangeParams?.SelectedObject.Type,
                    SourceFile = Path.GetFileName(context.FilePath)
                };

                // Flag off: the widget is created first and the file uploaded afterwards in
                // PublishWidgetFirstLegacy.
                if (!isUploadBeforeWidgetEnabled)
                {
                   return await PublishWidgetFirstLegacy(context, handler, publishRangeParams, analytics,
                        localPublishItemWidget, newFileUploadResult.Item2).ConfigureAwait(false);                    
                }

                // The upload is skipped when an earlier call with the same parameters already
                // uploaded, so a caller can retry after a widget failure without sending the file
                // again. A null parameters object counts as not uploaded.
                if (publishRangeParams?.UploadAlreadySucceeded != true)
                {
                    // Trace with null parameters: the conditional access yields null, negating
                    // null stays null, and null == true is false, so no label is set. With
                    // parameters, the text is shown only when it is not blank.
                    if (!publishRangeParams?.UploadingFileText.IsNullOrWhiteSpace() == true)
                    {
                        _ctrl.UI.SetLabelText(_ctrl.RM.GetString(publishRangeParams.UploadingFileText));
                    }

                    // Submitted with skipWidgets set and with the password from the file box step,
                    // which is null when no file box was created.
                    var uploadResult = await handler.SubmitFile(context, null, null, false, analytics, password: newFileUploadResult.Item2, skipWidgets: true)
                        .ConfigureAwait(false);
                    await _ctrl.UI.SynchronizationContext;

                    // A missing result counts as Unknown. For a reason where IsServerLock is true
                    // no error alert is shown here, but the reason and message still reach the
                    // caller.
                    if (uploadResult == null || !uploadResult.Success)
                    {
                        var reason = uploadResult?.FailureReason ?? SubmitFailureReason.Unknown;
                        if (!reason.IsServerLock())
                        {
                            _ctrl.Alerts.ErrorMessage("Submit failed.");
                        }
                        return new PublishRangeAndSubmitResult
                        {
                            FailureReason = reason,
                            FailureMessage = uploadResult?.FailureMessage
                        };
                    }

                    // The flag is set only after a successful upload, so a later failure in widget
                    // creation leaves it set for the retry described above.
                    if (publishRangeParams != null)
                    {
                        publishRangeParams.UploadAlreadySucceeded = true;
                    }
                    uploadResult = null;
                }
                
                // In this order the widget is created only once the file is on the server; Item1
                // is the created widget and Item2 the request status.
                var createWidgetLinkResult = await _ctrl.PublishObjectsAPI.CreatePublishedItemWidget(context, context.File.DocumentId,
                    localPublishItemWidget, analytics).ConfigureAwait(false);

                // A null widget or an unsuccessful status both fail as ServerError. The uploaded
                // file stays uploaded, which the flag set above records when parameters were
                // given.
                if (createWidgetLinkResult.Item1 == null || !createWidgetLinkResult.Item2.Success)
                {
                    _ctrl.Alerts.ErrorMessage($"Link generation failed. {createWidgetLinkResult.Item2.ErrorMsgHttp}");
                    return new PublishRangeAndSubmitResult { FailureReason = SubmitFailureReason.ServerError };
                }
                
               await _ctrl.UI.SynchronizationContext;
               return CompletePublishedWidget(createWidgetLinkResult.Item1, localPublishItemWidget, publishRangeParams);
            }
            catch (Exception e)
            {
                // Any unexpected exception is logged, shown and turned into an Unknown failure;
                // finally still restores the alert mode and ends the operation.
                _ctrl.Alerts.ErrorMessage(ExceptionUtils.LogExceptionError(e,
                    $"Error creating widget."));
                return new PublishRangeAndSubmitResult { FailureReason = SubmitFailureReason.Unknown };
            }
            finally
            {
                _ctrl.Alerts.AllowShowErrorsToTheUser = temporaryMode;
                // EndOperation balances the BeginOperation call near the start and runs on every
                // exit path, including the early failure returns.
                context.UI.EndOperation();
            }
        }

        /// <summary>
        /// The server widget keeps its own ids such as WidgetIdRet, while name, sheet, type and
        /// dashboard fields are overwritten with the local values so the caller sees what was
        /// selected in the workbook.
        /// </summary>
        private void FillReturnedPublishItemWithLocalData(PublishItemWidget widgetFromServer,
            PublishItemWidget local)
        {
            widgetFromServer.NameRangeName = local.NameRangeName;
            widgetFromServer.SheetName = local.SheetName;
            widgetFromServer.WidgetName = local.WidgetName;
            widgetFromServer.Type = local.Type;
            widgetFromServer.WidgetName = local.WidgetName;
            widgetFromServer.DashBoardId = local.DashBoardId;
            widgetFromServer.DashboardName = local.DashboardName;
        }

        /// <summary>
        /// Older order: create the widget, then upload. Because the widget already exists when the
        /// upload runs, an upload failure goes through UploadFailedAfterWidget so the caller learns
        /// that a server widget was left behind. A widget failure here is reported as Unknown,
        /// unlike ServerError in the upload-first path.
        /// </summary>
        private async Task<PublishRangeAndSubmitResult> PublishWidgetFirstLegacy(ICallContext context, IFileSubmitHandler handler, PublishRangeParams publishRangeParams,
            AnalyticsData analytics, PublishItemWidget localPublishItemWidget, string newFileBoxPassword)
        {
            // Created before any upload, so at this point the widget can exist for a file that has
            // not reached the server yet.
            var createWidgetLinkResult = await _ctrl.PublishObjectsAPI.CreatePublishedItemWidget(context, context.File.DocumentId,
                localPublishItemWidget, analytics).ConfigureAwait(false);

            if (createWidgetLinkResult.Item1 == null || !createWidgetLinkResult.Item2.Success)
            {
                _ctrl.Alerts.ErrorMessage($"Link generation failed. {createWidgetLinkResult.Item2.ErrorMsgHttp}");
                return new PublishRangeAndSubmitResult { FailureReason = SubmitFailureReason.Unknown };
            }

            if (publishRangeParams != null && !publishRangeParams.UploadingFileText.IsNullOrWhiteSpace())
            {
                _ctrl.UI.SetLabelText(_ctrl.RM.GetString(publishRangeParams.UploadingFileText));
            }
            var uploadResult = await handler.SubmitFile(context, null, null, false, analytics, password: newFileBoxPassword, skipWidgets: true)
                .ConfigureAwait(false);

            await _ctrl.UI.SynchronizationContext;

            if (!uploadResult)
            {
                _ctrl.Alerts.ErrorMessage("Submit failed.");
                return UploadFailedAfterWidget(createWidgetLinkResult.Item1);
            }

            await _ctrl.UI.SynchronizationContext;
            return CompletePublishedWidget(createWidgetLinkResult.Item1, localPublishItemWidget, publishRangeParams);
        }

        /// <summary>
        /// Marks the result as widget-created and passes the server id only when it is positive:
        /// WidgetIdRet 57 gives CreatedWidgetId 57, while 0, a negative id or a null widget give
        /// null.
        /// </summary>
        internal static PublishRangeAndSubmitResult UploadFailedAfterWidget(PublishItemWidget createdWidget)
        {
            return new PublishRangeAndSubmitResult
            {
                FailureReason = SubmitFailureReason.Unknown,
                WidgetCreated = true,
                CreatedWidgetId = createdWidget?.WidgetIdRet > 0 ? createdWidget.WidgetIdRet : (int?) null,
            };
        }

        /// <summary>
        /// Final step of both publish orders: merges the local fields into the server widget, puts
        /// a reference text built from the widget id on the clipboard, and optionally tells the
        /// user. For WidgetIdRet 57 the clipboard receives dr_publish_object:57.
        /// </summary>
        private PublishRangeAndSubmitResult CompletePublishedWidget(
            PublishItemWidget widget,
            PublishItemWidget localPublishItemWidget,
            PublishRangeParams publishRangeParams)
        {
            FillReturnedPublishItemWithLocalData(widget, localPublishItemWidget);

            ClipboardUtils.TrySetText($"dr_publish_object:{widget.WidgetIdRet}");
            if (publishRangeParams.ShowCopyMessage)
            {
                _ctrl.Alerts.InfoMessage(_ctrl.RM.GetString("LinkCopiedToClipboardMessage"));
            }
            return new PublishRangeAndSubmitResult { Widget = widget};
        }

        /// <summary>
        /// Creates a file box for a workbook that IsVersioned reports as not versioned. Returns
        /// success, the password taken from the submit handler, and a refusal code when the server
        /// returned no document version. A file that is already versioned counts as success with no
        /// password, and any exception as failure with no password or code.
        /// </summary>
        private async Task<(bool, string, string)> CreateNewFileBoxSilently(ICallContext context, IFileSubmitHandler handler, FileBoxParams fileBoxParams)
        {
            try
            {
                if (!_ctrl.WP.IsVersioned(context.RunningApp.File))
                {
                    // Without a parent the file box cannot be placed, so the call fails before any
                    // id is generated or written to the workbook.
                    if (fileBoxParams.FileBoxParent == null)
                    {
                        LogHelper.Error($"{GetType().Name}.CreateNewFileBoxSilently - fileBox parent is null! Cannot create file box silently!");
                        return (false, null, null);
                    }

                    var serverData = _ctrl.WP.GetOrCreateServerData(context.RunningApp.File);
                    // Two fresh GUIDs identify the document and this version; they go into the
                    // server data and into custom properties through context.RunningApp before the
                    // create call, so the workbook carries the same ids the file box is created
                    // with.
                    serverData.DocumentGuid = Guid.NewGuid().ToString();
                    serverData.DocumentVersionGuid = Guid.NewGuid().ToString();
                    context.RunningApp.SetCustomProperties(new Dictionary<string, string>{
                        { "dr_document_master", serverData.DocumentGuid },
                        { "dr_document", serverData.DocumentVersionGuid }
                    });
                    
                    await context.UI.SynchronizationContext;
                    var password = handler.ExtractUserPassword(context);
                    // The file box is created with no tags, a single manual_input kind, the given
                    // name and parent, and the password read just before; the call context's
                    // cancellation token is passed along.
                    var createRes = await _ctrl.API.CreateFileBox(context.File.LocalPath, serverData.DocumentVersionGuid, fileBoxParams.FileBoxName, 
                            new List<TagConf>(), new TagsValues(), true, fileBoxParams.FileBoxParent, password, null, null,
                            AddinInterfaces.Models.Filebox.FileboxKinds.Only("manual_input"), null, context.Cts.Token)
                        .ConfigureAwait(false);
                    // A positive version id is the success signal; zero or less leaves the server
                    // data as it stood after the GUIDs were set and produces a refusal code from
                    // Item2.
                    var documentVersionId = createRes.Item1.GetSafeDocumentVersionId();
                    
                    await context.UI.SynchronizationContext;
                    if (documentVersionId > 0)
                    {
                        // On success the tags are initialised, the response is loaded into the
                        // local server data and the after-upload event is raised, as a new version
                        // now exists on the server.
                        createRes.Item1.InitTags();
                        serverData.LoadFromDocumentResponse(createRes.Item1);
                        LogHelper.Info($"{nameof(PublishRangeAndSubmit)} - New version created id={documentVersionId}, docId={createRes.Item1.GetSafeDocumentId()}");
                        _ctrl.GlobalEventsPublisher.RaiseAfterUpload(context);
                    }

                    // The password is returned even when creation failed; PublishRangeAndSubmit
                    // stops on Item1 false before using it.
                    return (documentVersionId > 0, password, documentVersionId > 0 ? null : AddinInterfaces.Models.Filebox.ServerRefusalCode.From(createRes.Item2));
                }

                return (true, null, null);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"{GetType().Name}.{nameof(CreateNewFileBoxSilently)}");
                return (false, null, null);
            }
        }

        /// <summary>
        /// Returns only the dashboards part of the API result; the second tuple item is dropped.
        /// </summary>
        public async Task<Dashboards> GetDashboards(ICallContext context, AnalyticsData analytics)
        {
            return (await _ctrl.PublishObjectsAPI.GetDashboards(context, analytics)).Item1;
        }

        /// <summary>
        /// Reads items from the workbook and refreshes the stored HasItems flag; with getServerData
        /// set, each item is also annotated with dashboard and widget details from the server.
        /// </summary>
        public async Task<PublishItems> GetPublishItems(ICallContext context, bool getServerData)
        {
            var items = _publishObjectDraw.GetObjects(context, true, _ctrl);
            if (getServerData)
            {
                await LoadPublishedItems(items, context);   
            }
            return items;
        }

        /// <summary>
        /// Delegates to PublishObjectDraw.Update, which returns true unless it throws.
        /// </summary>
        public bool UpdatePublishItemRange(ICallContext context, PublishItem publishItem, ISelectedObject selectedObject)
        {
            return _publishObjectDraw.Update(context, publishItem, selectedObject);
        }
        
        /// <summary>
        /// Local deletion comes first. Server deletion is attempted only when that succeeded,
        /// deleteServerData is set, and the item has a positive Id and a positive DashboardId; the
        /// server's answer then becomes the result, so a successful local deletion can still return
        /// false. Exceptions are logged and reported as false.
        /// </summary>
        public async Task<bool> DeletePublishItem(ICallContext context, PublishItem publishItem, bool deleteServerData, AnalyticsData analytics)
        {
            try
            {
                // The range is read before Delete removes the named range it comes from; chart
                // items have no Name object, so their range stays null and no formatting is
                // restored.
                var applicationItemRange = (publishItem.Object as Microsoft.Office.Interop.Excel.Name)?.SafeGetRange();
                var res = _publishObjectDraw.Delete(context, publishItem);
                if (res && applicationItemRange != null)
                {
                    // Only ranges with a stored snapshot get their original fill and borders back.
                    RestoreHighlightFormatting(context, publishItem.Name, applicationItemRange);
                }

                if (res && deleteServerData && publishItem != null && publishItem.Id > 0 && publishItem.DashboardId is > 0)
                {
                    return (await _ctrl.PublishObjectsAPI
                        .DeleteWidgetFromDashboard(context, publishItem.Id, publishItem.DashboardId.Value, analytics)).Item1;
                }

                return res;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"{GetType().Name}.{nameof(DeletePublishItem)}");
                return false;
            }
        }

        /// <summary>
        /// Restore the original formatting of a deleted/repaired published range.
        /// </summary>
        private void RestoreHighlightFormatting(ICallContext context, string publishItemName, Microsoft.Office.Interop.Excel.Range publishItemRange)
        {
            try
            {
                var wb = context.RunningApp.Document.AsWorkbook();
                var snapshots = _ctrl.DataStorage.GetPublishFormatSnapshots(wb);
                var snapshot = snapshots?.GetByName(publishItemName);
                // No snapshot means no original formatting was recorded under this name, so
                // nothing is reverted and the current formatting stays.
                if (snapshot == null) return;

                _publishObjectDraw.RemoveHighlightFromPublishItem(publishItemRange, snapshot);

                // The snapshot is dropped after use and storage is written back only when
                // something was removed, so a later highlight under the same name records fresh
                // originals.
                if (snapshots.RemoveByName(publishItemName))
                {
                    _ctrl.DataStorage.UpdatePublishFormatSnapshots(wb, snapshots);
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"{GetType().Name}.{nameof(RestoreHighlightFormatting)}");
            }
        }

        /// <summary>
        /// Moves the named range to newAddress and re-anchors its boundary names;
        /// ChangePublishRangeAddress rolls the address back when the move fails.
        /// </summary>
        public bool EditPublishItemRange(ICallContext context, PublishItem publishItem, string newAddress, AnalyticsData analytics)
        {
            return _publishObjectDraw.ChangePublishRangeAddress(context, publishItem, newAddress);
        }
        
        /// <summary>
        /// Runs after a sheet is deleted: PublishObjectDraw deletes the publish names tied to that
        /// sheet and reports them, and their names are appended under this file and sheet. A blank
        /// sheet name or no affected names leave the map unchanged; errors are logged and
        /// swallowed.
        /// </summary>
        public void HandleSheetDeletion(ICallContext context, string sheetName)
        {
            try
            {
                if (sheetName.IsNullOrWhiteSpace())
                {
                    return;
                }

                var deletedObjectsNames = _publishObjectDraw.HandleDeletedPublishItems(context, sheetName);

                if (!deletedObjectsNames.Any())
                {
                    return;
                }

                // Creates the per-file map on first use; context.FilePath is the key, so the same
                // workbook under another path starts with an empty record.
                if (!_deletedItemsMap.TryGetValue(context.FilePath, out var fileDeletedObjectsMap))
                {
                    _deletedItemsMap[context.FilePath] = new Dictionary<string, List<string>>();
                    fileDeletedObjectsMap = _deletedItemsMap[context.FilePath];
                }

                var deletedList = new List<string>();

                // Reuses the list already stored for this sheet so repeated deletions append to
                // it; a new list is stored before it is filled, which works because the map holds
                // that same list instance.
                if (fileDeletedObjectsMap.TryGetValue(sheetName, out var existList))
                {
                    deletedList = existList;
                }
                else
                {
                    fileDeletedObjectsMap[sheetName] = deletedList;
                }

                deletedList.AddRange(deletedObjectsNames);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"{GetType().Name}.{nameof(HandleSheetDeletion)}");
            }
        }

        /// <summary>
        /// Returns the sheet names recorded for this file, or an empty list when nothing was
        /// recorded.
        /// </summary>
        public List<string> GetSheetNamesWithDeletedPublishItems(ICallContext context)
        {
            _deletedItemsMap.TryGetValue(context.FilePath, out var map);

            return map != null ? map.Keys.ToList() : new List<string>();
        }
        
        /// <summary>
        /// Highlights one published range by name, stopping with false before any formatting when
        /// the name cannot be resolved. Originals are captured only on the first highlight of a
        /// name: BeginHighlightSnapshot returns null when a snapshot exists, the draw step then
        /// records nothing, and SaveHighlightSnapshot ignores null. Otherwise a second highlight
        /// would record the highlight itself as the original formatting.
        /// </summary>
        public bool HighlightPublishItem(ICallContext context, string publishItemNameRangeName)
        {
            Microsoft.Office.Interop.Excel.Range range = null;

            try
            {
                range = context.RunningApp.Document.AsWorkbook().TryGetNamedValue(publishItemNameRangeName)?.SafeGetRange();
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"{GetType().Name}.{nameof(HighlightPublishItem)} - Failed to extract range from published range");
                return false;
            }

            if (range == null)
            {
                LogHelper.Warn($"{GetType().Name}.{nameof(HighlightPublishItem)} - Failed to extract range from published range");
                return false;
            }

            var snapshot = BeginHighlightSnapshot(context, publishItemNameRangeName);
            var result = _publishObjectDraw.HighlightPublishItem(range, snapshot);
            SaveHighlightSnapshot(context, snapshot);

            return result;
        }

        /// <summary>
        /// Null stands for both an existing snapshot and a failed storage check; in either case the
        /// highlight is still applied but nothing new is recorded.
        /// </summary>
        private PublishItemFormatSnapshot BeginHighlightSnapshot(ICallContext context, string publishItemName)
        {
            try
            {
                var wb = context.RunningApp.Document.AsWorkbook();
                var existing = _ctrl.DataStorage.GetPublishFormatSnapshots(wb);
                if (existing?.GetByName(publishItemName) != null)
                {
                    return null;
                }

                return new PublishItemFormatSnapshot { Name = publishItemName };
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"{GetType().Name}.{nameof(BeginHighlightSnapshot)}");
                return null;
            }
        }

        /// <summary>
        /// Adds or replaces the snapshot under its name in the stored collection, creating the
        /// collection when storage has none, and writes the whole collection back.
        /// </summary>
        private void SaveHighlightSnapshot(ICallContext context, PublishItemFormatSnapshot snapshot)
        {
            if (snapshot == null) return;

            try
            {
                var wb = context.RunningApp.Document.AsWorkbook();
                var snapshots = _ctrl.DataStorage.GetPublishFormatSnapshots(wb) ?? new PublishItemFormatSnapshots();
                snapshots.SetByName(snapshot);
                _ctrl.DataStorage.UpdatePublishFormatSnapshots(wb, snapshots);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"{GetType().Name}.{nameof(SaveHighlightSnapshot)}");
            }
        }

        /// <summary>
        /// With getServerData false the scan finishes inside this call, so the stored HasItems flag
        /// matches the workbook's current names and charts on return.
        /// </summary>
        public void UpdateMetadata(ICallContext context)
        {
            GetPublishItems(context, false);
        }

        /// <summary>
        /// Reconciles each published range with its start and end boundary names; used before
        /// submit and on refresh.
        /// </summary>
        public void RedrawPublishedItems(ICallContext context)
        {
            _publishObjectDraw.Redraw(context, _ctrl);
        }

        /// <summary>
        /// Annotates local items with the server widget that refers to them. The widget list is
        /// fetched once; for every local item each widget schema is tested, a schema matching when
        /// its NameRangeName contains the item's name, and later matches overwrite earlier ones.
        /// Cancellation is checked before the loop and per schema, where the return inside the
        /// lambda skips only that schema.
        /// </summary>
        private async Task LoadPublishedItems(PublishItems publishItems, ICallContext context)
        {   
            var (dashboards, _) = await _ctrl.PublishObjectsAPI.GetDashBoardsWidgets(context);
            if (dashboards == null) return;
            if (context.Cts.IsCancellationRequested) return;
            
            foreach (var publishItem in publishItems)
            {
                dashboards.ForEach(widgetSchema =>
                {
                    if (context.Cts.IsCancellationRequested) return;
                    if (widgetSchema.PublishItem != null && widgetSchema.PublishItem.NameRangeName.Contains(publishItem.Name))
                    {

                        publishItem.DashboardId = widgetSchema.DashboardId;
                        publishItem.DashboardName = widgetSchema.DashboardName;
                        publishItem.DisplayName = widgetSchema.Name;
                        publishItem.WidgetSchema = widgetSchema;
                    }
                });
            }
        }

        /// <summary>
        /// Values used both to draw the highlight and to recognise it later. The int constants are
        /// compared with what Excel returns through COM, so detection finds the highlight only
        /// while they equal the values the drawing code writes.
        /// </summary>
        public static class PublishHighlightStyle
        {
            public const string FillPatternColorHex = "#f2f2f2";
            public const string BorderColorHex = "#00008b";
            public const int AppliedFillPattern = 18;
            public const int AppliedBorderLineStyle = 4;
            public const int AppliedBorderWeight = 2;
            public const int FillPatternNone = -4142;
            public const int FillPatternSolid = 1;
            public const int BorderLineStyleNone = -4142;
            public const int ColorIndexNone = -4142;
            public const int ColorIndexAutomatic = -4105;

            /// <summary>
            /// Converts a COM property value to int. Null, DBNull and any value Convert.ToInt32
            /// rejects all give null, so callers get no exception from an unexpected COM value.
            /// </summary>
            public static int? TryGetInt(object comValue)
            {
                if (comValue == null || comValue == DBNull.Value)
                {
                    return null;
                }

                try
                {
                    return Convert.ToInt32(comValue);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// A value that cannot be read as an int never matches, so an unreadable property is
            /// treated as not highlighted.
            /// </summary>
            public static bool ComValueEquals(object comValue, int expected)
            {
                var value = TryGetInt(comValue);
                return value.HasValue && value.Value == expected;
            }

            /// <summary>
            /// A fill counts as the highlight only when both pattern and pattern colour match; the
            /// colour must arrive already in OLE form, as AppliedFillPatternColor provides it.
            /// </summary>
            public static bool IsAppliedFill(object pattern, object patternColor, int appliedPatternColorOle)
            {
                return ComValueEquals(pattern, AppliedFillPattern) && ComValueEquals(patternColor, appliedPatternColorOle);
            }

            /// <summary>
            /// Line style, colour and weight must all match, so a border the user changed in any
            /// one of them is left alone on removal.
            /// </summary>
            public static bool IsAppliedBorder(object lineStyle, object color, object weight, int appliedBorderColorOle)
            {
                return ComValueEquals(lineStyle, AppliedBorderLineStyle) && ComValueEquals(color, appliedBorderColorOle) && ComValueEquals(weight, AppliedBorderWeight);
            }

            /// <summary>
            /// Chooses the pattern to restore on a cell. A recorded pattern other than none is used
            /// as is, so 1 gives 1. With nothing or none recorded, the cell's ColorIndex decides:
            /// none, automatic or unreadable give FillPatternNone, while a real index such as 6
            /// gives FillPatternSolid, so a cell carrying an interior colour keeps showing it.
            /// </summary>
            public static int GetFillRestorePattern(int? recordedPattern, object interiorColorIndex)
            {
                var pattern = recordedPattern ?? FillPatternNone;
                if (pattern != FillPatternNone)
                {
                    return pattern;
                }

                var colorIndex = TryGetInt(interiorColorIndex);
                if (!colorIndex.HasValue || colorIndex.Value == ColorIndexNone || colorIndex.Value == ColorIndexAutomatic)
                {
                    return FillPatternNone;
                }

                return FillPatternSolid;
            }

            /// <summary>
            /// Only the four outer edges are drawn and reverted; borders between inner cells are
            /// not part of the highlight.
            /// </summary>
            public static readonly XlBordersIndex[] HighlightedEdges =
            {
                XlBordersIndex.xlEdgeLeft,
                XlBordersIndex.xlEdgeRight,
                XlBordersIndex.xlEdgeTop,
                XlBordersIndex.xlEdgeBottom
            };
        }
        
        /// <summary>
        /// Does the direct workbook work for published items: discovering them from names and
        /// charts, creating and deleting their names, maintaining the start and end boundary names,
        /// and drawing or reverting the highlight. The outer class creates one instance.
        /// </summary>
        private class PublishObjectDraw
        {
            private IDateService _dateService;
            private readonly IDrawingUtils _drawingUtils;
            private readonly ControlObjects _ctrl;
            public PublishObjectDraw(ControlObjects ctrl, IDateService dateService, IDrawingUtils drawingUtils)
            {
                _ctrl = ctrl;
                _dateService = dateService;
                _drawingUtils = drawingUtils;
            }

            public void SetDateService(IDateService dateService)
            {
                _dateService = dateService;
            }

            /// <summary>
            /// Collects charts whose ChartObject name matches PublishPrefix by ContainsNoCase on
            /// every sheet, then range items from workbook names chosen by the same test. Each
            /// chart and each name has its own try, so one broken entry is logged and skipped. With
            /// updateMetadata the stored HasItems flag is rewritten from the result, which is what
            /// HasPublishItems reads.
            /// </summary>
            public PublishItems GetObjects(ICallContext context, bool updateMetadata, ControlObjects ctrl)
            {
                var publishItems = new PublishItems();
                var wb = context.RunningApp.Document.AsWorkbook();
                foreach (Microsoft.Office.Interop.Excel.Worksheet sheet in wb.Worksheets)
                {
                    ChartObjects chartObjects = sheet.ChartObjects();
                    foreach (Microsoft.Office.Interop.Excel.ChartObject chartObject in chartObjects)
                    {
                        try
                        {
                            var chart = chartObject.Chart;
                            var chartName = chartObject.Name;
                            if (chartName.ContainsNoCase(PublishNames.PublishPrefix))
                            {
                                // For charts the Address field holds the chart title rather than a
                                // cell address.
                                publishItems.Add(new PublishChartItem
                                {
                                    Name = chartName,
                                    Object = chart,
                                    Type = PublishSelectorType.chart,
                                    Sheet = sheet.Name,
                                    Address = chart.TryGetChartTitle()
                                });
                            }
                        }
                        catch (Exception e)
                        {
                            ExceptionUtils.LogExceptionError(e, "Get charts.");
                        }
                    }
                }

                try
                {
                    var currentRanges = wb.Names;
                    if (currentRanges != null)
                    {
                        var relevantNames = _ctrl.NameRangesManager.GetNamesByPredicate(wb,
                            x => x.ContainsNoCase(PublishNames.PublishPrefix));
                        foreach (Microsoft.Office.Interop.Excel.Name name in relevantNames)
                        {
                            try
                            {
                                var address = string.Empty;
                                var worksheetName = string.Empty;
                                var rangeDetails = name.RefersToRange;
                                // When the reference does not resolve to cells, the item is still
                                // listed with an empty address and sheet.
                                if (!rangeDetails.IsNullOrEmpty())
                                {
                                    address = rangeDetails.TryGetAddress();
                                    worksheetName = rangeDetails.TryGetParentSheet()?.Name ;
                                }
                                publishItems.Add(new PublishRangeItem
                                {
                                    Name = name.Name,
                                    Object = name,
                                    Type = PublishSelectorType.range,
                                    Sheet = worksheetName,
                                    Address = address
                                });
                            }
                            catch (Exception e)
                            {
                                ExceptionUtils.LogExceptionError(e, "GetObjects->Name loop-> " + name.Name);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    ExceptionUtils.LogExceptionError(exception, "GetObjects->Ranges");
                }

                if (updateMetadata)
                {
                    try
                    {
                        PublishItemsMetadata publishItemsMetadata = new PublishItemsMetadata
                        {
                            HasItems = publishItems.Any()
                        };

                        ctrl.DataStorage.UpdatePublishItemsMetadata(context.RunningApp.Document.AsWorkbook(),
                            publishItemsMetadata);
                    }
                    catch (Exception e)
                    {
                        ExceptionUtils.LogExceptionError(e, "PublishObjectDraw.GetObjects->UpdateMetadata");
                    }
                }

                return publishItems;
            }


            /// <summary>
            /// Points the item at the newly selected object and places boundary names derived from
            /// the selected object's name; the result is true unless an exception escapes.
            /// </summary>
            public bool Update(ICallContext context, PublishItem publishItem, ISelectedObject selectedObject)
            {
                publishItem.UpdateObject(selectedObject);
                CreateBoundariesNameRange(context, selectedObject, selectedObject.Name);
                return true;
            }

            /// <summary>
            /// Produces the publish name for a selection. A name that already contains
            /// PublishPrefix is reused as is, with no rename and no new boundary names. Otherwise
            /// the object is renamed to PublishPrefix, an underscore and the UTC Unix timestamp
            /// from the date service, so 1700000000 gives PublishPrefix_1700000000; the name is
            /// then synced and the boundary names placed. A failed rename returns an empty string.
            /// </summary>
            public string Create(ICallContext context, ISelectedObject selectedObject)
            {
                var timeStamp = _dateService.GetUtcNow().UnixTimestampLong();
                var publishItemName = $"{PublishNames.PublishPrefix}_{timeStamp}";
                var name = selectedObject.Name;
                var isReCreate = name.ContainsNoCase(PublishNames.PublishPrefix);
                if (!isReCreate)
                {
                    LogHelper.Info($"Creating named range {publishItemName}");
                    var wasRenamed = selectedObject.Rename(publishItemName);
                    if (!wasRenamed)
                    {
                        return string.Empty;
                    }
                    var wb = context.RunningApp.Document.AsWorkbook();
                    _ctrl.NameRangesManager.SyncNameFromWorkbook(wb, publishItemName);
                    CreateBoundariesNameRange(context, selectedObject, publishItemName);
                    name = publishItemName;
                }

                return name;
            }

            /// <summary>
            /// Removes an item's publish marking. A range loses its named range and both boundary
            /// names; a chart is renamed to Chart, dropping its publish name. Other types fall
            /// through, and true is returned whenever nothing throws.
            /// </summary>
            public bool Delete(ICallContext context, PublishItem publishItem)
            {
                switch (publishItem.Type)
                {
                    case PublishSelectorType.range:
                        string name = publishItem.Name;
                        var rangeDetails = (Microsoft.Office.Interop.Excel.Name)publishItem.Object;
                        var wb = context.RunningApp.Document.AsWorkbook();
                        _ctrl.NameRangesManager.SafeDelete(wb, rangeDetails);
                        var startEndNames = GetStartEndNames(name);
                        _ctrl.NameRangesManager.SafeDeleteName(wb, startEndNames.Item1, false);
                        _ctrl.NameRangesManager.SafeDeleteName(wb, startEndNames.Item2, false);
                        break;

                    case PublishSelectorType.chart:
                        ((Microsoft.Office.Interop.Excel.Chart)publishItem.Object).TryRenameChart("Chart");
                        break;
                }

                return true;
            }

            /// <summary>
            /// Puts the given name on the cell GetStart returns for the range; CreateEndNameRange
            /// does the same with GetEnd. These single-cell names are the boundaries that
            /// RedrawPublishItem compares against.
            /// </summary>
            private Microsoft.Office.Interop.Excel.Range CreateStartNameRange(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Range range, string startName)
            {
                var mouseCell = range.GetStart();
                return mouseCell.TryApplyNameToRange(app, startName);
            }

            private Microsoft.Office.Interop.Excel.Range CreateEndNameRange(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Range range, string endName)
            {
                var mouseCell = range.GetEnd();
                return mouseCell.TryApplyNameToRange(app, endName);
            }

            /// <summary>
            /// Rescans the workbook, refreshing metadata, then reconciles each item; chart items
            /// have no Name object and pass through RedrawPublishItem unchanged.
            /// </summary>
            public PublishItems Redraw(ICallContext context, ControlObjects ctrl)
            {
                var publishItems = GetObjects(context, true, ctrl);
                foreach (var publishItem in publishItems)
                {
                    RedrawPublishItem(context, publishItem);
                }
                return publishItems;
            }

            /// <summary>
            /// Reconciles one range item with its boundary names. Missing boundary names are first
            /// recreated at the current corners. If either corner differs from its boundary cell,
            /// the boundary cells win and the publish name is put on the range spanning them.
            /// Example: the name covers B2:D5, the start boundary sits on B2 and the end boundary
            /// on D7, so the end differs and the name moves to B2:D7. Failures are logged and
            /// return false.
            /// </summary>
            public bool RedrawPublishItem(ICallContext context, PublishItem publishItem)
            {
                try
                {
                    var range = (publishItem.Object as Microsoft.Office.Interop.Excel.Name)?.RefersToRange;
                    LogHelper.Info($"Redraw Published item {publishItem.Name} Address={publishItem.Address} Worksheet={publishItem.Sheet}");
                    if (range != null)
                    {
                        LogHelper.Info($"Redraw Range data {range.TryGetName()} Address={range.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1]} Worksheet={range.Worksheet.Name}");
                        var rangeStart = range.GetStart();
                        var rangeEnd = range.GetEnd();
                        var startEndNames = GetStartEndNames(publishItem.Name);
                        var excelApp = context.RunningApp.App.AsExcelApp();
                        var wb = context.RunningApp.Document.AsWorkbook();
                        var nameRangesManager = _ctrl.NameRangesManager;

                        var currentStartCell = excelApp.GetCellByNamedRange(startEndNames.Item1);
                        // A recreated boundary sits exactly on the current corner, so an item that
                        // had no boundary names keeps its present range.
                        if (currentStartCell.IsNullOrEmpty())
                        {
                            currentStartCell = CreateStartNameRange(excelApp, range, startEndNames.Item1);
                            nameRangesManager.SyncNameFromWorkbook(wb, startEndNames.Item1);
                        }
                        
                        var currentEndCell = excelApp.GetCellByNamedRange(startEndNames.Item2);
                        if (currentEndCell.IsNullOrEmpty())
                        {
                            currentEndCell = CreateEndNameRange(excelApp, range, startEndNames.Item2);
                            nameRangesManager.SyncNameFromWorkbook(wb, startEndNames.Item2);
                        }

                        //if start and end cells of the published item change
                        var rangeChanged = false;
                        if (!rangeStart.IsSameRange(currentStartCell))
                        {
                            rangeChanged = true;
                        }
                        else if (!rangeEnd.IsSameRange(currentEndCell))
                        {
                            rangeChanged = true;
                        }

                        if (!rangeChanged)
                        {
                            LogHelper.Info($"Redraw No adjustments are needed");
                            return true;
                        }

                        LogHelper.Info($"Redraw adjust to new range StartCell={currentStartCell.TryGetAddress()} EndCell={currentEndCell.TryGetAddress()}");
                        // Range with two addresses spans the rectangle between the boundary cells
                        // on the item's sheet, and TrySetName gives that rectangle the publish
                        // name.
                        var newStartEndRange = range.Worksheet.Range[currentStartCell.TryGetAddress(), currentEndCell.TryGetAddress()].AsRange();
                        newStartEndRange.TrySetName(publishItem.Name);
                        LogHelper.Info($"Redraw After change Name={newStartEndRange.TryGetName()} Address={newStartEndRange.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1]} Worksheet={newStartEndRange.Worksheet.Name}");
                    }

                    return true;
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, "Redraw published item");
                    return false;
                }
            }

            /// <summary>
            /// Reverse of RedrawPublishItem: here the named range is authoritative, and each
            /// boundary name that does not sit on its matching corner is deleted and recreated
            /// there. Used after an address change, so old boundaries cannot pull the range back on
            /// the next redraw.
            /// </summary>
            public bool AdjustPublishItemBoundaries(ICallContext context, PublishItem publishItem)
            {
                try
                {
                    var range = (publishItem.Object as Microsoft.Office.Interop.Excel.Name)?.RefersToRange;
                    LogHelper.Info($"AdjustPublishItemBoundaries - {publishItem.Name} Address={publishItem.Address} Worksheet={publishItem.Sheet}");
                    
                    if (range == null)
                    {
                        // Items without a resolvable range, charts included, are treated as
                        // already consistent.
                        return true;
                    }

                    LogHelper.Info($"AdjustPublishItemBoundaries - {range.TryGetName()} Address={range.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1]} Worksheet={range.Worksheet.Name}");
                    var startCell = range.GetStart();
                    var endCell = range.GetEnd();

                    LogHelper.Info($"AdjustPublishItemBoundaries - startCell={startCell?.TryGetAddress()}, endCell={endCell?.TryGetAddress()}");
                    var startEndNames = GetStartEndNames(publishItem.Name);
                    var excelApp = context.RunningApp.App.AsExcelApp();
                    var wb = context.RunningApp.Document.AsWorkbook();
                    var nameRangesManager = _ctrl.NameRangesManager;

                    var currentStartCellName = startEndNames.Item1;
                    var currentStartCell = excelApp.GetCellByNamedRange(currentStartCellName);
                    if (!startCell.IsSameRange(currentStartCell))
                    {
                        nameRangesManager.SafeDeleteName(wb, currentStartCellName, false);
                        CreateStartNameRange(excelApp, range, currentStartCellName);
                        nameRangesManager.SyncNameFromWorkbook(wb, currentStartCellName);
                    }

                    var currentEndCellName = startEndNames.Item2;
                    var currentEndCell = excelApp.GetCellByNamedRange(currentEndCellName);
                    if (!endCell.IsSameRange(currentEndCell))
                    {
                        nameRangesManager.SafeDeleteName(wb, currentEndCellName, false);
                        CreateEndNameRange(excelApp, range, currentEndCellName);
                        nameRangesManager.SyncNameFromWorkbook(wb, currentEndCellName);
                    }
                    return true;
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, "AdjustPublishItemBoundaries");
                    return false;
                }
            }

            /// <summary>
            /// Sets the name to newAddress on the item's sheet. If that fails, the previous address
            /// is written back and false returned; on success the boundary names are realigned and
            /// their result returned.
            /// </summary>
            public bool ChangePublishRangeAddress(ICallContext context, PublishItem publishItem, string newAddress)
            {
                try
                {
                    var range = (publishItem.Object as Microsoft.Office.Interop.Excel.Name)?.SafeGetRange();
                    if (range == null) return false;

                    var sheetName = publishItem.Sheet;
                    var currentAddress = range.TryGetAddress();

                    if (!((Microsoft.Office.Interop.Excel.Name)publishItem.Object).TrySetAddress(sheetName, newAddress))
                    {
                        ((Microsoft.Office.Interop.Excel.Name)publishItem.Object).TrySetAddress(sheetName, currentAddress);
                        return false;
                    }
                    
                    return AdjustPublishItemBoundaries(context, publishItem);

                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, "ChangePublishRangeAddress");
                    return false;
                }
            }

            /// <summary>
            /// Boundary names exist only for cell selections; any other selected object gets none.
            /// </summary>
            private void CreateBoundariesNameRange(ICallContext context, ISelectedObject selectedObject, string name)
            {
                if (!(selectedObject is SelectedRange selectedRange))
                {
                    return;
                }
                var startEndNames = GetStartEndNames(name);
                var excelApp = context.RunningApp.App.AsExcelApp();
                var wb = context.RunningApp.Document.AsWorkbook();
                var nameRangesManager = _ctrl.NameRangesManager;
                CreateStartNameRange(excelApp, selectedRange.Range, startEndNames.Item1);
                nameRangesManager.SyncNameFromWorkbook(wb, startEndNames.Item1);
                CreateEndNameRange(excelApp, selectedRange.Range, startEndNames.Item2);
                nameRangesManager.SyncNameFromWorkbook(wb, startEndNames.Item2);
            }

            /// <summary>
            /// Derives both boundary names by replacing PublishPrefix within the publish name, so
            /// PublishPrefix followed by _1700000000 yields PublishStartCellPrefix_1700000000 and
            /// PublishEndCellPrefix_1700000000. Every occurrence of the prefix is replaced, not
            /// only the leading one.
            /// </summary>
            private Tuple<string, string> GetStartEndNames(string publishItemName)
            {
                var startName = publishItemName.Replace(PublishNames.PublishPrefix, PublishNames.PublishStartCellPrefix);
                var endName = publishItemName.Replace(PublishNames.PublishPrefix, PublishNames.PublishEndCellPrefix);
                return new Tuple<string, string>(startName, endName);
            }

            /// <summary>
            /// Per-sheet scan: asks NameRangesManager for the names it ties to each sheet and
            /// PublishPrefix, limited to one sheet by exact name when worksheetName is given. Each
            /// item takes the iterated sheet's name even when its reference no longer resolves.
            /// </summary>
            public PublishItems GetLocalSheetPublishedItems(ICallContext context, string worksheetName = null)
            {
                var publishItems = new PublishItems();
                var wb = context.RunningApp.Document.AsWorkbook();
                var nameRangesManager = _ctrl.NameRangesManager;
                foreach (Microsoft.Office.Interop.Excel.Worksheet sheet in wb.Worksheets)
                {
                    if (worksheetName == null || sheet.Name == worksheetName)
                    {
                        var relevantNames = nameRangesManager.GetWorksheetNamesByPrefix(wb, sheet, PublishNames.PublishPrefix);
                        foreach (Microsoft.Office.Interop.Excel.Name name in relevantNames)
                        {
                            try
                            {
                                var rangeName = name.Name;
                                if (rangeName.IsNullOrWhiteSpace()) continue;

                                LogHelper.Info($"GetLocalSheetPublishedItems found {rangeName} {sheet.Name}");
                                var rangeAddress = string.Empty;
                                var rangeRefersTo = name.RefersToRange;
                                if (!rangeRefersTo.IsNullOrEmpty())
                                {
                                    rangeAddress = rangeRefersTo.TryGetAddress();
                                }
                                
                                publishItems.Add(new PublishRangeItem
                                {
                                    Name = name.Name,
                                    Object = name,
                                    Type = PublishSelectorType.range,
                                    Sheet = sheet.Name,
                                    Address = rangeAddress
                                });
                            }
                            catch (Exception e)
                            {
                                ExceptionUtils.LogExceptionError(e, "GetLocalSheetPublishedItems failed to parse name range");
                            }

                        }
                    }
                }

                return publishItems;
            }
            
            /// <summary>
            /// Workbook-wide scan using a regex anchored at the start of the name. The sheet is
            /// taken from where the reference resolves, and with a worksheetName filter, names
            /// resolving elsewhere or not at all are skipped.
            /// </summary>
            public PublishItems GetAllPublishedItems(ICallContext context, string worksheetName = null)
            {
                var publishItems = new PublishItems();
                var wb = context.RunningApp.Document.AsWorkbook();
                var regex = new Regex($"^{PublishNames.PublishPrefix}");
                var relevantNames = _ctrl.NameRangesManager.GetNamesByNameRegex(wb, regex);
                foreach (Microsoft.Office.Interop.Excel.Name name in relevantNames)
                {
                    try
                    {
                        if (name.Name.IsNullOrWhiteSpace()) continue;
                        
                        var rangeAddress = string.Empty;
                        var rangeRefersTo = name.RefersToRange;
                        if (!rangeRefersTo.IsNullOrEmpty())
                        {
                            rangeAddress = rangeRefersTo.TryGetAddress();
                        }

                        var worksheetRangeBelongsTo = rangeRefersTo?.Worksheet?.Name;
                        if (worksheetName != null && worksheetRangeBelongsTo != worksheetName) continue;

                        publishItems.Add(new PublishRangeItem
                        {
                            Name = name.Name,
                            Object = name,
                            Type = PublishSelectorType.range,
                            Sheet = worksheetRangeBelongsTo,
                            Address = rangeAddress
                        });

                    }
                    catch (Exception e)
                    {
                        ExceptionUtils.LogExceptionError(e, "GetAllPublishedItems failed to parse name range");
                    }
                }

                return publishItems;
            }

            /// <summary>
            /// Finds publish names tied to the deleted sheet by ContainsSheetName or
            /// ContainsDeletedSheetName, deletes each one and returns the names collected. A name
            /// is listed before its deletion is attempted, so it is reported even when that
            /// deletion throws.
            /// </summary>
            public List<string> HandleDeletedPublishItems(ICallContext context, string sheetName)
            {
                var deletedRangeNames = new List<string>();
                var wb = context.RunningApp.Document.AsWorkbook();
                var regex = new Regex($"^{PublishNames.PublishPrefix}");
                var relevantNames = _ctrl.NameRangesManager.GetNamesByNameRegex(wb, regex);
                
                foreach (Microsoft.Office.Interop.Excel.Name name in relevantNames)
                {
                    try
                    {
                        if (!name.ContainsSheetName(sheetName) && !name.ContainsDeletedSheetName()) continue;
                        
                        var rangeName = name.Name;
                        if (rangeName.IsNullOrEmpty()) continue;

                        deletedRangeNames.Add(rangeName);
                        _ctrl.NameRangesManager.SafeDelete(wb,name);
                    }
                    catch (Exception e)
                    {
                        ExceptionUtils.LogExceptionError(e, $"HandleDeletedPublishItems could not delete named range = {name?.Name}");
                    }
                }
                
                return deletedRangeNames;
            }

            /// <summary>
            /// Draws borders first, then fill. The &amp;= form runs both steps even after a
            /// failure, and false from either makes the whole result false; a non-null snapshot
            /// receives the originals as each step runs.
            /// </summary>
            public bool HighlightPublishItem(Microsoft.Office.Interop.Excel.Range range, PublishItemFormatSnapshot snapshot)
            {
                var res = true;
                try
                {
                    res &= SetPublishItemBorders(range, snapshot);
                    res &= SetPublishItemFill(range, snapshot);
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, $"{nameof(HighlightPublishItem)}");
                    return false;
                }

                return res;
            }
            
            /// <summary>
            /// Recomputed on each use from the style hex value, falling back to the named colour,
            /// and converted by ColorTranslator.ToOle into the integer form Excel colour properties
            /// take. Drawing and detection both read these properties, so they compare values of
            /// the same form.
            /// </summary>
            private int AppliedFillPatternColor =>
                ColorTranslator.ToOle(_drawingUtils.GetColor(
                    PublishHighlightStyle.FillPatternColorHex,
                    Color.LightGray));
            
            private int AppliedBorderColor =>
                ColorTranslator.ToOle(_drawingUtils.GetColor(
                    PublishHighlightStyle.BorderColorHex,
                    Color.DarkBlue));

            private bool SetPublishItemFill(Microsoft.Office.Interop.Excel.Range range, PublishItemFormatSnapshot snapshot)
            {
                try
                {
                    if (snapshot != null)
                    {
                        // Originals are read before anything is overwritten; on a range whose
                        // cells differ they may come back null, which the removal path handles
                        // cell by cell.
                        snapshot.FillPattern = PublishHighlightStyle.TryGetInt(range.Interior.Pattern);
                        snapshot.FillPatternColor = PublishHighlightStyle.TryGetInt(range.Interior.PatternColor);
                    }

                    // Both values are set on the whole range, so every cell gets the same
                    // highlight fill.
                    range.Interior.PatternColor = AppliedFillPatternColor;
                    range.Interior.Pattern = XlPattern.xlPatternGray8;
                    return true;
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, $"{nameof(SetPublishItemFill)}");
                    return false;
                }
            }

            /// <summary>
            /// For each outer edge the current per-cell borders are recorded before the highlight
            /// border is drawn, so the snapshot holds the formatting from before the highlight.
            /// </summary>
            private bool SetPublishItemBorders(Microsoft.Office.Interop.Excel.Range range, PublishItemFormatSnapshot snapshot)
            {
                var res = true;
                foreach (var edge in PublishHighlightStyle.HighlightedEdges)
                {
                    if (snapshot != null)
                    {
                        snapshot.Borders.Add(RecordEdgeBorders(range, edge));
                    }

                    res &= SetPublishItemBorder(range.Borders[edge]);
                }

                return res;
            }

            /// <summary>
            /// Record the Border index and, per cell, the border of the band
            /// we are going to touch (LineStyle, Color, Weight).
            /// </summary>
            private static BorderFormatSnapshot RecordEdgeBorders(Microsoft.Office.Interop.Excel.Range range, XlBordersIndex edge)
            {
                var edgeSnapshot = new BorderFormatSnapshot { EdgeIndex = (int)edge };
                try
                {
                    // GetEdgeCells picks the first or last column or row, and its cells are
                    // recorded in enumeration order. RemovePublishItemBorder walks the same band
                    // in the same order and pairs by position, so the range must keep its shape
                    // between highlight and removal for each cell to get its own border back. A
                    // failure part way keeps the cells recorded so far.
                    foreach (Microsoft.Office.Interop.Excel.Range cell in GetEdgeCells(range, edge).Cells)
                    {
                        var border = cell.Borders[edge];
                        edgeSnapshot.Cells.Add(new CellBorderSnapshot
                        {
                            LineStyle = PublishHighlightStyle.TryGetInt(border.LineStyle),
                            Color = PublishHighlightStyle.TryGetInt(border.Color),
                            Weight = PublishHighlightStyle.TryGetInt(border.Weight)
                        });
                    }
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, $"{nameof(RecordEdgeBorders)}");
                }

                return edgeSnapshot;
            }

            /// <summary>
            /// IsAppliedBorder recognises the highlight by comparing with the PublishHighlightStyle
            /// constants, so a border is found again only while the values written here equal them.
            /// </summary>
            private bool SetPublishItemBorder(Border border)
            {
                try
                {
                    border.LineStyle = XlLineStyle.xlDashDot;
                    border.Color = AppliedBorderColor;
                    border.Weight = XlBorderWeight.xlThin;
                    return true;
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, $"{nameof(SetPublishItemBorder)}");
                    return false;
                }
            }

            /// <summary>
            /// Reverts borders, then fill, both steps running regardless of failure. With a null
            /// snapshot, borders lose their line and fills are reset from each cell's colour, but
            /// only where the highlight is still present.
            /// </summary>
            public bool RemoveHighlightFromPublishItem(Microsoft.Office.Interop.Excel.Range range, PublishItemFormatSnapshot snapshot)
            {
                var res = true;

                try
                {
                    res &= RemovePublishItemBorders(range, snapshot);
                    res &= RemovePublishItemFill(range, snapshot);

                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, $"{nameof(RemoveHighlightFromPublishItem)}");
                    return false;
                }

                return res;
            }

            /// <summary>
            /// Two paths. Fast path: a recorded pattern other than none, and the whole range still
            /// reporting the highlight fill as one value, restores pattern and colour on the range
            /// in one step. Otherwise each cell is checked on its own, cells the user refilled are
            /// skipped, and each still-highlighted cell gets the pattern GetFillRestorePattern
            /// picks, with the recorded colour.
            /// </summary>
            private bool RemovePublishItemFill(Microsoft.Office.Interop.Excel.Range range, PublishItemFormatSnapshot snapshot)
            {
                try
                {
                    // Revert the AddIn only when still in the applied state; if the
                    // user changed the fill to anything else, leave it untouched.
                    if (snapshot?.FillPattern != null &&
                        snapshot.FillPattern.Value != PublishHighlightStyle.FillPatternNone &&
                        PublishHighlightStyle.IsAppliedFill(
                            range.Interior.Pattern,
                            range.Interior.PatternColor,
                            AppliedFillPatternColor))
                    {
                        RestoreFill(range.Interior, snapshot.FillPattern.Value, snapshot.FillPatternColor);
                        return true;
                    }

                    foreach (Microsoft.Office.Interop.Excel.Range cell in range.Cells)
                    {
                        if (!PublishHighlightStyle.IsAppliedFill(
                                cell.Interior.Pattern,
                                cell.Interior.PatternColor,
                                AppliedFillPatternColor))
                        {
                            continue;
                        }

                        var restorePattern = PublishHighlightStyle.GetFillRestorePattern(
                            snapshot?.FillPattern, cell.Interior.ColorIndex);
                        RestoreFill(cell.Interior, restorePattern, snapshot?.FillPatternColor);
                    }

                    return true;
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, $"{nameof(RemovePublishItemFill)}");
                    return false;
                }
            }

            /// <summary>
            /// Restore a fill: ColorIndexAutomatic when there is no true pxColor
            /// (a theme color round-trips through ColorIndex, which does not
            /// reproduce it), otherwise the exact recorded PatternColor.
            /// </summary>
            private static void RestoreFill(Microsoft.Office.Interop.Excel.Interior interior, int pattern, int? patternColor)
            {
                if (patternColor.HasValue)
                {
                    interior.PatternColor = patternColor.Value;
                }
                else
                {
                    interior.PatternColorIndex = XlColorIndex.xlColorIndexAutomatic;
                }

                interior.Pattern = (XlPattern)pattern;
            }

            /// <summary>
            /// Looks up the recorded band for each edge by its numeric index; with no snapshot or
            /// no record for an edge, every still-highlighted cell on that edge loses its line.
            /// </summary>
            private bool RemovePublishItemBorders(Microsoft.Office.Interop.Excel.Range range, PublishItemFormatSnapshot snapshot)
            {
                var res = true;
                foreach (var edge in PublishHighlightStyle.HighlightedEdges)
                {
                    res &= RemovePublishItemBorder(range, edge, snapshot?.GetBorder((int)edge));
                }

                return res;
            }

            private bool RemovePublishItemBorder(Microsoft.Office.Interop.Excel.Range range, XlBordersIndex edge, BorderFormatSnapshot snapshot)
            {
                try
                {
                    var edgeCells = GetEdgeCells(range, edge);
                    var cellIndex = 0;
                    foreach (Microsoft.Office.Interop.Excel.Range cell in edgeCells.Cells)
                    {
                        // Position in the band is the key: the nth cell here is paired with the
                        // nth recorded cell. The index advances before the highlight check, so
                        // skipped cells do not shift the pairing.
                        var recorded = snapshot?.GetCell(cellIndex);
                        cellIndex++;

                        var border = cell.Borders[edge];
                        if (!PublishHighlightStyle.IsAppliedBorder(
                                border.LineStyle, border.Color, border.Weight, AppliedBorderColor))
                        {
                            continue;
                        }

                        RestoreBorder(border, recorded);
                    }

                    return true;
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, $"{nameof(RemovePublishItemBorder)}");
                    return false;
                }
            }

            /// <summary>
            /// A null record or a missing line style restores no line. Colour and weight are
            /// written only when a line is restored and only if they were recorded.
            /// </summary>
            private static void RestoreBorder(Border border, CellBorderSnapshot recorded)
            {
                var lineStyle = recorded?.LineStyle ?? PublishHighlightStyle.BorderLineStyleNone;
                border.LineStyle = (XlLineStyle)lineStyle;
                if (lineStyle == PublishHighlightStyle.BorderLineStyleNone) return;

                if (recorded?.Color.HasValue == true) border.Color = recorded.Color.Value;
                if (recorded?.Weight.HasValue == true) border.Weight = (XlBorderWeight)recorded.Weight.Value;
            }

            /// <summary>
            /// Returns the band of cells along an edge: first or last column for left and right,
            /// first or last row for top and bottom. For B2:C4 the right band is C2:C4 and the
            /// bottom band is B4:C4. Any other index falls back to the whole range.
            /// </summary>
            private static Microsoft.Office.Interop.Excel.Range GetEdgeCells(Microsoft.Office.Interop.Excel.Range range, XlBordersIndex edge)
            {
                switch (edge)
                {
                    case XlBordersIndex.xlEdgeLeft:
                        return range.Columns[1];
                    case XlBordersIndex.xlEdgeRight:
                        return range.Columns[range.Columns.Count];
                    case XlBordersIndex.xlEdgeTop:
                        return range.Rows[1];
                    case XlBordersIndex.xlEdgeBottom:
                        return range.Rows[range.Rows.Count];
                    default:
                        return range;
                }
            }
        }
    }
}
