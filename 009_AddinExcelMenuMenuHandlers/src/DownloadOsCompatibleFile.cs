/*
 * Decides what to do with a workbook that was last saved on the Mac platform or that still carries
 * an attached Office.js addin reference, and turns it into a Windows-compatible file that it then
 * reopens. Do checks IsEnabled and then takes one of three paths: repair the stray reference
 * locally, connect an unversioned file and then download it, or download the current version of a
 * connected file. TrySaveAs and OpenDownloadedFile override steps of the inherited download flow,
 * and the stray-reference path calls both of them directly. TrySaveAs records each workbook it
 * closes in a static per-path map that WasWorkbookAbandoned reads and that Do clears at the start
 * of every run. Stray-reference detection is behind a feature flag and is cached per path against
 * the file's last write time.
 */
using AddinExcelMenu.Properties;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinAPI;
using AddinManagers;
using AddinMenu.MenuHandlers;
using WELRAREX.FeatureFlags;
using DotNetUtils;
using Talvezo.DotNet.Utils.ExcelConvertor;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using SyncInterfaces.Models;
using SyncInterfaces.Helpers;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;

namespace AddinExcelMenu.MenuHandlers
{
    /// <summary>
    /// Same behavior as download... but
    /// 1. localized
    /// 2. does not load the final xls file to TalveZo
    /// </summary>
    [MenuHandler(Names = new[] { "download_os_compatible_file" })]
    public class DownloadOsCompatibleFile : DownloadDocumentBase
    {
        // Cache shared by every instance, keyed by local path without regard to case. Ticks holds
        // the file's last write time in UTC ticks at the moment of detection, and Value holds the
        // detection result, which is reused only while those ticks still match.
        private static readonly ConcurrentDictionary<string, (long Ticks, bool Value)>
            _officeJsRefCache = new ConcurrentDictionary<string, (long Ticks, bool Value)>(StringComparer.OrdinalIgnoreCase);

        // Static map of the paths that TrySaveAs closed. Entries are only ever set to true or
        // removed, so a present entry always means abandoned.
        private static readonly ConcurrentDictionary<string, bool> _workbookAbandonedByPath =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // A null or blank path returns false without a lookup. Otherwise it returns true only if
        // TrySaveAs closed that path and no later Do call for the same path has cleared the mark.
        public bool WasWorkbookAbandoned(string filePath)
            => !filePath.IsNullOrWhiteSpace()
               && _workbookAbandonedByPath.TryGetValue(filePath, out var v) && v;

        // A null context or a blank FilePath is ignored, so nothing is recorded when there is no
        // path to key on.
        private void MarkWorkbookAbandoned(ICallContext context)
        {
            var path = context?.FilePath;
            if (!path.IsNullOrWhiteSpace())
            {
                _workbookAbandonedByPath[path] = true;
            }
        }

        #region consts
        // Seconds. The value is multiplied by 1000 for Task.Delay, giving 3000 ms before the
        // temporary dummy workbook is closed.
        private const int DelayTimeAfterOpeningDownloadedFileInSeconds = 3;
        // Seconds. This becomes a 3000 ms pause between a successful connect and the start of the
        // download.
        private const int DelayTimeBetweenConnectAndDownloadInSeconds = 3;
        // Name under which the menu manager is asked for the ConnectFileForDownload handler.
        private const string ConnectFileForDownloadMenuItemName = "download_os_connect_file";

        // Feature flag key read by IsDetachStrayOfficeJsOnOpenEnabled. While the flag is off, no
        // stray-reference detection runs.
        private const string DetachStrayOfficeJsOnOpenFf = "addin__detach_stray_officejs_on_open";
        #endregion

