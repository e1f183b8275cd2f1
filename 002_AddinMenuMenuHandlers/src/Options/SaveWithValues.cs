/*
 * Adds a ribbon command that exports the current workbook as a copy holding only values and then
 * opens that copy. Do reports analytics and then runs SaveWithValuesV2. That method asks for a
 * target directory and builds a "_Values" file name. It checks that the target is not open and
 * gets the file password if one is needed. It then saves the workbook, has Ctrl.API export the
 * local file and opens the result with OpenerExe. ConnectSaveWithValues reuses the whole flow and
 * changes only when the button is enabled.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinAPI;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.WinUtils;
using ProcessUtils = Talvezo.DotNet.WinUtils.ProcessUtils;

namespace AddinMenu.MenuHandlers.Options
{
    /// <summary>
    /// Binds the ribbon id "save_with_values_only" to this handler.
    /// </summary>
    [MenuHandlerAttribute(Names = new[] { "save_with_values_only" })]
    public class SaveWithValues : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
            // Analytics are sent before the export starts, so they are recorded whatever the
            // export's outcome.
            Ctrl.API.SendTrackAnalytics(Analytics(context), context.Cts.Token);
            await SaveWithValuesV2(context);
        }
        private async Task SaveWithValuesV2(ICallContext context)
        {
            LogHelper.Info($"SaveWithValues for {context.FilePath}");
            try
            {
                // BeginOperation shows a progress state tied to context.Cts so the user can
                // cancel. Because of ConfigureAwait(false), the next line moves back onto the UI
                // synchronization context before any UI or workbook calls.
                await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("Working")).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;
                var dir = GetDir(context);
                // If GetDir yields no directory, nothing is exported, and the finally block still
                // ends the operation.
                if (!dir.IsNullOrWhiteSpace())
                {
                    // Only the file name of the suffixed path is kept, so the folder always comes
                    // from dir and never from the source path.
                    var saveFile = Path.Combine(dir, Path.GetFileName(FilesUtils.AppendToFileName(context.FilePath, "_Values")));
                    LogHelper.Info($"New save file is {saveFile}");
                    // Stops early if the target is already open somewhere, because the export
                    // would then overwrite a file in use.
                    if (FilesUtils.IsOpened(saveFile))
                    {
                        Ctrl.Alerts.ErrorMessage($"Can't export to {saveFile}.\r\nPlease check if the file is already opened in other Excel or choose a different name.");
                        return;
                    }
                    Ctrl.UI.SetLabelText(Ctrl.RM.GetString("ExportingValueProgress"));
                    var password = string.Empty;
                    // GetPassword is called only for password-protected files, so password stays
                    // empty for other files. A failed lookup aborts the export.
                    if (HasPassword(context) && !GetPassword(context, out password))
                    {
                        Ctrl.Alerts.ErrorMessage($"Can't export to {saveFile}.\r\nCannot get file password");
                        return;
                    }
                    // Saves the running workbook first because the export reads
                    // context.File.LocalPath, and unsaved edits would otherwise be missing from
                    // the copy.
                    if (!context.RunningApp.Save())
                    {
                        Ctrl.Alerts.ErrorMessage(Ctrl.RM.GetString("SaveFailed"));
                        return;
                    }
                    var (file, res) = await Ctrl.API.ExportAsValues(context, context.File.LocalPath, saveFile, password, null, context.Cts.Token);
                    // A failed export result stops here with an alert, before the returned file is
                    // examined.
                    if (!res.Success)
                    {
                        Ctrl.Alerts.ErrorMessage("Export to values failed");
                        return;
                    }
                    Ctrl.UI.SetLabelText("Exporting values...\r\nThe file will open automatically.");
                    // Even when the result reports success, a null file or a path that does not
                    // exist throws. The general catch below then logs it and shows the same
                    // failure alert.
                    if (file == null || !System.IO.File.Exists(file.Path))
                    {
                        throw new Exception($"Failed to download file. {file?.Path}");
                    }
                    Ctrl.UI.SetLabelText("Opening new file...");
                    LogHelper.Info("Opening values file " + file.Path);
                    // The path is quoted so that paths with spaces reach the opener as a single
                    // argument.
                    ProcessUtils.ShellRun(OpenerExe, file.Path.AddQuotes(), true);
                }
            }
            catch (OperationCanceledException) when (context.Cts.IsCancellationRequested)
            {
                // Only cancellation raised through this context's token is treated as a quiet
                // cancel. Any other OperationCanceledException falls through to the general catch.
                LogHelper.Info("SaveWithValues cancelled");
            }
            catch (Exception e)
            {
                e.LogExceptionError("SaveWithValues");
                Ctrl.Alerts.ErrorMessage("Export to values failed");
            }
            finally
            {
                // Runs on every exit, including the early returns, so the progress state is always
                // closed.
                Ctrl.UI.EndOperation();
            }
        }
        private async Task SaveWithValuesV1(ICallContext context)
        {
            LogHelper.Info($"SaveWithValues for {context.FilePath}");
            try
            {
                await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("Working")).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;
                var dir = GetDir(context);
                if (!dir.IsNullOrWhiteSpace())
                {
                    var saveFile = Path.Combine(dir, Path.GetFileName(FilesUtils.AppendToFileName(context.FilePath, "_Values")));
                    LogHelper.Info($"New save file is {saveFile}");
                    if (FilesUtils.IsOpened(saveFile))
                    {
                        Ctrl.Alerts.ErrorMessage($"Can't export to {saveFile}.\r\nPlease check if the file is already opened in other Excel or choose a different name.");
                        return;
                    }
                    Ctrl.UI.SetLabelText(Ctrl.RM.GetString("UploadingFile"));
                    var resSubmitFile = await SubmitFile(context).ConfigureAwait(false);
                    await Ctrl.UI.SynchronizationContext;
                    if (!resSubmitFile)
                    {
                        Ctrl.Alerts.ErrorMessage("Submit file failed.");
                        return;
                    }
                    Ctrl.UI.SetLabelText("Exporting values...\r\nThe file will open automatically.");
                    var serverData = Ctrl.WP.GetOrCreateServerData(context.FilePath);
                    var (outFile, _) =
                        await Ctrl.API.GetVersion(serverData.DocumentVersionId, saveFile, context.Cts.Token);
                    if (outFile == null || !System.IO.File.Exists(outFile.Path))
                    {
                        throw new Exception($"Failed to download file. {outFile?.Path}");
                    }
                    Ctrl.UI.SetLabelText("Opening new file...");
                    LogHelper.Info("Opening values file " + outFile.Path);
                    ProcessUtils.ShellRun(OpenerExe, outFile.Path.AddQuotes(), true);
                }
            }
            catch (OperationCanceledException) when (context.Cts.IsCancellationRequested)
            {
                LogHelper.Info("SaveWithValues cancelled");
            }
            catch (Exception e)
            {
                e.LogExceptionError("SaveWithValues");
                Ctrl.Alerts.ErrorMessage("Export to values failed");
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }
        public override Bitmap GetBitmap(ICallContext context)
        {
            // The button has no image.
            return null;
        }
        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("ExportAsValuesButton");
        }
        public override bool IsEnabled(ICallContext context)
        {
            // The command is enabled only when the current file is valid and versioned.
            return IsCurrentFileValidAndVersioned(context);
        }
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.EXPORT_AS_VALUES, context);
        }
        public override string GetToolTip(ICallContext context)
        {
            if (!IsEnabled(context))
            {
                // Tells the user why the button is disabled instead of showing the normal tooltip.
                return Ctrl.RM.GetString("DisabledFileboxTooltip");
            }
            return base.GetToolTip(context);
        }
    }
    /// <summary>
    /// Same export under the "save_with_values_only_connect" id. Only the enabling rule differs.
    /// </summary>
    [MenuHandlerAttribute(Names = new[] { "save_with_values_only_connect" })]
    public class ConnectSaveWithValues : SaveWithValues
    {
        public override bool IsEnabled(ICallContext context)
        {
            // Users for whom IsVisibleByRole is true get the base rule of a valid, versioned file.
            // Other users only need a valid file that is not loading, and this waits synchronously
            // on the task's Result.
            return IsVisibleByRole() ? base.IsEnabled(context) : IsValidFileAndNotLoading(context).Result;
        }
    }
}
