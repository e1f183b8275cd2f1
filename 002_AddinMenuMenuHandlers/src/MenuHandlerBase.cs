/*
 * Base class for the add-in's ribbon menu handlers in Excel, with the shared defaults and helpers
 * that concrete handlers build on. It answers ribbon queries (enabled, visible, tooltip) from
 * file, login, protection, loading and role state. BeforeDo runs checks before an action, and the
 * helpers find widgets under the selection, show folder, widget and password dialogs, and drive
 * the connect and submit flows. Most members read the Ctrl, AddinManager and RangeUserSelection
 * properties, which must be assigned from outside or copied with InitPropertiesFromOtherHandler
 * before use. The connect and submit flows mark the workbook's password as set when they succeed,
 * and ExtractUserPassword reads that mark so the user is not asked for the password again.
 */
#pragma warning disable 1591
using AddinAPI.RunningAppContexts;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using AddinUI;
using Talvezo.DotNet.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using SyncInterfaces.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinAPI.Password;

namespace AddinMenu.MenuHandlers
{
    public abstract class MenuHandlerBase : IMenuHandler, IFileSubmitHandler
    {
        /// <summary>
        /// Index passed to Application.FileDialog to request the Office folder-picker dialog rather
        /// than a file dialog.
        /// </summary>
        private const int MsoFileDialogFolderPicker = 4;
        internal const string FolderPickerTitle = "Select Folder";

        /// <summary>
        /// Returns the chosen folder path, or an empty string when the user dismisses the dialog.
        /// The dialog and its SelectedItems collection are released in nested finally blocks, so
        /// both COM references are freed even when reading the selection throws.
        /// </summary>
        internal static string PickFolder(dynamic app, string initialDirectory)
        {
            dynamic dialog = app.FileDialog[MsoFileDialogFolderPicker];
            try
            {
                dialog.Title = FolderPickerTitle;
                if (!initialDirectory.IsNullOrWhiteSpace())
                {
                    // Any trailing backslashes are trimmed and exactly one is added, so the dialog
                    // opens inside the folder. For example, "C:\\Data\\\\" and "C:\\Data" both
                    // become "C:\\Data\\".
                    dialog.InitialFileName = initialDirectory.TrimEnd('\\') + "\\";
                }

                // Office's FileDialog.Show returns -1 only when the action button was pressed; any
                // other value is a cancel, which is reported as an empty string.
                if (dialog.Show() != -1)
                {
                    return string.Empty;
                }

                dynamic selectedItems = dialog.SelectedItems;
                try
                {
                    // The collection is 1-based, and a folder picker yields one item, so index 1
                    // is the picked folder.
                    return (string)selectedItems.Item(1);
                }
                finally
                {
                    ReleaseIfComObject(selectedItems);
                }
            }
            finally
            {
                ReleaseIfComObject(dialog);
            }
        }

        /// <summary>
        /// Non-COM objects and null are ignored, so this can be called on any dynamic value
        /// returned from the dialog.
        /// </summary>
        private static void ReleaseIfComObject(object comObject)
        {
            if (comObject != null && System.Runtime.InteropServices.Marshal.IsComObject(comObject))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
            }
        }

        /// <summary>
        /// Groups the source column and filter value with the two target columns that receive
        /// values and percentage variants.
        /// </summary>
        public class FilterTargetColumns
        {
            public Range SourceColumn { get; set; }
            public string FilterValue { get; set; }
            public Range TargetValsColumn { get; set; }
            public Range TargetPercVariantColumn { get; set; }
        }


        public virtual void AfterDo(ICallContext context)
        {
        }

        public virtual Task OnCheckBoxDo(ICallContext context, bool val) => null;

        public virtual bool GetCheckBoxPressed(ICallContext context) => false;

        protected virtual AnalyticsData Analytics(ICallContext context) => context?.Param as AnalyticsData;

        protected virtual void SendTrackAnalytics(ICallContext context, string action) =>
                Ctrl.API.SendTrackAnalytics(new AnalyticsDataExcel(action, context), context.Cts.Token);

        /// <summary>
        /// Copies the references to the controller, add-in manager and selection helper, so a
        /// handler built inside another handler uses the same instances without separate setup.
        /// </summary>
        public void InitPropertiesFromOtherHandler(MenuHandlerBase otherHandler)
        {
            Ctrl = otherHandler.Ctrl;
            AddinManager = otherHandler.AddinManager;
            RangeUserSelection = otherHandler.RangeUserSelection;
        }