        public override async Task Do(ICallContext context)
        {
            // With a null context the null-conditional gives null, and null == false is false, so
            // the removal is skipped. Otherwise any mark left from an earlier run is cleared, so
            // WasWorkbookAbandoned reflects only this run.
            if (context?.FilePath.IsNullOrWhiteSpace() == false)
            {
                _workbookAbandonedByPath.TryRemove(context.FilePath, out _);
            }

            try
            {
                // we need to make sure we are on a connected file
                if (!IsEnabled(context))
                {
                    return;
                }

                LogHelper.Info($"{GetType().Name}.{nameof(Do)} -> Started");

                // Stays false on every early return, so analytics and the finish log are written
                // only after a download path reports success.
                var status = false;

                // Mac-origin stray file that the Close-side detach never healed: strip the Office.js
                // addin metadata in place and reopen. On failure the file is left untouched.
                if (!IsMacSavingPlatform(context.RunningApp.Document.AsWorkbook())
                    && HasStrayAttachedOfficeJsReference(context))
                {
                    // This branch runs only when the workbook is not Mac-saved. A Mac-saved file
                    // goes to the download prompts even if it also has a stray reference.
                    status = await HandleStrayOfficeJsReference(context);
                    if (status)
                    {
                        LogHelper.Info($"{GetType().Name}.{nameof(Do)} -> Detached stray Office.js reference and reopened {context.File.LocalPath}");
                    }
                    else
                    {
                        LogHelper.Warn($"{GetType().Name}.{nameof(Do)} -> Failed to detach stray Office.js reference from {context.File.LocalPath}; file left unchanged");
                    }

                    // The repair path returns here whether it succeeded or failed, so it never
                    // shows the download prompts and never sends the download analytics.
                    return;
                }

                // we can try to download using app version
                if (!Ctrl.WP.IsVersioned(context.RunningApp.File))
                {
                    // An unversioned file must be connected first. The user sees a warning with a
                    // Connect button, and declining it (WarnMessage returning false) ends the run.
                    var msg = Ctrl.RM.GetString("FileNotConnectedAndNotWinCompatible");
                    var btn1 = Ctrl.RM.GetString("ConnectBtn");
                    if (!Ctrl.Alerts.WarnMessage(msg, true, btn1))
                    {
                        return;
                    }

                    status = await HandleFileNotConnected(context);
                }
                else
                {
                    // A versioned file can be downloaded directly after the user confirms through
                    // the Download button.
                    var btn1 = Ctrl.RM.GetString("DownloadBtn");
                    var msg = Ctrl.RM.GetString("FileNotWinCompatible");
                    if (!Ctrl.Alerts.WarnMessage(msg, true, btn1))
                    {
                        return;
                    }

                    status = await HandleFileConnected(context);
                }

                if (status)
                {
                    SendTrackAnalytics(context, AnalyticsConstants.DOWNLOAD_COMPATIBLE_FILE);
                    LogHelper.Info($"{this.GetType().Name}.{nameof(Do)} -> Finished downloading win version for docId = {context.File.DocumentId}, versionId = {context.File.DocumentVersionId}");
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{this.GetType().Name}.{nameof(Do)}");
            }
            finally
            {
                // The finally block runs on every exit, including the early returns, so Unregister
                // and EndOperation are called even when no operation was begun.
                MessageBoxManager.Unregister();
                Ctrl.UI.EndOperation();
            }
        }

        private async Task<bool> HandleFileConnected(ICallContext context)
        {
            LogHelper.Info($"{GetType().Name}.{nameof(HandleFileConnected)} -> Starting to download win version for docId = {context.File.DocumentId}, versionId = {context.File.DocumentVersionId}");
            // BeginOperation shows progress that the user can cancel through context.Cts. Awaiting
            // Ctrl.UI.SynchronizationContext afterwards comes before the Excel-facing download
            // work.
            await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("DownloadingFile")).ConfigureAwait(false);
            await Ctrl.UI.SynchronizationContext;
            // Downloads the version identified by the file's own document id and version id.
            return await DoDownloadWithVersion(context, context.File.DocumentId, context.File.DocumentVersionId, true);
        }

