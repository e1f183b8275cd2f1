/*
 * Connects the open workbook to a server-side filebox and submits new versions of it, coordinating
 * local saves, document custom properties, API uploads and UI refreshes. ConnectFile settles on a
 * local path, stamps GUID properties and asks the external app for filebox details. In sync mode
 * it then polls until the file is loaded; otherwise it hands off to CreateFileBox, which saves and
 * either creates a filebox or uploads to an existing one. SubmitFile validates the workbook,
 * rotates the version GUID, saves, uploads and, on failure, rolls the GUIDs back through
 * RestoreOnFailure. Init subscribes to save-as notifications so widget data is refreshed after a
 * rename.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Filebox;
using AddinInterfaces.Models.Widgets;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Date;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.Logging;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using SyncInterfaces.Helpers;
using SyncInterfaces.Models;
using AddinAPI;
using Talvezo.DotNet.Utils.Json;
using Microsoft.Office.Interop.Excel;

namespace AddinManagers.Managers
{
	/// <summary>
	/// Holds no state of its own beyond ControlObjects, so every collaborator (API, UI context,
	/// storage, alerts, events) is reached through that one object.
	/// </summary>
	public class FilesManager : IFilesManager
    {
		public ControlObjects ControlObjects { get; private set; }

		public FilesManager(ControlObjects controlObjects)
		{
			ControlObjects = controlObjects;
		}

		/// <summary>
		/// Each call adds another subscription, so the save-as handler would run once per call
		/// made.
		/// </summary>
		public void Init()
		{
            ControlObjects.GlobalEvents.FileSavedAs += GlobalEvents_FileSavedAs;
        }

        /// <summary>
        /// Does nothing when neither the new context nor the previous file name has widgets, since
        /// there is nothing to refresh.
        /// </summary>
        private void GlobalEvents_FileSavedAs(ICallContext contextSource, string prevFileName)
        {
	        if (!ControlObjects.WP.Widgets.For(contextSource).Any() && !ControlObjects.WP.Widgets.For(prevFileName).Any())
	        {
		        LogHelper.Info($"FileSavedAs {contextSource.File.FilePath}, prevName={prevFileName} -> ignored since no widgets.");
		        return;
	        }

	        // The posted work gets a clone marked as a save-as event rather than the source
	        // context, so the source context's AppEventSource is left unchanged.
	        ICallContext context = CallContext.CloneWithNewToken(contextSource);
            context.AppEventSource = ApplicationEvents.FileSaveAs;
            
            //No need to await on this since it can be on refresh.  
            ControlObjects.UI.SynchronizationContext.Post(async (state) =>
            {
	            try
	            {
		            if (state is ICallContext postContext)
		            {
			            LogHelper.Info($"Post -> FileSavedAs {postContext.File.FilePath}");
			            // ConfigureAwait(false) lets the refresh resume off the UI thread; the
			            // next await switches back to the UI synchronization context before the
			            // final log.
			            await ControlObjects.WP.RefreshSchemasAndData(postContext).ConfigureAwait(false);
			            await postContext.UI.SynchronizationContext;
			            LogHelper.Info($"END Post -> FileSavedAs {postContext.File.FilePath}");
		            }
	            }
	            catch (Exception ex)
	            {
		            ExceptionUtils.LogExceptionError(ex, "FileSavedAs");
	            }
            }, context);
        }  

		/// <summary>
		/// Returns false on a cancelled save-as dialog, a failed save, no filebox, an invalid
		/// sync-mode context or any exception (after alerting). In the non-sync path the result of
		/// CreateFileBox is not checked, so true is returned once that call completes.
		/// </summary>
		public async Task<bool> ConnectFile(ICallContext context, string password, AnalyticsData analytics)
		{
			try
			{
				// Captured before any rename so the save-as event can report the old name.
				var prevFileName = context.FilePath;
				// Item1 is the path to use and Item2 is true only when the user just picked a new
				// path because the file did not exist on disk.
				var saveAsStatus = GetSaveAsIfNeeded(context);
				var saveAsPath = saveAsStatus.Item1;
				var saveAsCreated = saveAsStatus.Item2;
				if (StringUtils.IsNullOrWhiteSpace(saveAsPath))
				{
					// user clicked cancel in save as
					LogHelper.Info("User pressed cancel on save as.");
					return false;
				}

				// For a new path, the server data entry and the app's file name are renamed first,
				// then the save-as event fires so the widget refresh sees the new name.
				if (saveAsCreated)
				{
					ControlObjects.WP.RenameServerData(context.FilePath, saveAsPath);
					context.RunningApp.UpdateFileName(saveAsPath);
					ControlObjects.GlobalEventsPublisher.RaiseFileSaveAs(context, prevFileName);
				}

				// Paired with EndOperation in the finally block, which runs on every exit from the
				// try, including the early false returns.
				await ControlObjects.WP.UiContext.BeginOperation(true, true, context.Cts).ConfigureAwait(false);
				await ControlObjects.WP.UiContext.SynchronizationContext;

				LogHelper.Info("Try connect file");

				bool isSyncConnect = IsSyncConnect();
				// Only the non-sync path stamps fresh master and version GUIDs here; sync mode
				// leaves the document properties as they are.
				if (!isSyncConnect)
				{
					context.RunningApp.SetCustomProperties(new Dictionary<string, string>()
					{
						{ "dr_document_master", Guid.NewGuid().ToString() },
						{ "dr_document", Guid.NewGuid().ToString() }
					});
				}
				
				// Storage is created in the document before any save below.
				ControlObjects.DataStorage.CreateStorage(context.RunningApp.Document);

				if (saveAsCreated)
				{
					LogHelper.Info($"New file needs to be created {saveAsPath}");
					// On save failure the user is alerted and false is returned; the finally block
					// still ends the UI operation.
					if (!context.RunningApp.SaveAs(context.FilePath))
					{
						ControlObjects.Alerts.ErrorMessage(ControlObjects.RM.GetString("SaveFailed"));
						return false;
					}
				}

				FileboxInfo fileboxInfo;

				// Both branches send a fresh GUID and the local path; they differ only in which
				// external API call creates the filebox.
				if (isSyncConnect)
				{
					fileboxInfo = await ControlObjects.ExternalAppAPI.CreateNewSyncFilebox(
						new ConnectFileModel(Guid.NewGuid().ToString()) { FilePath = context.File.LocalPath }, context.Cts.Token);
				}
				else
				{
					fileboxInfo = await ControlObjects.ExternalAppAPI.CreateNewFilebox(
						new ConnectFileModel(Guid.NewGuid().ToString()) { FilePath = context.File.LocalPath }, context.Cts.Token);
				}

				// A null or closed result is treated as nothing to connect, without an alert.
				if (fileboxInfo == null || fileboxInfo.IsClosed())
				{
					LogHelper.Info("Create file box -> got nothing.");
					return false;
				}

				LogHelper.Info($"Create file box UI, got {fileboxInfo.ContextId} as result id.");
				// In sync mode no upload is done here: after checking the context it only polls
				// via TryRefreshFilebox and returns true, skipping CreateFileBox.
				if (isSyncConnect)
				{
					if (!DownloadedFileDataHelper.IsValidContext(fileboxInfo))
					{
						LogHelper.Info("Have no files box in syncConnect. Ignore.");
						return false;
					}
					ControlObjects.WP.UiContext.SetLabelText(ControlObjects.RM.GetString("UploadingFile"));
					LogHelper.Info("Sync connect is true, need to try to refresh.");
					await TryRefreshFilebox(context);

					return true;
				}

				// Cycle values come from the filebox tags and scenario and are passed, with the
				// tags, to the before-submit event handlers.
				CycleValues cycleValues = await GetScenarioCycleTag(context, fileboxInfo.Tags, fileboxInfo.Scenario, ignoreNullValuesInJsonObj: true);
				LogHelper.Info($"Get scenario cycle values: {(cycleValues != null)}");

				ControlObjects.GlobalEventsPublisher.RaiseFileBeforeSubmit(context, fileboxInfo.TagsConfig, fileboxInfo.Tags, cycleValues);

				// A default (zero) ContextId means a new filebox is created with the tag config
				// and parent; otherwise a version is uploaded to the existing document, so config
				// and parent are passed as null.
				if (fileboxInfo.ContextId == default)
				{
					LogHelper.Info("Creating new filebox");
					await CreateFileBox(context, fileboxInfo.DocumentName, fileboxInfo.TagsConfig, fileboxInfo.Tags, 0, fileboxInfo.Parent, password, fileboxInfo.Scenario, fileboxInfo.UseType, analytics);
				}
				else
				{
					ControlObjects.WP.UiContext.SetLabelText(ControlObjects.RM.GetString("UploadingFile"));
					LogHelper.Info($"Connect to existing filebox {fileboxInfo.ContextId}");
					await CreateFileBox(context, fileboxInfo.DocumentName, null, fileboxInfo.Tags, fileboxInfo.ContextId, null, password, fileboxInfo.Scenario, fileboxInfo.UseType, analytics);
				}
			}
			catch (Exception ex)
			{
				// Any exception is shown to the user as its message text and the method reports
				// failure.
				ControlObjects.Alerts.ErrorMessage(ex.Message);
				return false;
			}
			finally
			{
				ControlObjects.WP.UiContext.EndOperation();
			}

			return true;
		}

		/// <summary>
		/// Passes existingDocument straight to CreateFileBox, so a value of 0 creates a new filebox
		/// instead of uploading to an existing one; useType is always null here.
		/// </summary>
		public async Task<bool> ConnectToExisting(ICallContext context, string documentName, int existingDocument, TagsValues tags, string password, string scenario, AnalyticsData analytics)
		{
			var result = await CreateFileBox(context, documentName, null, tags, existingDocument, null, password, scenario, null, analytics);
            return result;
		}

		/// <summary>
		/// Looks up the date tag among the given tags through the document's tag config and, only
		/// when date picker settings are stored in the document, sets the picker to that value read
		/// as a Unix timestamp. Errors are logged, not thrown, so a submit is never stopped by this
		/// step.
		/// </summary>
		protected void SyncDatePickerWithDate(ICallContext context, TagsValues tags)
		{
			try
			{
				var datePickerValueTag = context.File.Document?.tags_config.GetDateTagValue(tags);
				if (datePickerValueTag == null)
				{
					return;
				}

				var datePickerNameObject = ControlObjects.DataStorage.GetDatePickerSettings(context.RunningApp.Document);
				if (datePickerNameObject != null)
				{
					// try to set in date picker
					var dateTime = DateUtils.UnixTimestampToUtcDateTime(datePickerValueTag.value.ToLongOrZero());
					LogHelper.Info($"Sync date picker with date to {dateTime}");
					ControlObjects.DatePickerManager.SetDatePickerValue(context, dateTime);
				}
			}
			catch (Exception ex)
			{
				ExceptionUtils.LogExceptionError(ex, nameof(SyncDatePickerWithDate));
			}
		}

		/// <summary>
		/// The four locals below drive the finally block: needRevert decides whether GUIDs are
		/// rolled back, uploadSuccess tells the rollback whether the workbook was saved,
		/// prevGuidBackup keeps the pre-rotation previous GUID, and committed stops rollback once
		/// the server accepted a version.
		/// </summary>
		public async Task<bool> SubmitFile(ICallContext context, TagValuesResolver tagValuesResolver, int? currentVersionId, bool refreshAfterTagChange, string password, string scenario, AnalyticsData analytics, bool showInDashboard = true)
		{
			var needRevert = false;
			var uploadSuccess = false;
			var prevGuidBackup = string.Empty;
			var committed = false;
			try
			{
				LogHelper.Info("Start SubmitFile");

				// With no DynamicRangesData the result is null, which passes; only an explicit
				// false stops the submit.
				var shouldContinueOnDynamicRanges = ControlObjects.DynamicRangesData?.ValidateDynamicRangesBeforeSubmit(context);
				if (shouldContinueOnDynamicRanges == false)
				{
					return false;
				}

				if (!DeletedPublishItemsFromSheetsUserDecision(context))
				{
					return false;
				}

				if (StringUtils.IsNullOrWhiteSpace(context.RunningApp.File))
				{
					ControlObjects.Alerts.ErrorMessage(ControlObjects.RM.GetString("NoFilesOpened"));
					return false;
				}

				ControlObjects.WP.InitProperties(context.RunningApp);

				if (!ControlObjects.WP.IsVersioned(context.RunningApp.File))
				{
					ControlObjects.Alerts.ErrorMessage(ControlObjects.RM.GetString("FileNotVersioned"));
					return false;
				}

				// Defaults to the current version's tags; a resolver, when given, maps those tags
				// to the ones to submit.
				TagsValues newTags = context.File.DocumentVersion?.tags;

				if (tagValuesResolver != null)
				{
					newTags = tagValuesResolver(context.File.DocumentVersion?.tags);
				}

				ControlObjects.DataStorage.CreateStorage(context.RunningApp.Document);

				// The local handler is attached to FileAfterLoadDocument so the reload below
				// replaces the loaded version's tags with newTags; it is detached in finally so
				// later loads are not affected.
				if (refreshAfterTagChange)
				{
					SyncDatePickerWithDate(context, newTags);
					LogHelper.Info("Refreshing before submit.");
					void localTagsOverride(ICallContext cntx, bool success)
					{
						try
						{
							if (cntx.File.DocumentVersion != null)
							{
								LogHelper.Info("Overriding tags values.");
								cntx.File.DocumentVersion.tags = newTags;
							}
						}
						catch (Exception ex)
						{
							ExceptionUtils.LogExceptionError(ex, "localTagsOverride");
						}
					}

					try
					{
						ControlObjects.GlobalEvents.FileAfterLoadDocument += localTagsOverride;
						await ControlObjects.WP.RefreshSchemasAndData(context);
					}
					finally
					{
						ControlObjects.GlobalEvents.FileAfterLoadDocument -= localTagsOverride;
					}
				}

				// Example: with Prev=A and Current=B, UpdateFileProperties makes Prev=B and
				// Current a new GUID C; the backup keeps A so RestoreOnFailure can return to
				// Current=B and Prev=A.
				prevGuidBackup = context.File.PrevDocumentVersionGuid;
				UpdateFileProperties(context);

				ControlObjects.GlobalEventsPublisher.RaiseFileBeforeSubmit(context, context.File.Document?.tags_config, newTags, context.File.DocumentVersion?.CycleValues);
				// Turns on empty-data mode (when enabled) for the save; the finally block always
				// turns it off again.
				BeforeAfterSubmitSave(context, true);
				// A failed save sets needRevert with uploadSuccess still false, so
				// RestoreOnFailure resets the GUIDs without saving again.
				if (!context.RunningApp.Save())
				{
					ControlObjects.Alerts.ErrorMessage(ControlObjects.RM.GetString("SaveFailed"));
                    needRevert = true;
					return false;
				}
				// Marks that the local save succeeded; it is passed to RestoreOnFailure as
				// wasSaved.
				uploadSuccess = true;
				
				// When a copy is needed, the local path is deleted and rewritten with SaveCopyAs,
				// so the upload reads that copy.
				if (context.File.WorkbookCopyNeeded)
				{
					LogHelper.Info("Workbook copy is needed");
					FilesUtils.SafeDeleteFile(context.File.LocalPath);
					Workbook wb = context.RunningApp.Document.AsWorkbook();
					LogHelper.Info($"Saving as {context.File.LocalPath}");
					wb.SaveCopyAs(context.File.LocalPath);
				}

				// Uploads under the freshly rotated version GUID with the resolved tags.
				var (createDocumentResponse, multiParamResult) = await ControlObjects.API.UploadFile(context, context.File.LocalPath, context.File.DocumentId, context.File.DocumentVersionGuid, newTags,
					showInDashboard, currentVersionId, password, scenario, analytics, context.Cts.Token);
				
				// A missing response or a version id of zero or less counts as failure: the GUIDs
				// are reverted and a message chosen from the HTTP result is shown.
				if (createDocumentResponse == null || createDocumentResponse.GetSafeDocumentVersionId() <= 0)
				{
                    needRevert = true;
					UploadErrorMessage(multiParamResult);
					return false;
				}

				int documentVersionId = createDocumentResponse.GetSafeDocumentVersionId();
				// From here on the server holds the new version, so a later exception no longer
				// triggers a revert.
				committed = true;
				// Server data is reloaded only when the returned version id differs from the one
				// held locally.
				if (context.File.DocumentVersionId != documentVersionId)
				{
					await ControlObjects.WP.LoadFileDataFromServer(context);

					try
					{
						if (refreshAfterTagChange)
						{
							SyncDatePickerWithDate(context, createDocumentResponse.document_version?.tags);
						}
					}
					catch (Exception ex)
					{
						ExceptionUtils.LogExceptionError(ex, $"{nameof(SubmitFile)} > {nameof(SyncDatePickerWithDate)}");
					}

					LogHelper.Info($"New version created id={documentVersionId}");
					ControlObjects.GlobalEventsPublisher.RaiseAfterUpload(context);
				}
			}
			catch (Exception ex)
			{
				// An exception before commit reverts only if a previous GUID was backed up; an
				// exception before the backup was taken leaves it empty, so nothing is reverted.
				if (!committed && !StringUtils.IsNullOrWhiteSpace(prevGuidBackup))
				{
					needRevert = true;
				}
				ExceptionUtils.LogExceptionError(ex, "OnButtonCommit");
				return false;
			}
			finally
			{
				if (needRevert)
				{
					RestoreOnFailure(context, uploadSuccess, prevGuidBackup);
				}

				// Always runs so empty-data mode never stays on after a submit, whether it
				// succeeded or not.
				BeforeAfterSubmitSave(context, false);
			}

			LogHelper.Info("End SubmitFile");
			return true;
		}

		/// <summary>
		/// Returns true without asking when neither feature flag is on or no sheet has deleted
		/// publish items; otherwise shows a warning listing those sheet names and returns the
		/// user's choice.
		/// </summary>
		private bool DeletedPublishItemsFromSheetsUserDecision(ICallContext context)
		{
			var IsFeatureFlagPublishItems = this.ControlObjects.AddinManager.HasFeatureFlag("enable_connect_published_items") ||
				this.ControlObjects.AddinManager.HasFeatureFlag("enable_published_item_new_design");
			if (!IsFeatureFlagPublishItems)
				return true;

			var sheetsNameWithDeletedPublishItems = ControlObjects.PublishObjectData?.GetSheetNamesWithDeletedPublishItems(context);
			if (sheetsNameWithDeletedPublishItems == null || !sheetsNameWithDeletedPublishItems.Any())
				return true;

			var sBuilder = new StringBuilder(ControlObjects.RM.GetString("SubmitPublishItemsDeletedMessage"));
			sBuilder.AppendLine();
			foreach (var sheetName in sheetsNameWithDeletedPublishItems)
				sBuilder.AppendLine(sheetName);

			sBuilder.AppendLine(ControlObjects.RM.GetString("SureToContinueMessage"));

			return ControlObjects.Alerts.WarnMessage(sBuilder.ToString(), true);
		}

		/// <summary>
		/// Rotates the version GUIDs: the current one becomes previous and a new one is written to
		/// the dr_document property, then the current culture is stored in the document.
		/// </summary>
		private void UpdateFileProperties(ICallContext context)
		{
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

		/// <summary>
		/// Undoes UpdateFileProperties: the previous GUID becomes current again and the backup
		/// becomes previous. The workbook is re-saved only if it had been saved, so the file on
		/// disk carries the restored GUID; failures are logged, not thrown.
		/// </summary>
		private void RestoreOnFailure(ICallContext context, bool wasSaved, string prevGuidBackup)
		{
			LogHelper.Info("RestoreOnFailure " + context.FilePath);
			try
			{
				//restore prev guid since there is a version with the current indexes
				context.File.DocumentVersionGuid = context.File.PrevDocumentVersionGuid;
				context.File.PrevDocumentVersionGuid = prevGuidBackup;
				context.RunningApp.SetCustomProperties(new Dictionary<string, string>()
				{
					{"dr_document", context.File.DocumentVersionGuid},
				});
				//No need to revert since nothing was uploaded.
				if (!wasSaved)
				{
					return;
				}

				if (!context.RunningApp.Save())
				{
					LogHelper.Error("RestoreOnFailure failed to save " + context.FilePath);
				}
			}
			catch (Exception ex)
			{
				ExceptionUtils.LogExceptionError(ex, "RestoreOnFailure");
			}
		}

		/// <summary>
		/// Acts only when the document has no-data-on-submit enabled. It sets ReturnEmptyData,
		/// forces a recalculation and redraws new table widgets; each step has its own try/catch so
		/// a failed recalc does not skip the redraw.
		/// </summary>
		protected void BeforeAfterSubmitSave(ICallContext context, bool setZero)
		{
			if (!ControlObjects.DataStorage.IsNoDataOnSubmit(context.RunningApp.Document))
				return;

			LogHelper.Info("BeforeAfterSubmitSave - Submit with no data: enabled");
			LogHelper.Info("BeforeSubmitSave " + context.FilePath);
			ControlObjects.Functions.ReturnEmptyData = setZero;
			try
			{
				ControlObjects.WP.Widgets.For(context).ForceRecalc(context);
			}
			catch (Exception ex)
			{
				ExceptionUtils.LogExceptionError(ex, "BeforeSubmitSave");
			}

			try
			{
				Widgets newTableWidgets = ControlObjects.WP.Widgets.For(context).GetNewTableWidgetsByFileName(context.FilePath);
				ControlObjects.Draw.Redraw(context, newTableWidgets);
			}
			catch (Exception ex)
			{
				ExceptionUtils.LogExceptionError(ex, "BeforeSubmitSave");
			}
		}

		/// <summary>
		/// Waits three seconds, then retries up to 15 times at the DateUtils.Seconds3 period until
		/// the file has a valid document version. A cancelled token sets ended, which makes
		/// retryCallback stop further attempts.
		/// </summary>
		protected async Task TryRefreshFilebox(ICallContext context)
		{
			var ended = false;
			await Task.Delay(3000); // give time for app to sync and upload
			// Runs on the thread pool because each attempt blocks on HandleDocumentOpen through
			// .Result and the retry loop waits between attempts.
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

						var handledOpen = ControlObjects.WP.HandleDocumentOpen(context, null).Result;
						var needRefresh = context.File.IsValidDocumentVersion();
						LogHelper.Info($"TryRefreshFilebox -> result {needRefresh}");
						return needRefresh;
					}
					catch (Exception ex)
					{
						ExceptionUtils.LogExceptionError(ex, "Polling -> try to refresh sync connected file.");
					}

					return false;
				}, 
				period: DateUtils.Seconds3, 
				maxRetries: 15, 
				retryCallback: (idx) => !ended);
			});
		}

		/// <summary>
		/// Returns false when no file is open, the save fails, the server returns no valid version,
		/// or an exception is caught; each attempt writes new document and version GUIDs, even when
		/// uploading to an existing document.
		/// </summary>
		protected async Task<bool> CreateFileBox(ICallContext context, string documentName, TagConfs tagConfigs, TagsValues tagValues, int existingDocumentId, int? parent, 
			string password, string scenario, string useType, AnalyticsData analytics)
		{
			try
			{
				if (StringUtils.IsNullOrWhiteSpace(context.RunningApp.File))
				{
					ControlObjects.Alerts.ErrorMessage(ControlObjects.RM.GetString("NoFilesOpened"));
					return false;
				}

				ControlObjects.WP.InitProperties(context.RunningApp);

				// The server data entry is created if missing, and both GUIDs are written to the
				// document properties before saving so the uploaded file carries them.
				var excelData = ControlObjects.WP.GetOrCreateServerData(context.RunningApp.File);
				excelData.DocumentGuid = Guid.NewGuid().ToString();
				excelData.DocumentVersionGuid = Guid.NewGuid().ToString();
				context.RunningApp.SetCustomProperties(new Dictionary<string, string>()
				{
					{"dr_document_master", excelData.DocumentGuid},
					{"dr_document", excelData.DocumentVersionGuid}
				});
				ControlObjects.DataStorage.SetLocalCulture(context.RunningApp.Document, CultureInfo.CurrentCulture);

				if (!context.RunningApp.Save())
				{
					ControlObjects.Alerts.ErrorMessage(ControlObjects.RM.GetString("SaveFailed"));
					return false;
				}
				
				(CreateDocumentResponse, MultiParamResultHttp) createDocumentResult;
				// Zero means a new filebox; the date picker is synced only on this path.
				if (existingDocumentId == 0)
				{
					SyncDatePickerWithDate(context, tagValues);
					createDocumentResult = await ControlObjects.API.CreateFileBox(context.File.LocalPath, excelData.DocumentVersionGuid, documentName, 
						tagConfigs, tagValues, true, parent, password, scenario, useType, analytics, context.Cts.Token);
				}
				else
				{
					createDocumentResult = await ControlObjects.API.UploadFile(context, context.File.LocalPath, existingDocumentId, excelData.DocumentVersionGuid,
						tagValues, true, null, password, scenario, analytics, context.Cts.Token);
				}

				// A version id of zero or less means failure. The method returns false in that
				// case and after a caught exception, as it does from the early checks.
				if (createDocumentResult.Item1.GetSafeDocumentVersionId() > 0)
				{
					// On success the tags are initialised before the response is loaded into the
					// server data entry, and the after-upload event fires.
					createDocumentResult.Item1.InitTags();
					excelData.LoadFromDocumentResponse(createDocumentResult.Item1);
					LogHelper.Info($"New version created id={createDocumentResult.Item1.GetSafeDocumentVersionId()}, docId={createDocumentResult.Item1.GetSafeDocumentId()}");
					ControlObjects.GlobalEventsPublisher.RaiseAfterUpload(context);
				}
				else
				{
					UploadErrorMessage(createDocumentResult.Item2);
					return false;
				}
			}
			catch (Exception ex)
			{
				ExceptionUtils.LogExceptionError(ex, "CreateFileBox");
				return false;
			}

			return true;
		}

		/// <summary>
		/// True only when config exists, grants auto-save-version mode and does not grant manual
		/// mode; if both are granted, manual wins and this returns false.
		/// </summary>
		public bool IsSyncConnect()
		{
			var config = AddinUtils.GetConfig();
			return config != null && config.HasPermission("ribbon_auto_save_version_mode") && !config.HasPermission("ribbon_manual_save_version_mode");
		}

		/// <summary>
		/// An existing local file is used as is; otherwise the user is prompted, and any non-string
		/// result, such as the boolean a cancelled dialog gives, yields (null, false).
		/// </summary>
		private (string, bool) GetSaveAsIfNeeded(ICallContext context)
		{
			var path = context.File.LocalPath;
			if (File.Exists(path))
			{
				return (path, false);
			}

			var saveAsRes = context.RunningApp.GetSaveAsFilename(path);
			if (saveAsRes is string)
			{
				var saveAs = saveAsRes.ToString();
				return (saveAs, true);
			}

			return (null, false);
		}
		
		/// <summary>
		/// Chooses the alert text from the HTTP code: 405 gets the blocked-dimension-tag message,
		/// the non-standard codes 524 and 520 get their own messages, and anything else gets the
		/// generic one. The server's user message is only logged, not shown.
		/// </summary>
		private void UploadErrorMessage(MultiParamResultHttp multiParamResult)
		{
			var userErrorMessage = multiParamResult.TryGetUserErrorMessage();
			string validationError;
			if (System.Net.HttpStatusCode.MethodNotAllowed == multiParamResult.HttpCode)
				validationError = ControlObjects.RM.GetString("ErrorUploadingFileDimensionTagIsBlocked");
			//https://api.cloudflare.com/#getting-started-status-codes
			else if ((System.Net.HttpStatusCode)524 == multiParamResult.HttpCode)
				validationError = ControlObjects.RM.GetString("ErrorUploading524");
			else if ((System.Net.HttpStatusCode)520 == multiParamResult.HttpCode)
				validationError = ControlObjects.RM.GetString("ErrorUploading520");
			else
				validationError = ControlObjects.RM.GetString("ErrorUploadingFile");			

			LogHelper.Error(GetType().Name + ".UploadErrorMessage - uploading error response=" + userErrorMessage + " error=" + validationError);
			ControlObjects.Alerts.ErrorMessage(validationError);
		}
		
		/// <summary>
		/// Serializes the tags (skipping nulls by default) together with the scenario into one
		/// request and returns the server's cycle values as is.
		/// </summary>
		private async Task<CycleValues> GetScenarioCycleTag(ICallContext context, TagsValues tagsValues, string scenario, bool ignoreNullValuesInJsonObj = true)
		{
			var tagCyclesBody = new CycleTagRequest
			{
				Tags = tagsValues.Serialize(ignoreNullValuesInJsonObj),
				Scenario = scenario
			};
			var result = await ControlObjects.API.GetScenarioCycleTags(context, tagCyclesBody);
			return result;
		}
	}
}