        public virtual bool IsLoggedOutVisible(ICallContext context) => false;

        public virtual bool LockUI => true;

        public virtual bool DoValidateCalculationMode => false;

        public virtual void Init()
        {
        }

        public virtual void End()
        {
        }

        /// <summary>
        /// Enabled only when IsValidFileAndNotLoading succeeds; see that method for the combined
        /// file, login, protection and busy checks.
        /// </summary>
        public virtual bool IsEnabled(ICallContext context) => IsValidFileAndNotLoading(context).Result;

        public virtual string GetToolTip(ICallContext context)
        {
            // CSV workbooks get an explanatory tooltip; every other file gets an empty tooltip
            // from this default.
            if (ExcelUtils.IsCsvFile(context.FilePath))
            {
                return Ctrl.RM.GetString("CSVFileNotSupportedTooltip");
            }

            return "";
        }

        public IAddinManager AddinManager { get; set; }
        public ControlObjects Ctrl { get; set; }
        public IRangeUserSelection RangeUserSelection { get; set; }

        public abstract Task Do(ICallContext context);

        public abstract System.Drawing.Bitmap GetBitmap(ICallContext context);

        public abstract string GetLabel(ICallContext context);

        protected void InvalidateRibbon()
        {
            Ctrl.UI.InvalidateRibbon();
        }

        protected virtual string OpenerExe => "EXCEL.EXE";

        /// <summary>
        /// Returns false only when the check is on, Excel is not in automatic calculation and the
        /// user cancels the prompt. On OK, calculation is switched to automatic and the last
        /// performance summary's refresh data, if any, is passed along; the ribbon is refreshed on
        /// cancel so its controls show current state.
        /// </summary>
        protected virtual bool ValidateCalculationMode(ICallContext context)
        {
            if (DoValidateCalculationMode)
            {
                if (Ctrl.WP.IsAutoCalculateMode(context) == false)
                {
                    if (MessageBox.Show(Ctrl.RM.GetString("ExcelCalculationsSetToAuto"), Ctrl.RM.GetString("AppTitle"), MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) == DialogResult.Cancel)
                    {
                        Ctrl.UI.InvalidateRibbon();
                        return false;
                    }
                    Ctrl.CalculationModeSwitcher.SwitchToAutomaticMode(context, Ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh);
                }
            }
            return true;
        }