        private async Task<bool> HandleFileNotConnected(ICallContext context)
        {
            LogHelper.Info($"{GetType().Name}.{nameof(HandleFileNotConnected)} -> Connecting file = {context.RunningApp.File}");
            // The as cast yields null both when no handler is registered under that name and when
            // the handler has another type. Both cases fail here.
            var menuHandler = Ctrl.MenuManager.TryGetHandler(ConnectFileForDownloadMenuItemName) as ConnectFileForDownload;
            if (menuHandler == null)
            {
                LogHelper.Error($"{GetType().Name}.{nameof(HandleFileNotConnected)} - could not find menuHandler = {ConnectFileForDownloadMenuItemName}");
                return false;
            }

            await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("ConnectingFile")).ConfigureAwait(false);
            await Ctrl.UI.SynchronizationContext;
            // Connecting has to succeed before the download starts, because the download below
            // reads context.File's document id and version id.
            if (!await menuHandler.ConnectFileBeforeDownload(context, Analytics(context)))
            {
                LogHelper.Error($"{GetType().Name}.{nameof(HandleFileNotConnected)} - could not connect file = {context.RunningApp.File}");
                return false;
            }

            LogHelper.Info($"{GetType().Name}.{nameof(HandleFileNotConnected)} -> Starting to download win version for docId = {context.File.DocumentId}, versionId = {context.File.DocumentVersionId}");
            // The operation that is already running only changes its label, so no second
            // BeginOperation is needed for the download phase.
            Ctrl.UI.SetLabelText(Ctrl.RM.GetString("DownloadingFile"));

            // we want to delay a little bit, to allow connect to TalveZo web page
            await Task.Delay(DelayTimeBetweenConnectAndDownloadInSeconds * 1000);
            return await DoDownloadWithVersion(context, context.File.DocumentId, context.File.DocumentVersionId, true);
        }

        public override Bitmap GetBitmap(ICallContext context) => Resources.AlertError_32x32;

        public override string GetLabel(ICallContext context) => Ctrl.RM.GetString("FileNotCompatible");

        // Visibility follows enablement, so the item is shown only for files this handler can act
        // on.
        public override bool IsVisible(ICallContext context) => IsEnabled(context);

