/*
 * Supports the add-in manager's work on open workbooks. It finds open workbooks, offers and runs a
 * sweep of a workbook's defined names, binds ribbon filters, loads widget schemas, raises the
 * after-load event, inspects and removes the JavaScript custom-functions cache, logs diagnostics
 * and builds context arguments. For the cleanup, TryPromptForNameCleanup returns a name count when
 * the user picks removal, and RunNameCleanup takes that count as its baseline. A per-user list of
 * workbook paths, kept in the personal config by pure static helpers, stops both the prompt and
 * later auto-prompts. All of it reads the shared Excel application in _app, and two fields
 * remember whether the JS cache was found and whether add-ins were already logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using AddinInterfaces.Interfaces;
using AddinManagers;
using AddinManagers.OfficeJs;
using AddinMenu;
using AddinAPI;
using TelteBex.NameRanges;
using AddinAPI.RunningAppContexts;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.WinUtils.WinForms;
using ExcelExtensions;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using WorkbookExtensions = ExcelExtensions.WorkbookExtensions;
using DotNetUtils.Interfaces;

namespace TelteBex
{
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {
        /// <summary>
        /// Walks the in-process workbook list and returns the workbook whose <c>FullName</c> matches
        /// the supplied absolute local path, or null when none is open.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Workbook TryFindOpenWorkbook(string localPath)
        {
            // Any failure reaching the collection is logged as a warning and ends in null, so
            // callers only need to handle a missing workbook.
            try
            {
                var workbooks = _app?.Workbooks;
                // With no application object there is nothing to search, so this returns null
                // rather than throwing.
                if (workbooks == null)
                {
                    return null;
                }

                foreach (Microsoft.Office.Interop.Excel.Workbook wb in workbooks)
                {
                    // Each workbook is checked in its own try, so one workbook whose FullName
                    // cannot be read is skipped instead of ending the whole search.
                    try
                    {
                        // The path compare ignores case, so "C:\Data\Book.xlsx" matches
                        // "c:\data\book.XLSX".
                        if (StringUtils.CmpNoCase(wb.FullName, localPath))
                        {
                            return wb;
                        }
                    }
                    catch (Exception inner)
                    {
                        inner.LogExceptionWarn("TryFindOpenWorkbook -> skipping an unreadable workbook");
                    }
                }
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("TryFindOpenWorkbook");
            }

            return null;
        }

        /// <summary>
        /// Returns the current name count when the user chooses removal, and null in every other
        /// case. The other cases are: below threshold, no storage sheet, suppressed, user
        /// continued, or an error.
        /// </summary>
        private int? TryPromptForNameCleanup(ICallContext context, Microsoft.Office.Interop.Excel.Workbook wb)
        {
            try
            {
                int nameCount = ControlObjects.NameRangesManager.GetWorkbookNamesCount(wb);
                LogHelper.Info($"TryPromptForNameCleanup: workbook has {nameCount} names, threshold={NameCleanupThreshold}");
                // Counts are compared before any UI work, so small workbooks never see a dialog; a
                // count equal to the threshold does prompt.
                if (nameCount < NameCleanupThreshold)
                {
                    return null;
                }

                // Only prompt for workbooks that carry the storage sheet.
                if (wb.GetSheet(ControlObjects.DataStorage.StorageContainerName) == null)
                {
                    LogHelper.Info("TryPromptForNameCleanup: no dr_control sheet (not a TalveZo file) — skipping prompt");
                    return null;
                }

                string userName = ControlObjects.AppContext.ConfigSettings.UserName;
                // Suppression is keyed by the workbook's full path in the personal config, so it
                // is checked per file and per user profile.
                if (IsNameCleanupSuppressed(wb))
                {
                    LogHelper.Info($"TryPromptForNameCleanup: suppression set for user={userName} — skipping prompt");
                    return null;
                }

                var resMgr = ControlObjects.UI.ResourceManager;
                // The count is widened to long before multiplying so large name counts cannot
                // overflow int. For example, if nameCount times NameCleanupMsPerName gives 150000
                // ms, estMinutes is 2 and the text reads "~2 minutes". At 45000 ms, estMinutes is
                // 0 and the text reads "~45 seconds". Integer division truncates, so 119999 ms
                // reads "~1 minute".
                long estMs = (long)nameCount * NameCleanupMsPerName;
                long estMinutes = estMs / 60000;
                long estSeconds = estMs / 1000;
                string estText = estMinutes >= 1
                    ? $"~{estMinutes} minute{(estMinutes == 1 ? "" : "s")}"
                    : $"~{estSeconds} seconds";

                string title    = resMgr.GetString("NameRangeCleanup_Title");
                // The message resource takes two format slots: the name count first and the time
                // estimate text second.
                string message  = string.Format(resMgr.GetString("NameRangeCleanup_Message"), nameCount, estText);
                string checkbox = resMgr.GetString("NameRangeCleanup_Checkbox");
                string remove   = resMgr.GetString("NameRangeCleanup_Remove");
                string @continue = resMgr.GetString("NameRangeCleanup_Continue");

                using (var dlg = new NameRangeCleanupDialog(title, message, checkbox, remove, @continue))
                {
                    // Shown modally over the running app's active window, so loading waits on the
                    // user's answer.
                    dlg.ShowDialog((IWin32Window)context.RunningApp.ActiveWin32Window());
                    if (dlg.UserChoseRemove)
                    {
                        LogHelper.Info("TryPromptForNameCleanup: user chose Remove & Load");
                        return nameCount;
                    }
                    LogHelper.Info("TryPromptForNameCleanup: user chose Continue Loading");
                    // The "don't ask again" checkbox is honoured only on the Continue path;
                    // choosing Remove never records suppression here.
                    if (dlg.SuppressFuture)
                    {
                        LogHelper.Info($"TryPromptForNameCleanup: saving suppression for user={userName}");
                        SetNameCleanupSuppressed(wb);
                    }
                    return null;
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError("TryPromptForNameCleanup");
                // Returning null makes the caller skip the cleanup, so a broken dialog degrades to
                // a normal load.
                return null; // on any dialog failure, just proceed normally
            }
        }

        // Suppression is recorded in the personal config as a separator-delimited list of workbooks.
        private const char NameCleanupSuppressSeparator = ';';

        /// <summary>
        /// True only when the sweep ran to the end and at least threshold names still remain.
        /// Cleanup then cannot bring the workbook under the prompt level, so asking again would not
        /// help.
        /// </summary>
        public static bool ShouldSuppressAfterCleanup(
            int countAfterCleanup, bool sweepCompleted, int threshold)
        {
            return sweepCompleted && countAfterCleanup >= threshold;
        }

        /// <summary>
        /// Saving needs all three: something was actually removed, fewer than
        /// NameCleanupSaveMaxRemaining names remain, and the workbook is writable. For example,
        /// removing 800 and leaving 0 remaining passes only if the file is not read-only.
        /// </summary>
        public static bool ShouldSaveAfterCleanup(int removedCount, int remainingCount, bool isReadOnly)
        {
            return removedCount > 0 && remainingCount < NameCleanupSaveMaxRemaining && !isReadOnly;
        }

        // Pure membership logic over the stored value. Nulls/empties are not found, not throws.
        public static bool IsFileInSuppressList(string stored, string fileName)
        {
            // Blank or null input on either side returns false, so an empty config value never
            // matches anything.
            if (string.IsNullOrWhiteSpace(stored) || string.IsNullOrWhiteSpace(fileName))
                return false;
            // Empty segments such as those from ";;" or a trailing separator are dropped, so
            // "a.xlsx;;b.xlsx;" holds two entries.
            foreach (string entry in stored.Split(new[] { NameCleanupSuppressSeparator },
                         StringSplitOptions.RemoveEmptyEntries))
            {
                // Matching ignores case, in line with the case-insensitive path compare used when
                // finding open workbooks.
                if (string.Equals(entry, fileName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the list unchanged for a blank file name or one already present, so repeated
        /// calls never add duplicates. For example, adding "c.xlsx" to "a.xlsx;b.xlsx" gives
        /// "a.xlsx;b.xlsx;c.xlsx", while adding "A.XLSX" leaves the list unchanged.
        /// </summary>
        public static string AddFileToSuppressList(string stored, string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return stored;
            if (IsFileInSuppressList(stored, fileName))
                return stored;
            // An empty list becomes just the file name, with no leading separator.
            return string.IsNullOrWhiteSpace(stored)
                ? fileName
                : stored + NameCleanupSuppressSeparator + fileName;
        }

        // Config seam: pcm == null reads as "not suppressed" and noops on write.
        public static bool IsSuppressedInConfig(IPersonalConfigManager pcm, string fileName)
        {
            if (pcm == null)
                return false;
            // A missing key reads as an empty string, which the membership check treats as not
            // suppressed.
            string stored = pcm.GetValueOrDefault("dr_name_cleanup_suppress", "");
            return IsFileInSuppressList(stored, fileName);
        }

        public static void SetSuppressedInConfig(IPersonalConfigManager pcm, string fileName)
        {
            if (pcm == null)
                return;
            string current = pcm.GetValueOrDefault("dr_name_cleanup_suppress", "");
            string updated = AddFileToSuppressList(current, fileName);
            // The config is written only when the list actually changed, so repeated suppression
            // of the same file causes no redundant write.
            if (!string.Equals(updated, current, StringComparison.Ordinal))
                pcm.AddOrUpdate("dr_name_cleanup_suppress", updated);
        }

        /// <summary>
        /// Uses the workbook's full path as the list entry, so the same file opened from a
        /// different path is treated as a separate workbook.
        /// </summary>
        private bool IsNameCleanupSuppressed(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            return IsSuppressedInConfig(PersonalConfigManager, wb.FullName);
        }

        private void SetNameCleanupSuppressed(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            SetSuppressedInConfig(PersonalConfigManager, wb.FullName);
        }

        /// <summary>
        /// Here nameCount is the count taken before the sweep and is the baseline for working out
        /// how many names were removed. Every exception is caught and logged, so workbook loading
        /// continues whatever happens here.
        /// </summary>
        private void RunNameCleanup(ICallContext context, Microsoft.Office.Interop.Excel.Workbook wb, int nameCount)
        {
            try
            {
                var resMgr   = ControlObjects.UI.ResourceManager;
                var owner    = context.RunningApp.ActiveWin32Window();

                // Its token is handed to the sweep and to the dialog's Cancel button; disposing it
                // at the end of the block releases it once the sweep and save decisions are done.
                using (var cts = new CancellationTokenSource())
                {
                    string scanningFmt  = resMgr.GetString("NameRangeCleanup_Scanning");
                    string deletingFmt  = resMgr.GetString("NameRangeCleanup_Deleting");

                    // Modeless progress dialog whose Cancel button cancels cts.
                    var progressDialog = new GenericDialog
                    {
                        DialogCaption = resMgr.GetString("AppTitle"),
                        DialogText = string.Format(scanningFmt, 0, nameCount),
                        ShowCancelButton = true,
                        CancellationSource = cts,
                        AppParentWindow = owner
                    };

                    bool completed = false;
                    int afterCount = nameCount; // fallback if the recount fails
                    try
                    {
                        // The dialog is shown modelessly and DoEvents is pumped, so it paints
                        // before the long synchronous sweep starts.
                        progressDialog.Show(owner);
                        ControlObjects.UI.DoEvents();

                        // The return value tells whether the sweep ran to completion; a cancelled
                        // or interrupted sweep reports false and so blocks auto-suppression below.
                        completed = ControlObjects.NameRangesManager.CleanRefNamesAndPrimeCache(
                            wb, cts.Token,
                            onScanProgress: (done, total) =>
                            {
                                try
                                {
                                    // The scanning text gets both counts, for example "1200 of
                                    // 5000"; the deleting text below gets only the running count.
                                    progressDialog.DialogText = string.Format(scanningFmt, done, total);
                                    ControlObjects.UI.DoEvents();
                                }
                                catch
                                {
                                    // best-effort UI update; never let it kill the sweep
                                }
                            },
                            onDeleteProgress: (done, total) =>
                            {
                                try
                                {
                                    progressDialog.DialogText = string.Format(deletingFmt, done);
                                    ControlObjects.UI.DoEvents();
                                }
                                catch
                                {
                                    // best-effort UI update; never let it kill the sweep
                                }
                            });

                        // Cancellation is only logged here; the later save check reads the same
                        // token again to skip persisting a partial sweep.
                        if (cts.Token.IsCancellationRequested)
                        {
                            LogHelper.Info("RunNameCleanup: cleanup cancelled by user");
                        }

                        // If the sweep or this recount throws, the finally block still closes the
                        // dialog. The exception then goes to the outer catch, so the save and
                        // suppression steps below are not reached.
                        afterCount = ControlObjects.NameRangesManager.GetWorkbookNamesCount(wb);
                    }
                    finally
                    {
                        try
                        {
                            // Closes the dialog without firing its cancel path, so the token's
                            // state still reflects only a real user cancel.
                            progressDialog.CloseWithoutCancel();
                        }
                        catch
                        {
                            // best-effort; the dialog may already be closing
                        }
                        progressDialog.Dispose();
                    }

                    // Example: a workbook that had 5000 names and now has 4200 gives removed =
                    // 800.
                    int removed = nameCount - afterCount;

                    // Persist the cleanup with events suppressed. Skipped when the sweep was cancelled,
                    // nothing was removed, too many names remain, or the workbook is read-only.
                    bool saved = false;
                    // A user cancel is checked first, so a partly swept workbook is never saved,
                    // even when names were removed.
                    if (!cts.Token.IsCancellationRequested
                        && ShouldSaveAfterCleanup(removed, afterCount, wb.ReadOnly))
                    {
                        LogHelper.Info(
                            $"RunNameCleanup: removed {removed} names ({afterCount} remaining), saving workbook to persist cleanup");
                        saved = SaveWorkbookWithEventsSuppressed(wb);
                    }

                    // Suppression needs the sweep to have finished with names still at or above
                    // the threshold. Either nothing was removed or the save worked. If names were
                    // removed but the save failed or was skipped, the next open prompts again.
                    if (ShouldSuppressAfterCleanup(afterCount, completed, NameCleanupThreshold)
                        && (removed == 0 || saved))
                    {
                        // Auto-suppress only once the sweep finished and the cleanup was saved
                        // (or nothing was removed), so a failed save re-prompts next time.
                        string userName = ControlObjects.AppContext.ConfigSettings.UserName;
                        LogHelper.Info(
                            $"RunNameCleanup: {afterCount} names still >= {NameCleanupThreshold} after cleanup — auto-suppressing prompt for user={userName}");
                        SetNameCleanupSuppressed(wb);
                    }
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError("RunNameCleanup");
            }
        }

        /// <summary>
        /// Save the workbook with Excel's events suppressed for the duration, so our own
        /// save handlers don't fire.
        /// </summary>
        private static bool SaveWorkbookWithEventsSuppressed(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            // The application is captured before saving so the finally block can restore events
            // even when the save throws.
            Microsoft.Office.Interop.Excel.Application xlApp = null;
            // Defaults to true, but is only written back when xlApp was obtained, so an
            // inaccessible application leaves EnableEvents untouched.
            bool prevEvents = true;
            try
            {
                xlApp = wb.Application;
                if (xlApp != null)
                {
                    prevEvents = xlApp.EnableEvents;
                    // Events are off only for the duration of Save, which keeps the add-in's own
                    // save handlers from firing on this internal save.
                    xlApp.EnableEvents = false;
                }

                wb.Save();
                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionError("SaveWorkbookWithEventsSuppressed");
                return false;
            }
            finally
            {
                // The earlier setting is restored rather than forced to true, so a caller that had
                // already disabled events keeps them disabled.
                if (xlApp != null)
                {
                    try { xlApp.EnableEvents = prevEvents; }
                    catch (Exception e) { e.LogExceptionWarn("SaveWorkbookWithEventsSuppressed: failed to restore Application.EnableEvents"); }
                }
            }
        }

        /// <summary>
        /// Determines if the work being done in the workbook should end immediately.
        /// Currently two cases: If the CancellationToken has been canceled, its time to end.
        /// Or, if the user has logged out of TalveZo.
        /// </summary>
        /// <param name="context">ICallContext.</param>
        /// <returns>If the current pipeline should end (stop executing all further code).</returns>
        private bool ShouldEnd(ICallContext context)
        {
            // The cancellation check comes first, and the login check is skipped once it is true.
            return context.Cts.IsCancellationRequested || !IsLoggedIn();
        }

        /// <summary>
        /// Binds the ribbon filters to the WidgetFilters found in the schema.
        /// This allows for much faster updates when the pivot table changes cell locations (only update the filter anchor instead of the filter object).
        /// </summary>
        /// <param name="widgets">WidgetFilters from schema files.</param>
        /// <param name="ribbonFilters">Ribbon filters.</param>
        private void BindRibbonFilters(Widgets widgets, RibbonFilters ribbonFilters)
        {
            // A null or empty ribbon filter set needs no binding, so this returns early.
            if (ribbonFilters.IsNullOrEmpty())
            {
                return;
            }

            foreach (var filter in ribbonFilters)
            {
                // A ribbon filter with no matching widget filter id is left unbound and is not
                // reported.
                var widgetFilter = widgets.GetFilterById(filter.Id);
                if (widgetFilter != null)
                {
                    // Bind both directions: the ribbon filter gets its underlying widget filter,
                    // and the widget filter resolves its display name through the ribbon filter.
                    filter.SetUnderlyingObject(widgetFilter);
                    widgetFilter.SetDisplayNameResolver(filter);
                }
            }
        }

        /// <summary>
        /// Routes each config to the functions or tables store by its kind; a config that is
        /// neither a new formula nor a new table is ignored.
        /// </summary>
        private void LoadSchemas(ICallContext context, WidgetConfigs configs, WidgetSchemas schemas)
        {
            foreach (var config in configs)
            {
                if (config.IsNewFormula())
                {
                    // The schema is matched by id and is null when no schema shares the config's
                    // id; that null is passed on to the store as is.
                    ControlObjects.FunctionsData.AddOrUpdate(context, config, schemas.FirstOrDefault(l => l.Id == config.Id));
                }
                else if (config.IsNewTable())
                {
                    ControlObjects.TablesData.AddOrUpdate(context, config, schemas.FirstOrDefault(l => l.Id == config.Id));
                }
            }
        }

        /// <summary>
        /// Raise the Global "File is Loaded" event..
        /// </summary>
        /// <param name="context">ICallContext.</param>
        private void RaiseAfterLoad(ICallContext context)
        {
            // Failures in the event handlers are logged and swallowed, so a failing listener
            // cannot break the workbook-open flow that calls this.
            try
            {
                LogHelper.Info("HandleWorkbookOpen -> RaiseFileAfterLoad");
                GlobalEventsPublisher.RaiseFileAfterLoad(context);
                LogHelper.Info("HandleWorkbookOpen -> Done RaiseFileAfterLoad");
            }
            catch (Exception e)
            {
                e.LogExceptionError();
            }
        }

        /// <summary>
        /// Sets the shared JS add-in presence flag and, when corruptDirs is true, removes every
        /// cache entry found. Removal covers all scanned entries, not only the active install.
        /// </summary>
        private void TryDetectAndCorruptTalvezoOfficeJs(bool corruptDirs)
        {
            try
            {
                string dir = OfficeJsCachePaths.CustomFunctionsRoot();
                LogHelper.Info($"Looking at {dir}");

                IReadOnlyList<OfficeJsCacheEntry> entries;
                try
                {
                    entries = OfficeJsCacheScanner.Scan(dir);
                }
                catch (Exception e)
                {
                    // Unreadable cache: assume the conservative result (installed).
                    e.LogExceptionWarn($"TryDetectAndCorruptTalvezoOfficeJs - scan incomplete, assuming installed");
                    // A failed scan counts as present, so callers act as if the JS add-in could
                    // conflict.
                    _hasTalvezoOfficeJs = true;
                    return;
                }

                if (entries.Count == 0)
                {
                    LogHelper.Info("No JS addin present.");
                    _hasTalvezoOfficeJs = false;
                    return;
                }

                // Only entries belonging to the current install count as the live custom-functions addin.
                _hasTalvezoOfficeJs = OfficeJsCacheScanner.HasActiveInstall(entries);

                foreach (OfficeJsCacheEntry entry in entries)
                {
                    LogHelper.Info($"File present at {entry.Path}, looking for properties.json");
                    var filePath = Path.Combine(entry.Path, "properties.json");
                    if (File.Exists(filePath))
                    {
                        // The whole properties.json is written to the log for diagnostics; a
                        // missing file is only noted and does not stop processing.
                        LogHelper.Info(File.ReadAllText(filePath));
                    }
                    else
                    {
                        LogHelper.Info($"No properties present.");
                    }

                    if (corruptDirs)
                    {
                        // Runs for each entry whether or not the flag is true; failures are
                        // handled and logged inside the called method.
                        TryCorruptingOfficeJsDirectory(entry.Path);
                    }
                }

                if (!_hasTalvezoOfficeJs)
                {
                    LogHelper.Info($"JS addin cache present but proven stale ({entries.Count} entries) - no conflict.");
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError();
            }
        }

        /// <summary>
        /// Removes the custom function Js addin cache directory so that Office considers the addin uninstalled.
        /// The directory is deleted, or renamed when it cannot be deleted.
        /// </summary>
        /// <param name="jsDir">The Custom Functions cache directory.</param>
        private bool TryCorruptingOfficeJsDirectory(string jsDir)
        {
            // Returns false when the path is blank or missing, so a caller can tell that nothing
            // was touched.
            if (string.IsNullOrWhiteSpace(jsDir) || !Directory.Exists(jsDir))
            {
                LogHelper.Error($"TryCorruptingOfficeJsDirectory - directory = {jsDir} does not exist");
                return false;
            }

            var status = false;
            try
            {
                LogHelper.Info($"TryDetectAndCorruptTalvezoOfficeJs - trying to delete office js folder with path = {jsDir}");
                // A recursive delete is tried first; a failure here, such as files still held
                // open, falls through to a rename.
                Directory.Delete(jsDir, true);
                status = true;
                LogHelper.Info($"TryDetectAndCorruptTalvezoOfficeJs - office js folder with path = {jsDir} deleted");
            }
            catch (Exception e)
            {
                e.LogExceptionDebug($"TryDetectAndCorruptTalvezoOfficeJs - Could not delete office js folder with path = {jsDir}");
                status = false;
            }

            if (status)
            {
                return true;
            }

            // The rename target comes from NextAvailableDirectoryName so it does not collide with
            // an existing directory. Moving the folder away means Office no longer finds the cache
            // at the old path.
            var newDir = DirectoryUtils.NextAvailableDirectoryName(jsDir);
            try
            {
                LogHelper.Info($"TryDetectAndCorruptTalvezoOfficeJs - trying to rename office js folder with path = {jsDir} to {newDir}");
                Directory.Move(jsDir, newDir);
                LogHelper.Info($"TryDetectAndCorruptTalvezoOfficeJs - office js folder with path = {jsDir} renamed to {newDir}");
                status = true;
            }
            catch (Exception e)
            {
                e.LogExceptionDebug($"TryDetectAndCorruptTalvezoOfficeJs - Could not rename office js folder with path = {jsDir} to {newDir}");
                status = false;
            }

            // True when either the delete or the rename worked, false only when both failed.
            return status;
        }

        /// <summary>
        /// This just prints all the addins into the logs for debug purposes (once per session).
        /// </summary>
        private void PrintAllAddins()
        {
            // Guarded by a session flag, so the add-in lists are logged at most once.
            if (_dumpedOtherAddins)
            {
                return;
            }

            try
            {
                // Each collection is walked in its own try, so a failure listing Excel add-ins
                // still lets the COM add-ins be logged.
                try
                {
                    foreach (object addInObject in _app.AddIns)
                    {
                        Microsoft.Office.Interop.Excel.AddIn addIn = addInObject as Microsoft.Office.Interop.Excel.AddIn;
                        if (addIn != null)
                        {
                            LogHelper.Info($"Addin: {addIn.Name} {addIn.Title} {addIn.FullName}");
                        }

                        // Each enumerated COM object is released inside the loop, whether or not
                        // the cast worked, so no add-in references are held after logging.
                        MarshalHelpers.ReleaseComObject(addInObject);
                    }
                }
                catch (Exception e)
                {
                    e.LogExceptionError("PrintAllAddins->Print _app.Addins");
                }

                try
                {
                    foreach (object addInObject in _app.COMAddIns)
                    {
                        COMAddIn addIn = addInObject as COMAddIn;
                        if (addIn != null)
                        {
                            LogHelper.Info($"COMAddin: {addIn.ProgId} {addIn.Description}");
                        }

                        MarshalHelpers.ReleaseComObject(addInObject);
                    }
                }
                catch (Exception e)
                {
                    e.LogExceptionError("PrintAllAddins->Print _app.COMAddIns");
                }
            }
            finally
            {
                // Set in finally, so even a failed listing is not retried later in the session.
                _dumpedOtherAddins = true;
            }
        }

        private void PrintRunningExcels()
        {
            try
            {
                LogHelper.Info("PrintRunningExcels");
                // Lists processes named "excel" for the log. An exception from any process, such
                // as reading MainModule, ends the listing and is logged by the catch below.
                System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName("excel");
                if (!processes.IsNullOrEmpty())
                {
                    foreach (var process in processes)
                    {
                        LogHelper.Info($"Found running Excel - process [{process.Id} {process.MainModule?.FileName}]");
                        process.Dispose();
                    }
                }

                LogHelper.Info("Done PrintRunningExcels");
            }
            catch (Exception e)
            {
                e.LogExceptionError();
            }
        }

        /// <summary>
        /// A range's Parent is its worksheet and that worksheet's Parent is the workbook, so both
        /// are derived from the single range argument.
        /// </summary>
        public override IRunningAppContextArgs CurrentContextFromRange(object obj, string filePath)
        {
            var range = obj.AsRange();
            var context = new ExcelAppContextArgs(_app) { Document = range.Parent.Parent, File = filePath, Sh = range.Parent, Cell = range };
            return context;
        }

        public override IRunningAppContextArgs CurrentContext()
        {
            var document = _app.ActiveWorkbook;
            // With no active workbook, both Document and File are null while the sheet and cell
            // still come from the application.
            var context = new ExcelAppContextArgs(_app) { Document = document, File = document?.FullName, Sh = _app.ActiveSheet, Cell = _app.ActiveCell };
            return context;
        }

        public override IRunningAppContextArgs CurrentContext(object wb, object sh, object cell, string filePath)
        {
            var document = wb.AsWorkbook();
            // File comes from the workbook's FullName, so it is null when the object is not a
            // workbook.
            var context = new ExcelAppContextArgs(_app) { Document = document, File = document?.FullName, Sh = sh.AsWorksheet(), Cell = cell.AsRange() };
            return context;
        }

        // Sheet and cell are read from the workbook's own application object.
        public override IRunningAppContextArgs CurrentContext(object document, string filePath)
        {
            var wb = document.AsWorkbook();
            if (wb == null)
            {
                // AsWorkbook() can return null; log and fall back to the manager's _app for sheet/cell.
                LogHelper.Warn($"CurrentContext(document, filePath): AsWorkbook() returned null for {filePath}; using _app fallback for sheet/cell");
                return new ExcelAppContextArgs(_app) { Document = document, File = filePath, Sh = _app.ActiveSheet, Cell = _app.ActiveCell };
            }

            // Sheet and cell come from the workbook's own Application, but the context is still
            // built over _app.
            Microsoft.Office.Interop.Excel.Application app = wb.Application;
            var context = new ExcelAppContextArgs(_app) { Document = document, File = filePath, Sh = app.ActiveSheet, Cell = app.ActiveCell };
            return context;
        }
        
        /// <summary>
        /// Returns null when no open workbook has that path. Sheet and cell are taken from the
        /// application's active window, not from the matched workbook.
        /// </summary>
        public override IRunningAppContextArgs CurrentContextFromFile(string filePath)
        {
            var workbooks = _app.Workbooks;
            foreach (Microsoft.Office.Interop.Excel.Workbook workbook in workbooks)
            {
                // This compare is ordinal and case-sensitive, unlike the case-insensitive match in
                // TryFindOpenWorkbook.
                if (workbook.FullName == filePath)
                {
                    return new ExcelAppContextArgs(_app) { Document = workbook, File = filePath, Sh = _app.ActiveSheet, Cell = _app.ActiveCell };
                }
            }

            return null;
        }

        private void InitExcelEvents()
        {
            // All properties are assigned through the initializer before Init runs, so Init sees
            // the application, control objects and manager already set.
            _events = new ExcelEvents
            {
                Application = _app,
                ControlObjects = ControlObjects, // Also sets DataStorage.
                AddinManager = this,
            };

            _events.Init();
        }

        public override Microsoft.Office.Interop.Excel.Workbook ActiveWorkBook
        {
            get => _app.ActiveWorkbook;
        }

        public override Microsoft.Office.Interop.Excel.Worksheet ActiveWorksheet
        {
            // The cast with "as" returns null when the active sheet is a chart sheet, and the
            // whole result is null when no workbook is active.
            get => ActiveWorkBook?.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
        }

        public override Microsoft.Office.Interop.Excel.Range ActiveCell
        {
            get => _app.ActiveCell;
        }

        public override string ActiveFile {
            get
            {
                // Any COM failure reading the active workbook is logged and returns null, which is
                // the same result as having no workbook open.
                try
                {
                    return _app.ActiveWorkbook?.FullName;
                }
                catch (Exception e)
                {
                    e.LogExceptionError();
                }

                return null;
            }
        }
    }
}