        /// <summary>
        /// Needs a running app, a non-blank file identifier and a local path that exists on disk.
        /// Any exception, such as a null File, is logged and read as an invalid file.
        /// </summary>
        protected virtual bool IsValidFile(ICallContext context)
        {
            try
            {                
                bool res = (context.RunningApp != null
                    && !context.RunningApp.File.IsNullOrWhiteSpace() 
                    && System.IO.File.Exists(context.File.LocalPath));                
                return res;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(IsValidFile), null);
            }
            return false;
        }

        /// <summary>
        /// Same as IsValidFile but without the disk check, so a workbook whose local file does not
        /// exist still counts when the running app reports a file.
        /// </summary>
        protected bool IsNonBlankFile(ICallContext context)
        {
            try
            {
                bool res = (context.RunningApp != null
                    && !context.RunningApp.File.IsNullOrWhiteSpace());
                return res;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(IsNonBlankFile), null);
            }
            return false;
        }

        /// <summary>
        /// All four checks run before any decision so the reason string always lists every flag.
        /// Example: a valid, logged-in, unprotected file while a file is loading gives false with
        /// "isRunningOrLoading : True" in the reason. Invalid file, no login or workbook protection
        /// fail before the busy and UI-lock checks are looked at; an exception fails with the
        /// exception message as the reason.
        /// </summary>
        protected ValidationResult IsValidFileAndNotLoading(ICallContext context)
        {
            string reason = string.Empty;
            try
            {
                bool isValidFile = IsValidFile(context);
                bool isLoggedIn = Ctrl.WP.IsLoggedIn();
                bool isWorkbookProtected = IsWorkbookProtected(context);
                bool isRunningOrLoading = IsRunningOrLoading(context);
                reason = $"isValidFile : {isValidFile}, isLoggedIn : {isLoggedIn}, isWorkbookProtected : {isWorkbookProtected}, isRunningOrLoading : {isRunningOrLoading}, isUiLocked: {AddinManager.LockUI}";
                if (!isValidFile || !isLoggedIn || isWorkbookProtected)
                {
                    return new ValidationResult(false, reason);
                }
                return new ValidationResult(!isRunningOrLoading && !AddinManager.LockUI, reason);                
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(IsValidFileAndNotLoading), null);
                reason = ex.Message;
            }
            
            return new ValidationResult(false, reason);
        }

        protected bool IsCurrentSheetProtected(ICallContext context)
        {
            try
            {                
                // Protection status comes from the active sheet; errors read as unprotected.
                return context.RunningApp.Sh.AsWorksheet().TryGetIsProtected();
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(IsCurrentSheetProtected), null);
            }

            return false;
        }

        protected bool IsCurrentFileVersioned(ICallContext callContext)
        {
            return IsWorkbookConnectedToFilebox(callContext);
        }

        /// <summary>
        /// A null context or a missing file reports false; only an exception thrown by the
        /// versioning query returns the caller's onErrorDefault.
        /// </summary>
        protected bool IsWorkbookConnectedToFilebox(ICallContext callContext , bool onErrorDefault = false)
        {
            try
            {
                if (callContext == null || callContext.RunningApp?.File == null)
                {
                    return false;
                }

                return Ctrl.WP.IsVersioned(callContext.RunningApp.File);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(IsWorkbookConnectedToFilebox), null);
            }

            return onErrorDefault;
        }

        /// <summary>
        /// Unlike IsWorkbookConnectedToFilebox, this also requires the file to exist on disk, and
        /// errors always give false.
        /// </summary>
        protected bool IsCurrentFileValidAndVersioned(ICallContext callContext)
        {
            try
            {
                if (!IsValidFile(callContext))
                {
                    return false;
                }

                return Ctrl.WP.IsVersioned(callContext.RunningApp.File);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(IsCurrentFileValidAndVersioned), null);
            }

            return false;
        }

        public bool IsActiveFileLocationBased(ICallContext callContext)
        {
            if (callContext.File == null)
            {
                return false;
            }

            return callContext.File.IsDocumentLocationBased;
        }

        /// <summary>
        /// Reads the locked flag of the file's document record; no document or an error both count
        /// as unlocked.
        /// </summary>
        protected bool IsDocumentLocked(ICallContext callContext)
        {
            try
            {
                if (callContext.File?.Document != null)
                {
                    return callContext.File.Document.locked;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(IsWorkbookProtected), null);
            }

            return false;
        }

        /// <summary>
        /// Checks workbook-level protection, not sheet protection; a missing document or a COM
        /// error reads as unprotected.
        /// </summary>
        protected bool IsWorkbookProtected(ICallContext callContext)
        {
            try
            {
                if (callContext.RunningApp?.Document != null)
                {
                    return callContext.RunningApp.Document.AsWorkbook().IsProtected();
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(IsWorkbookProtected), null);
            }

            return false;
        }

        protected bool IsCurrentVersionedAndLocationBased(ICallContext callContext)
        {
            try
            {
                if (callContext.RunningApp == null)
                {
                    return false;
                }

                return Ctrl.WP.IsVersionedAndLocationBased(callContext.RunningApp.File);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(IsCurrentVersionedAndLocationBased), null);
            }

            return false;
        }

        /// <summary>
        /// A range counts as an analysis range when it has a name containing the analysis marker,
        /// compared case-insensitively. Ranges without a name, or whose Name access throws, give
        /// false.
        /// </summary>
        protected bool IsAnalysisRange(Range range)
        {
            try
            {
                if (range.Name != null && StringUtils.ContainsNoCase(range.Name.Name, ExcelExtensions.Analysis._dr_analysis))
                {
                    return true;
                }                
            }
            catch
            {                
            }

            return false;
        }

        /// <summary>
        /// Looks at the column offset by offset from column; if that column already carries an
        /// analysis name it is reused. Otherwise a new column is inserted at column.Column +
        /// insertOffset and named with namedRange. Example: for column C (3) with insertOffset 1,
        /// column D is inserted, the old D shifts right, and the new entire column D is returned.
        /// </summary>
        protected Range AddAnalysisColumnIfNeeded(Workbook wb, Worksheet sh, Range column, string namedRange, int offset, int insertOffset)
        {
            bool notFound = true;
            try
            {
                // If this lookup throws, notFound stays true and the code below inserts a new
                // column, so an error leads to insertion rather than reuse.
                var range = (Range)column.Offset[0, offset];
                notFound = !(IsAnalysisRange(range));
                if (!notFound)
                {
                    LogHelper.Info($"Found a named range for column={column.Column} name={range.Name.Name}");
                    return range;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(AddAnalysisColumnIfNeeded), null);
            }

            if (notFound)
            {
                var col = column.Column + insertOffset;
                // Insert shifts existing columns right, so column references the caller held to
                // the right of col now point one column to the left of their old data.
                sh.Columns[col].Insert();
                Ctrl.NameRangesManager.SetCellByNamedRange(wb, sh, namedRange, (Range)sh.Columns[col].EntireColumn);
                return (Range)sh.Columns[col].EntireColumn;
            }

            return null;
        }

        protected WidgetWrap GetFirstWidgetUnderSelection(ICallContext context, bool includeMetrics = false)
        {
            var widgetsWrap = GetWidgetsUnderSelection(context, includeMetrics);
            // Null when the list is null or empty, otherwise its first item: for a null list,
            // !null is null and ?? gives true; for an empty list, !Any() is true.
            return !widgetsWrap?.Any()??true? null : widgetsWrap[0];
        }

        /// <summary>
        /// Only the part of the selection inside the sheet's used range is searched, and up to 10
        /// widgets are requested. No selection, or no widgets found, returns null instead of an
        /// empty list; the no-widget case is logged with the address.
        /// </summary>
        protected List<WidgetWrap> GetWidgetsUnderSelection(ICallContext context, bool includeMetrics=false)
        {
            var selection = context.RunningApp.App.AsExcelApp().SelectionIntersectWithUsedRange();
            if(selection.IsNullOrEmpty())
            {
                return null;
            }
            var drillInfo = Ctrl.AddinTasks.GetCurrentWidgets(context.FilePath, selection, 10, includeMetrics);
            if (drillInfo.WidgetsWrap.IsNullOrEmpty())
            {
                LogHelper.Warn($"No widget found for {selection.TryGetAddress()}.");
                return null;
            }

            return drillInfo.WidgetsWrap;
        }

        protected string GetDir(ICallContext context)
        {
            // The folder picker starts in the directory that holds the current workbook's local
            // file.
            return PickFolder(context.RunningApp.App, System.IO.Path.GetDirectoryName(context.File.LocalPath));
        }

        protected Widget GetWidgetFromDialog(ICallContext context, Widgets currentWidgets,
            bool showFormulas, WidgetSelector.WidgetSelectorMode mode = WidgetSelector.WidgetSelectorMode.all)
        {
            // The selector is modal over the add-in's active window and is disposed after closing;
            // only an OK result returns a widget, any other close returns null.
            using (WidgetSelector dlg = new WidgetSelector {
                ControlObjects = Ctrl,
                Context = context,
                FilePath = context.RunningApp.File,
                CurrentWidgets = currentWidgets,
                ShowFormulaPreview = showFormulas,
                Mode = mode,
            })
            {
                var ret = dlg.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window());
                if (ret == DialogResult.OK)
                {
                    return dlg.Result;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first widget found in cells, looking at up to max of them and without
        /// metrics, or null when none are found.
        /// </summary>
        protected Widget GetCurrentWidgetOrNull(string file, Range cells, int max = 10)
        {
            var drillInfo = Ctrl.AddinTasks.GetCurrentWidgets(file, cells, max, false);
            return (drillInfo.WidgetsWrap.IsNullOrEmpty()) ? null : drillInfo.WidgetsWrap[0].Widget;
        }

        public virtual bool IsVisible(ICallContext context) => true;

        protected bool IsCurrentFileVersionedAndNotLoading(ICallContext context)
        {
            // Requires a valid, versioned file with the add-in UI unlocked and no file load in
            // progress for this context.
            return IsCurrentFileValidAndVersioned(context) && !AddinManager.LockUI && !Ctrl.WP.IsFileLoading(context);
        }

        protected bool IsRunningOrLoading(ICallContext context, bool onErrorDefault = false)
        {
            try
            {
                // Busy means either an add-in operation is running or this file is loading; if
                // either query throws, the caller's onErrorDefault is returned.
                return Ctrl.UI.IsRunningOperation || Ctrl.WP.IsFileLoading(context);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(IsRunningOrLoading), null);
            }

            return onErrorDefault;
        }

        /// <summary>
        /// Order matters: the calculation-mode prompt comes first, then the edit-mode check, and
        /// only when both pass are the workbook's date-tag filter and save-payload settings copied
        /// into CallParams. A failure while reading either setting is logged and does not stop the
        /// action; the affected CallParams value is simply not set here.
        /// </summary>
        public virtual bool BeforeDo(ICallContext context)
        {
            if (EnableManualCalsMessage)
            {
                if (ValidateCalculationMode(context) == false)
                {
                    return false;
                }
            }

            if (EnableStopEditingMessage)
            {
                if (IsInEditMode(context))
                {
                    return false;
                }
            }

            try
            {
                context.CallParams.UseDateTagAsTableFilter = Ctrl.DataStorage.IsDateTagTableFilter(context.RunningApp.Document);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "BeforeDo->IsDateTagTableFilter", null);
            }

            try
            {
                context.CallParams.SaveDataPayload = Ctrl.DataStorage.IsSaveDataPayload(context.RunningApp.Document);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "BeforeDo->IsSaveDataPayload", null);
            }

            return true;
        }
        protected virtual bool EnableStopEditingMessage { get; } = true;
        protected virtual bool EnableManualCalsMessage { get; } = true;

        /// <summary>
        /// Excel rejects setting Interactive while a cell is being edited, so toggling it off and
        /// on is used as the test: a throw shows the stop-editing warning and returns true. When
        /// Interactive is already false, no test is done and false is returned.
        /// </summary>
        protected virtual bool IsInEditMode(ICallContext context)
        {
            var app = context.RunningApp.App.AsExcelApp();
            if (app.Interactive)
            {
                try
                {
                    app.Interactive = false;
                    app.Interactive = true;
                }
                catch (Exception)
                {
                    Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("StopEditCellWarn"));
                    return true;
                }
            }

            return false;
        }

        protected virtual bool IsMultipleSheetsSelected(ICallContext context)
        {
            try
            {
                // More than one selected sheet means a grouped selection; errors read as a single
                // sheet.
                return context.RunningApp.App.AsExcelApp().ActiveWindow.SelectedSheets.Count > 1;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(IsMultipleSheetsSelected), null);
            }

            return false;
        }

        /// <summary>
        /// Runs on the UI synchronization context so the password prompt and workbook access happen
        /// there. The file-manager call continues off-context, and the second await returns to the
        /// UI context before the document is touched. Cancelling the password prompt returns false
        /// without connecting; on success the workbook is marked as having its password set.
        /// </summary>
        protected async Task<bool> ConnectFile(ICallContext context, AnalyticsData analytics)
        {
            try
            {
                await context.UI.SynchronizationContext;
                string password = null;
                if (HasPassword(context))
                {
                    if (!GetPassword(context, out password))
                    {
                        return false;
                    }
                }

                // A null password is passed through when the workbook has no password.
                bool isSucceded = await Ctrl.FilesManager.ConnectFile(context, password, analytics).ConfigureAwait(false);
                await context.UI.SynchronizationContext;
                if (isSucceded)
                {
                    Ctrl.DataStorage.SetIsWorkbookPasswordSet(context.RunningApp.Document, true);
                }
                return isSucceded;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "MenuHandlerBase->ConnectFile", null);
            }

            return false;
        }

        /// <summary>
        /// Follows the same sequence as ConnectFile, but links the workbook to an existing
        /// document, passing along the given document name, tags and scenario.
        /// </summary>
        protected async Task<bool> ConnectToExisting(ICallContext context, string documentName, int existingDocument,
            TagsValues tags, string scenario, AnalyticsData analytics)
        {
            try
            {
                await context.UI.SynchronizationContext;
                string password = null;
                if (HasPassword(context))
                {
                    if (!GetPassword(context, out password))
                    {
                        return false;
                    }
                }
                bool res = await Ctrl.FilesManager.ConnectToExisting(context, documentName, existingDocument, tags, password, scenario, analytics).ConfigureAwait(false);
                await context.UI.SynchronizationContext;
                if (res)
                {
                    Ctrl.DataStorage.SetIsWorkbookPasswordSet(context.RunningApp.Document, true);
                }
                return res;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "MenuHandlerBase->ConnectToExisting", null);
            }

            return false;
        }

        /// <summary>
        /// Shows the password dialog; any result other than OK returns false with a null password,
        /// so callers treat that as a cancelled action.
        /// </summary>
        protected bool GetPassword(ICallContext context, out string password)
        {
            password = null;

            using (var dlg = new PasswordInput { Context = context, ControlObjects = Ctrl })
            {
                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    LogHelper.Info("User cancelled password dialog.");
                    return false;
                }

                password = dlg.ReturnPassword;
            }

            return true;
        }

        /// <summary>
        /// Only Excel running-app contexts are checked, and errors are logged as warnings and read
        /// as no password.
        /// </summary>
        protected bool HasPassword(ICallContext context)
        {
            try
            {
                return (context.RunningApp is ExcelAppContextArgs) &&
                       context.RunningApp.Document.AsWorkbook().HasPassword;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, nameof(HasPassword), null);
            }

            return false;
        }

        /// <summary>
        /// The Office.js organization policy is checked before anything else and returns a failure
        /// with its own reason without sending analytics. If no password is passed,
        /// ExtractUserPassword may prompt once; a cancelled prompt leaves the password null and the
        /// submit still runs. Exceptions become an Unhandled failure with no message, and a
        /// successful result is tested by its conversion to bool and marks the workbook password as
        /// set.
        /// </summary>
        public async Task<SubmitFileResult> SubmitFile(ICallContext context, TagValuesResolver tagValuesResolver = null,
            int? currentVersionId = null, bool refreshAfterTagChange = false, AnalyticsData analytics = null, bool showInDashboard = true, string password=null, bool skipWidgets = false)
        {
            if (SyncInterfaces.Helpers.OfficeJsOrgPolicy.BlocksComAddin(Ctrl.AppContext?.ConfigSettings))
            {
                return SubmitFileResult.Fail(SubmitFailureReason.OfficeJsOrgPolicy,
                    Ctrl.RM.GetString("ErrorUploadingOfficeJsOrg"));
            }

            try
            {
                Ctrl.API.SendTrackAnalytics(analytics, context.Cts.Token);
                await context.UI.SynchronizationContext;
                if (password.IsNullOrWhiteSpace())
                {
                    // We dont have any optional dialog when in upload flow, so we wont show invalid password error, and will simply fail file upload.
                    password = ExtractUserPassword(context);
                }
                var res = await Ctrl.FilesManager.SubmitFile(context, tagValuesResolver, 
                    currentVersionId, 
                    refreshAfterTagChange, 
                    password, 
                    context.File?.Document?.Scenario, 
                    analytics, 
                    showInDashboard,
                    skipWidgets).ConfigureAwait(false);
                await context.UI.SynchronizationContext;
                if (res)
                {
                    Ctrl.DataStorage.SetIsWorkbookPasswordSet(context.RunningApp.Document, true);
                }

                return res;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "MenuHandlerBase->SubmitFile", null);
            }

            return SubmitFileResult.Fail(SubmitFailureReason.Unhandled, null);
        }

        /// <summary>
        /// Prompts only when the workbook has a password and storage does not yet mark it as set;
        /// in every other case, and on a cancelled prompt, it returns null. The mark is written by
        /// the connect and submit flows on success, so later submits skip the prompt.
        /// </summary>
        public string ExtractUserPassword(ICallContext context)
        {
            if (HasPassword(context))
            {
                if (!Ctrl.DataStorage.IsWorkbookPasswordSet(context.RunningApp.Document))
                {
                    LogHelper.Info($"Workbook {context.FilePath} has password in WB.");
                    if (GetPassword(context, out var password))
                    {
                        return password;
                    }
                }
            }

            return null;
        }

        public AnalyticsData GetAnalytics(ICallContext context) => Analytics(context);

        /// <summary>
        /// Collects every workbook name whose text contains containsInName, compared
        /// case-insensitively, along with the Name object itself. Each name is checked in its own
        /// try block, so a name that throws is logged and skipped without stopping the loop.
        /// </summary>
        public NamedRangeItems GetRangeObjects(ICallContext context, string containsInName)
        {
            var values = new NamedRangeItems();
            var names = context.RunningApp.Document.AsWorkbook().Names;
            if (names != null)
            {
                foreach (Name name in names)
                {
                    try
                    {
                        if (name.Name.ContainsNoCase(containsInName))
                        {
                            values.Add(new NamedRangeItem {
                                Name = name.Name,
                                Object = name
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, "GetObjects->Name loop", null);
                    }
                }
            }

            return values;
        }

        protected bool IsEnabledByNamedRange(ICallContext context)
        {
            // Strips any "=" and returns true when the remainder does not read as true; for
            // example "=TRUE" becomes "TRUE", which reads as true, so this returns false.
            static bool isOneOrTrue(string value) => !(true == value.Replace("=", "").IsStringTrue());

            var wb = context.RunningApp.Document.AsWorkbook();
            if (wb == null)
            {
                return true;
            }

            // With no DR_DISABLE_SUBMIT name the command stays enabled.
            var name = wb.TryGetNamedValue("DR_DISABLE_SUBMIT");
            if (name == null)
            {
                return true;
            }

            var range = name.SafeGetRange();
            // Disabled when the cell the name refers to holds a value that reads as true; the
            // name's own value is checked next, for names defined as constants such as "=TRUE".
            if ((range != null && (range.Value != null)) && !isOneOrTrue(range.Value.ToString()))
            {
                return false;
            }

            if ((name.Value != null) && !isOneOrTrue(name.Value.ToString()))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True at 200% display scaling or above, where the scaling factor is 2 or more.
        /// </summary>
        protected bool IsHighDPI => SystemUtils.GetWindowsScalingFactor() >= 2;

        // Hack: I don't have a formal window so a don't have an event to reposition the dialog, so this is how I perfrom "preperations" for this
        // ability.
        // I can't initiate the operation method from the GenericDialog Load event - because then, modally to this window, the BusyIndicator's main
        // thread is stuck.
        // I could move this code to the button click but than operation class whould need to have some more logic in it's "construction"
        // to specific Button/GenericDialog.
        protected void PrepareModalessDialog()
        {
            // The dialog opens and closes itself at once; the using block disposes it once
            // ShowDialog returns.
            using (var dlg = new GenericDialog { CloseImmediately = true })
            {
                dlg.ShowDialog();
            }
        }

        /// <summary>
        /// Returns null both when the storage sheet is absent and when reading it fails, so callers
        /// cannot tell those cases apart.
        /// </summary>
        protected XlSheetVisibility? GetStorageSheetVisibility(Workbook wb)
        {
            try
            {
                var sheet = wb.GetSheet(Ctrl.DataStorage.StorageContainerName);
                return sheet?.Visible;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "GetStorageSheetVisibility", null);
                return null;
            }
        }

        /// <summary>
        /// Does nothing when the storage sheet does not exist, and assigns only when the visibility
        /// actually changes; errors are logged and ignored.
        /// </summary>
        protected void ToggleStorageSheetVisibility(Workbook wb, XlSheetVisibility visibility)
        {
            try
            {
                var sheet = wb.GetSheet(Ctrl.DataStorage.StorageContainerName);
                if (sheet == null)
                {
                    return;
                }

                if (sheet.Visible != visibility)
                {
                    sheet.Visible = visibility;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "ToggleStorageSheetVisibility", null);
            }
        }

        /// <summary>
        /// When the cash feature flag is on, the handler is hidden. Each recognised or unknown role
        /// adds true; the dr_connect_admin role only sets a flag, and a final entry adds false when
        /// that flag or the organization check applies. Example: "viewer|dr_connect_admin" gives
        /// [true, false] and hides the handler, while "admin" alone from a non-connect organization
        /// gives [true, true] and shows it. Errors show the handler.
        /// </summary>
        protected virtual bool IsVisibleByRole()
        {
            try
            {
                if (IsEnabledCash())
                {
                    return false;
                }
                
                var userRole = Ctrl.AppContext.ConfigSettings?.Role;
                var isDrConnectUserByOrg = IsDrConnectUserByOrg();
                if (string.IsNullOrEmpty(userRole))
                {
                    // If no role is set all users can see the ribbons
                    return !isDrConnectUserByOrg;
                }
                                
                // Roles are a pipe-separated list compared case-insensitively, such as
                // "Admin|viewer".
                var roles = userRole.Split('|');
                List<bool> visibilityConditions = new List<bool>();
                var isDRConnectAdmin = false;
                foreach (var currRole in roles)
                {
                    if (currRole.CmpNoCase("admin"))
                    {
                        visibilityConditions.Add(true);
                    }
                    else if (currRole.CmpNoCase("contributor"))
                    {
                        visibilityConditions.Add(true);
                    }
                    else if (currRole.CmpNoCase("viewer"))
                    {
                        visibilityConditions.Add(true);
                    }
                    else if (currRole.CmpNoCase("dr_connect_admin"))
                    {
                        // special role for DR Connect  - No one can see the DR and DR_Debug ribbons
                        isDRConnectAdmin = true;
                    }
                    else
                    {
                        visibilityConditions.Add(true);
                    }
                }

                var shouldDR = isDrConnectUserByOrg || isDRConnectAdmin;

                visibilityConditions.Add(!shouldDR);

                return visibilityConditions.All(x => x);
            }
            catch (Exception ex )
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".IsVisibleByRole", null);
                return true;
            }
        }

        /// <summary>
        /// Users of organizations with the dr_connect_customer flag count as connect users. Support
        /// users are excluded unless connect_support_ribbon is on: with both flags on, a support
        /// user counts; with only dr_connect_customer on, the same user does not.
        /// </summary>
        private bool IsDrConnectUserByOrg()
        {
            bool isSupport = Ctrl.AppContext.ConfigSettings?.IsSupportUser ?? false;
            bool isDrConnectUser = Ctrl.UI.AddinManager.HasFeatureFlag("dr_connect_customer");
            
            //Add support as DRConnectUser for support ribbons, support_diag, support_cmd
            if (Ctrl.UI.AddinManager.HasFeatureFlag("connect_support_ribbon"))
            {
                return isDrConnectUser;
            }
            
            //Remove support from DRConnectUser for all ribbons debug, dr
            return isDrConnectUser && !isSupport;
        }

        protected bool IsEnabledCash() => Ctrl.UI.AddinManager.HasFeatureFlag("enable-cash-add-in");
        
        // ===== Role Checks =====

        protected bool IsViewerRole() => IsInRole("viewer");
        
        protected bool IsCollaboratorRole() => IsInRole("collaborator");
        
        /// <summary>
        /// Matches roleName case-insensitively against each entry of the pipe-separated role
        /// setting; no role setting means no role.
        /// </summary>
        private bool IsInRole(string roleName)
        {
            var userRole = Ctrl.AppContext.ConfigSettings?.Role;
            if (string.IsNullOrEmpty(userRole))
            {
                return false;
            }
            return userRole.Split('|').Any(r => r.CmpNoCase(roleName));
        }

        // ===== Filters Logic =====
        protected bool HasGlobalFilters(ICallContext context)
        {
            // Without a context, file path or global filter store there are no filters; otherwise
            // any filter registered for this file path counts.
            if (context == null || string.IsNullOrWhiteSpace(context.FilePath) || Ctrl.GlobalFilters == null)
            {
                return false;
            }

            return Ctrl.GlobalFilters.For(context.FilePath).Any();
        }

        /// <summary>
        /// Determines whether the specified workbook file is empty by checking if all non-control worksheets contain no data.
        /// </summary>
        /// <param name="context">The call context containing file and Excel application information.</param>
        /// <returns>True if the file is empty (no data in any worksheet), false if it contains data.</returns>
        public bool IsFileEmpty(ICallContext context)
        {
            try
            {
                var wb = context?.RunningApp?.Document?.AsWorkbook();
                if (wb?.Worksheets == null) return true;

                // Worksheets is 1-based in Excel, so the loop runs from 1 through Count.
                for (int i = 1; i <= wb.Worksheets.Count; i++)
                {
                    try
                    {
                        var sh = wb.Worksheets[i] as Worksheet;
                        if (sh == null) continue;

                        // The control sheet and the very-hidden agent sheet hold add-in data, not
                        // user data, so they are skipped.
                        if (sh.Name == "dr_control" || IsAgentSheet(sh)) continue;

                        // Searching values for "*" matches any cell with a non-empty displayed
                        // value, so one such cell anywhere on a user sheet makes the workbook
                        // non-empty.
                        if (sh.Cells.Find("*", Type.Missing, XlFindLookIn.xlValues, Type.Missing, Type.Missing, XlSearchDirection.xlNext, Type.Missing, Type.Missing, Type.Missing) != null)
                        {
                            // Data found, It's NOT an empty file
                            return false;
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException comEx)
                    {
                        ExceptionUtils.LogExceptionError(comEx, $"IsFileEmpty - COM error checking worksheet at index {i}");
                        // A COM error on a sheet reports the file as non-empty, while any other
                        // per-sheet error is logged and the loop moves on to the next sheet.
                        return false;
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, $"IsFileEmpty - unexpected error checking worksheet at index {i}");
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(IsFileEmpty));
                // A failure outside the sheet loop, such as getting the workbook, reports the file
                // as empty.
                return true;
            }
        }

        private static bool IsAgentSheet(Worksheet worksheet)
        {
            // Both conditions must hold: the sheet must be very hidden and named __dr_agent,
            // ignoring case; a visible sheet with that name is still checked for data.
            return worksheet.Visible == XlSheetVisibility.xlSheetVeryHidden &&
                   string.Equals(worksheet.Name, "__dr_agent", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A blank or null message falls back to the string resource named by resourceName, by
        /// default the no-functions-found text.
        /// </summary>
        protected void ShowInfoOrDefault(string str = null, string resourceName = "NoFunctionsFoundMessage")
        {
            if (str.IsNullOrWhiteSpace())
            {
                str = Ctrl.RM.GetString(resourceName);
            }

            Ctrl.Alerts.InfoMessage(str);
        }
    }
    #pragma warning restore 1591
}