        public override bool IsEnabled(ICallContext context)
        {
            try
            {
                // An organization policy that blocks the COM addin disables the item before any
                // file is inspected.
                if (OfficeJsOrgPolicy.BlocksComAddin(Ctrl?.AppContext?.ConfigSettings))
                {
                    return false;
                }

                var wb = context.RunningApp.Document.AsWorkbook();
                // Requires a valid, non-CSV file that is either Mac-saved or holds a stray
                // reference. Any exception during these checks disables the item instead of
                // propagating.
                return IsValidFile(context) && !context.File.FilePath.IsCsvFile()
                        && (IsMacSavingPlatform(wb) || HasStrayAttachedOfficeJsReference(context));
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, $"{GetType().Name}.{nameof(IsEnabled)}");
                return false;
            }
        }

        protected override bool TrySaveAs(ICallContext context, string newPath)
        {
            LogHelper.Info($"Save as file is {newPath}");

            var wb = context.RunningApp.Document.AsWorkbook();
            // Saves the open workbook under newPath. The workbook is closed only after the save
            // succeeds.
            if (!wb.SaveAsWorkbook(newPath))
            {
                LogHelper.Error("Failed to save as file.");
                return false;
            }

            LogHelper.Info($"Closing current file {context.FilePath}");

            // If closing fails, the copy at newPath already exists but the path is not marked as
            // abandoned.
            if (!wb.CloseAndClean())
            {
                LogHelper.Error($"Close error for {context.FilePath}");
                return false;
            }

            // The abandoned mark is written only after both the save and the close have succeeded.
            MarkWorkbookAbandoned(context);
            return true;
        }

        // Defensive flip of the just-downloaded file: if it is still in the Office.js/Mac format,
        // convert its formulas and detach the Office.js addin locally.
        // A failure leaves the file untouched and is merely logged.
        private bool TryMakeDownloadedFileWinCompatible(ICallContext context)
        {
            var localPath = context.File?.LocalPath;
            try
            {
                if (localPath.IsNullOrWhiteSpace() || !System.IO.File.Exists(localPath))
                {
                    return false;
                }

                // Files without the attached addin are left alone. A false result here means there
                // was nothing to convert, not that something failed.
                if (!ExcelConvertorUtils.IsDrOfficeJsAddinAttached(localPath))
                {
                    return false;
                }

                LogHelper.Warn($"{GetType().Name}.{nameof(TryMakeDownloadedFileWinCompatible)} -> the downloaded version is still Office.js/Mac format; converting it locally so the switch can complete");

                var tempDir = DirectoryUtils.GetAndCreateUniqueTempDir();
                try
                {
                    if (!ExcelConvertorUtils.ExtractExcel(localPath, tempDir))
                    {
                        LogHelper.Error($"{GetType().Name}.{nameof(TryMakeDownloadedFileWinCompatible)} - extract failed for {localPath}");
                        return false;
                    }

                    // Both steps run before their results are checked, so the error log can report
                    // each outcome, for example convert=True detach=False.
                    var didConvert = ExcelConvertorUtils.ModifyAllFunction(tempDir, ExcelConvertorUtils.FunctionConversionType.BinaryToNormalFormulas);
                    var didDetach = ExcelConvertorUtils.DetachConnectionToDrOfficeJsAddin(tempDir);
                    if (!didConvert || !didDetach)
                    {
                        LogHelper.Error($"{GetType().Name}.{nameof(TryMakeDownloadedFileWinCompatible)} - convert={didConvert} detach={didDetach} for {localPath}; leaving the file untouched");
                        return false;
                    }

                    // The result is packed into a separate temp file and moved over localPath only
                    // after packing succeeds, so a failed step never replaces the local file.
                    var packedPath = DirectoryUtils.NextAvailableFileInTemp("win_converted", ".xlsx");
                    if (!ExcelConvertorUtils.PackExcel(tempDir, packedPath))
                    {
                        LogHelper.Error($"{GetType().Name}.{nameof(TryMakeDownloadedFileWinCompatible)} - pack failed for {localPath}; leaving the file untouched");
                        return false;
                    }

                    FilesUtils.MoveOverwrite(packedPath, localPath);
                    LogHelper.Info($"{GetType().Name}.{nameof(TryMakeDownloadedFileWinCompatible)} -> converted the downloaded version to Windows format");

                    return true;
                }
                finally
                {
                    // Cleanup errors are logged and swallowed so they cannot reach the outer catch
                    // and turn a successful conversion into false.
                    try
                    {
                        DirectoryUtils.DeleteDirectoryRecursive(tempDir);
                    }
                    catch (Exception cleanupEx)
                    {
                        ExceptionUtils.LogExceptionWarn(cleanupEx, $"{GetType().Name}.{nameof(TryMakeDownloadedFileWinCompatible)} - temp cleanup");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(TryMakeDownloadedFileWinCompatible)}");
                return false;
            }
        }

        protected override async Task<bool> OpenDownloadedFile(ICallContext context)
        {
            try
            {
                // Get out of Office.js format before the local handoff.
                // A failed conversion falls through: the file opens as before.
                TryMakeDownloadedFileWinCompatible(context);

                var excelApp = context.RunningApp.App.AsExcelApp();
                // The open-workbook count decides between a direct ShellRun and the dummy-workbook
                // path.
                var wbCount = excelApp.Workbooks.Count;

                // regular case -> there are other workbooks open under excel instance
                if (wbCount > 0)
                {
                    LogHelper.Info($"{GetType().Name}.{nameof(OpenDownloadedFile)} - There are {wbCount} workbooks under app => we will open downloaded file using ShellRun({OpenerExe})");
                    // Launches OpenerExe with the quoted path, which keeps paths that contain
                    // spaces intact as a single argument.
                    return Ctrl.ProcessManager.ShellRun(OpenerExe, context.FilePath.AddQuotes(), true, false, null);
                }

                // special case -> if there are no other workbooks, we can't run ShellRun => after it finishes our addin dissappears
                LogHelper.Info($"{GetType().Name}.{nameof(OpenDownloadedFile)} - There are no open workbooks under app => we will dummy workbook to application and then run ShellRun({OpenerExe})");

                // we create a dummy wb and then close it
                var dummyWb = excelApp.Workbooks.Add(System.Reflection.Missing.Value);

                // we can now run ShellRun
                var processStatus = Ctrl.ProcessManager.ShellRun(OpenerExe, context.FilePath.AddQuotes(), true, false, null);
                // Waits 3000 ms after the launch before closing the dummy workbook.
                await Task.Delay(DelayTimeAfterOpeningDownloadedFileInSeconds * 1000);
                // A failed close of the dummy workbook returns false even if ShellRun succeeded.
                if (!dummyWb.CloseAndClean())
                {
                    LogHelper.Error($"Close error for {context.FilePath}");
                    return false;
                }

                return processStatus;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(OpenDownloadedFile)} - file = {context?.FilePath}");
                return false;
            }
        }

        #region Misc

        private bool IsMacSavingPlatform(Workbook wb)
        {
            // The platform value stored for the workbook is compared with "mac" through CmpNoCase.
            var value = Ctrl.DataStorage.GetSavingPlatform(wb);
            return value.CmpNoCase("mac");
        }

        /// <summary>
        /// fail-closed on MB faults
        /// </summary>
        private bool IsDetachStrayOfficeJsOnOpenEnabled()
        {
            try
            {
                var cfg = Ctrl?.AppContext?.ConfigSettings;
                // Missing settings fall back to organization 0, user 0 and an empty environment,
                // so the flag is still evaluated with defaults.
                var ctx = new FeatureFlagsContext(
                    cfg?.OrganizationId ?? 0,
                    cfg?.UserId ?? 0,
                    cfg?.GetEnvironment() ?? string.Empty);
                return UnleashFeatureFlagsProvider.IsEnabled(DetachStrayOfficeJsOnOpenFf, ctx);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, GetType().Name + ".IsDetachStrayOfficeJsOnOpenEnabled — fail-closed to false");
                // Any fault while reading the flag turns the feature off.
                return false;
            }
        }

        /// <summary>
        /// True only when both paths are set and the file path is the local path itself.
        /// </summary>
        public static bool IsStrayDetachApplicable(string filePath, string localPath)
            => !string.IsNullOrWhiteSpace(filePath)
               && !string.IsNullOrWhiteSpace(localPath)
               && string.Equals(filePath, localPath, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Detection gates the FF and the Save As applicability guard; the result is cached per path
        /// and invalidated by the file's last write time.
        /// </summary>
        private bool HasStrayAttachedOfficeJsReference(ICallContext context)
        {
            // The flag is checked first, so while it is off there is no file system access and no
            // cache use.
            if (!IsDetachStrayOfficeJsOnOpenEnabled())
            {
                return false;
            }

            var localPath = context.File?.LocalPath;
            if (string.IsNullOrWhiteSpace(localPath) || !System.IO.File.Exists(localPath))
            {
                return false;
            }

            // A FilePath that differs from the local path, for example after a Save As to another
            // location, is not treated as a stray case.
            if (!IsStrayDetachApplicable(context.FilePath, localPath))
            {
                return false;
            }

            // The last write time serves as the cache version. If the file is rewritten, its ticks
            // change and the cached entry no longer matches.
            var lastWriteTicks = System.IO.File.GetLastWriteTimeUtc(localPath).Ticks;

            // Example: the cache holds (T1, true) and the file is rewritten at T2. Because T2 is
            // not T1, the cached value is skipped and detection runs again.
            if (_officeJsRefCache.TryGetValue(localPath, out var cached) && cached.Ticks == lastWriteTicks)
            {
                return cached.Value;
            }

            var hasStray = ExcelConvertorUtils.IsDrOfficeJsAddinAttached(localPath);
            // Overwrites any stale entry with the fresh ticks and result.
            _officeJsRefCache[localPath] = (lastWriteTicks, hasStray);

            return hasStray;
        }

        private async Task<bool> HandleStrayOfficeJsReference(ICallContext context)
        {
            // The local file is the one that is repaired in place. If it is missing, the method
            // fails before any UI operation begins.
            var windowsDriver = context.File?.LocalPath;
            if (string.IsNullOrWhiteSpace(windowsDriver) || !System.IO.File.Exists(windowsDriver))
            {
                return false;
            }

            LogHelper.Info($"{GetType().Name}.{nameof(HandleStrayOfficeJsReference)} -> Detaching stray Office.js reference from {windowsDriver}");
            // Unlike the download paths, this operation passes false as the second argument to
            // BeginOperation and uses the opening label.
            await Ctrl.UI.BeginOperation(true, false, context.Cts, Ctrl.RM.GetString("OpeningLabel")).ConfigureAwait(false);
            await Ctrl.UI.SynchronizationContext;

            var tempDir = DirectoryUtils.GetAndCreateUniqueTempDir();
            try
            {
                // Short-circuit: detach is not attempted if extraction fails. Either failure
                // leaves the local file unchanged.
                if (!ExcelConvertorUtils.ExtractExcel(windowsDriver, tempDir)
                    || !ExcelConvertorUtils.DetachConnectionToDrOfficeJsAddin(tempDir))
                {
                    LogHelper.Error($"{GetType().Name}.{nameof(HandleStrayOfficeJsReference)} - extract/detach failed for {windowsDriver}");
                    return false;
                }

                // The repaired package goes to a separate temp file first, so a pack failure never
                // touches the local file.
                var packedPath = DirectoryUtils.NextAvailableFileInTemp("detached_officejs", ".xlsx");
                if (!ExcelConvertorUtils.PackExcel(tempDir, packedPath))
                {
                    LogHelper.Error($"{GetType().Name}.{nameof(HandleStrayOfficeJsReference)} - pack failed for {windowsDriver}");
                    return false;
                }

                var savedAsFolder = Path.Combine(AddinManager.AppContext.AppStoragePath, AddinManager.AppContext.SavedAsFolderName);
                Directory.CreateDirectory(savedAsFolder);
                // The backup path is the saved-as folder under app storage, with "_" and the
                // current UTC time in standard format appended to the file name, so repeated
                // repairs produce separate copies.
                var destPath = Path.Combine(savedAsFolder, Path.GetFileName(context.FilePath))
                    .AppendToFileName("_" + DateUtils.ToStandardDateTime(DateTime.UtcNow));
                // The open workbook is saved to the backup path and closed before the overwrite,
                // so the open copy no longer occupies the local path when it is replaced.
                if (!TrySaveAs(context, destPath))
                {
                    return false;
                }

                // Only after the backup and the close succeed is the repaired package moved over
                // the local file.
                FilesUtils.MoveOverwrite(packedPath, windowsDriver);

                Ctrl.UI.SetLabelText(Ctrl.RM.GetString("OpeningLabel"));
                // Reopens through the same open step used after a download, which includes its own
                // conversion check and dummy-workbook handling.
                return await OpenDownloadedFile(context);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(HandleStrayOfficeJsReference)} - file = {windowsDriver}");
                return false;
            }
            finally
            {
                // Temp cleanup runs on every exit, and its errors are only logged so they cannot
                // change the method's result.
                try
                {
                    DirectoryUtils.DeleteDirectoryRecursive(tempDir);
                }
                catch (Exception cleanupEx)
                {
                    ExceptionUtils.LogExceptionWarn(cleanupEx, $"{GetType().Name}.{nameof(HandleStrayOfficeJsReference)} - temp cleanup");
                }
            }
        }

        #endregion
    }
}
