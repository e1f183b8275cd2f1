/*
 * Downloads a document version from the server into the user's download folder and can swap it in
 * place of the open workbook. Before the swap, the open workbook is saved as a timestamped copy
 * under app storage. The downloaded file is then moved over the local path and reopened. A missing
 * version id is resolved to the latest one, chosen by the file's date tag and its budget or
 * forecast cycle. Failures raise an alert and yield false, and the UI operation is always ended.
 */
using AddinAPI;
using AddinManagers;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using System;
using System.Threading.Tasks;
using System.IO;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;

namespace AddinMenu.MenuHandlers
{
    public abstract class DownloadDocumentBase : MenuHandlerBase
    {
        /// <summary>
        /// Saves the open workbook under path (it then stands there), leaving its old file free
        /// to be replaced; false, logged, when the save fails.
        /// </summary>
        protected virtual bool TrySaveAs(ICallContext context, string path)
        {
            try
            {
                ExcelExtensions.AppExtensions.AsWorkbook(context.RunningApp.Document).SaveAs(path);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(TrySaveAs));
                return false;
            }
        }

        protected async Task<bool> DoDownloadWithVersion(ICallContext context, int documentId, int versionId, bool overrideCurrent = true)
        {
            try
            {
                LogHelper.Info($"Try to download for {context.FilePath}, local {context.File.LocalPath} documentId:{documentId}");
                // The download target sits in the user's download folder, with a name built by
                // NextAvailableFilename from the local file's path.
                string localVersionPath = Path.Combine(DirectoryUtils.GetUserDownloadFolder(), DirectoryUtils.NextAvailableFilename(context.File.LocalPath));
                LogHelper.Info($"Download version {localVersionPath}");

                // A versionId of zero or less means "latest". GetLatestVersion returns 0 when that
                // lookup fails, and 0 is still passed on to GetVersion.
                int versionIdToDownload = versionId > 0 ? versionId : await GetLatestVersion(context, documentId);
                var data = await Ctrl.API.GetVersion(versionIdToDownload, localVersionPath, context.Cts.Token);

                // A null result or a path with no file on disk is turned into an exception, so the
                // catch below shows the alert and the method returns false.
                if (data.Item1 == null || !File.Exists(data.Item1.Path))
                {
                    throw new Exception($"Failed to download file. {(data.Item1 != null ? data.Item1.Path : "")}");
                }

                // Without override, the downloaded file stays in the download folder and the open
                // workbook is left untouched.
                if (overrideCurrent)
                {
                    var saveAsDirectoryPath = Path.Combine(AddinManager.AppContext.AppStoragePath, AddinManager.AppContext.SavedAsFolderName);
                    Directory.CreateDirectory(saveAsDirectoryPath);
                    LogHelper.Info($"Save as directory is {saveAsDirectoryPath}");
                    
                    string currFileName = Path.Combine(saveAsDirectoryPath, Path.GetFileName(context.FilePath));
                    // Appends an underscore and the current UTC time to the backup name, so
                    // repeated downloads of the same file keep separate backups.
                    var saveAsPath = currFileName.AppendToFileName("_" + DateTime.UtcNow.ToStandardDateTime());
                    // The save must come first: it moves the open workbook to the backup path, so
                    // the move below can overwrite the local file. If the save fails, nothing is
                    // moved and false is returned without an alert.
                    if (this.TrySaveAs(context, saveAsPath))
                    {
                        LogHelper.Info($"Move file {context.FilePath}, local {context.File.LocalPath}");
                        FilesUtils.MoveOverwrite(data.Item1.Path, context.File.LocalPath);
                        Ctrl.UI.SetLabelText(Ctrl.RM.GetString("OpeningLabel"));
                        return await OpenDownloadedFile(context);
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // The cast to object lets both branches of the conditional share one type, so a
                // non-positive id prints as "latest".
                Ctrl.Alerts.ErrorMessage($"Can't download version = {(versionId <= 0 ? "latest" : (object)versionId)} to {context.File.LocalPath}. {e.Message}");
            }
            finally
            {
                // Runs on every path, including both early returns and the error path.
                Ctrl.UI.EndOperation();
            }
            return false;
        }

        /// <summary>
        /// Launches OpenerExe on the quoted file path and wraps the shell call's result in a
        /// completed task; subclasses may override this.
        /// </summary>
        protected virtual Task<bool> OpenDownloadedFile(ICallContext context)
        {
            return Task.FromResult(Ctrl.ProcessManager.ShellRun(OpenerExe, context.FilePath.AddQuotes()));
        }
        /// <summary>
        /// Returns the cycle tag value only for the "Budget" and "Forecast" scenarios. It returns
        /// null for any other scenario, an empty one, or a missing context or file.
        /// </summary>
        protected string GetCycle(ICallContext context)
        {
            var scenario = context?.File?.GetScenario();
            if (scenario.IsNullOrEmpty())
            {
                return null;
            }

            switch (scenario)
            {
                case "Budget":
                    var budgetTagValue = context.File.GetBudgetCycleTagValue();
                    return budgetTagValue?.value?.ToString();
                case "Forecast":
                    var forecastTagValue = context.File.GetForecastCycleTagValue();
                    return forecastTagValue?.value?.ToString();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Asks the API for the newest version that matches the file's date tag and cycle. It
        /// yields 0 when there is no result or the id is not a positive number, so callers must
        /// treat 0 as failure.
        /// </summary>
        protected async Task<int> GetLatestVersion(ICallContext context, int documentId)
        {
            var date = context.File.GetDateTagValueAsNumberOrNull();
            string cycle = GetCycle(context);
            var latestDocumentResult = await Ctrl.API.GetLatestVersionForDocument(context, documentId, date, cycle, Analytics(context));
            if (latestDocumentResult.Item1 == null || latestDocumentResult.Item1.id.ToIntOrZero() <= 0)
            {
                LogHelper.Error($"Failed to get latest for doc_id={context.File.DocumentId}");
                return 0;
            }
            return latestDocumentResult.Item1.id.ToIntOrZero();
        }
    }
}
