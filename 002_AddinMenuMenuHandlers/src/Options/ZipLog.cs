/*
 * Ribbon command zip_log_ribbon, also run by the Events dialog's Zip Logs button. It starts a UI
 * operation with a wait message, writes a block of state lines to the log for each open workbook,
 * zips files through ServiceUtils and opens Explorer on the folder of the returned zip path.
 * Errors are logged, and EndOperation runs in finally, so the operation begun at the start is
 * always closed. Like EventsLog, it has no image, takes its label from a resource, stays visible
 * when logged out and is disabled for CSV files.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using ServiceUtils;
using ProcessUtils = Talvezo.DotNet.WinUtils.ProcessUtils;
using Path = System.IO.Path;

namespace AddinMenu.MenuHandlers.Options
{
    [MenuHandler(Names = new[] { "zip_log_ribbon" })]
    public class ZipLog : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("ZipLog");

            try
            {
                // ConfigureAwait(false) lets the continuation run off the caller's context, so the
                // next line awaits Ctrl.UI.SynchronizationContext before LogState touches the
                // Excel workbooks.
                await Ctrl.UI.BeginOperation(true, true, context.Cts, "This might take a minute or two...").ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;

                LogState(context);

                var file = await ServiceUtils.ServiceUtils.ZipFilesAndReturnFile(AddinManager.AppContext);

                // Opens the folder that contains the zip, not the zip file itself.
                ProcessUtils.OpenFileExplorer(Path.GetDirectoryName(file));
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "ZipLog");
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }

        private void LogState(ICallContext rootContext)
        {
            LogHelper.Info("LogState");

            try
            {
                // Workbooks are enumerated as dynamic objects; a failure while enumerating is
                // caught by the outer handler, while a failure on one workbook is caught inside
                // the loop and the next workbook is still logged.
                foreach (dynamic dynamicWb in rootContext.RunningApp.App.AsExcelApp().Workbooks)
                {
                    try
                    {
                        var context = Ctrl.AddinManager.CurrentContext(dynamicWb, dynamicWb.FullName);
                        using (CancellationTokenSource cts = new CancellationTokenSource())
                        {
                            // Each workbook gets a fresh CancellationTokenSource, which the using
                            // block disposes at the end of the iteration; the server data is
                            // whatever Ctrl.WP.GetOrCreateServerData returns for that workbook's
                            // file.
                            CallContext callContext = new CallContext(Ctrl.WP.GetOrCreateServerData(context.File), Ctrl.UI)
                            {
                                Cts = cts,
                                RunningApp = context,
                            };

                            LogHelper.Info($"File={callContext.FilePath}");

                            // Path.GetExtension keeps the leading dot, so a path ending in
                            // Book1.xlsx logs Extension=.xlsx.
                            LogHelper.Info($"Extension={Path.GetExtension(callContext.FilePath)}");

                            LogHelper.Info($"IsLoading={Ctrl.WP.IsFileLoading(callContext)}");
                            LogHelper.Info($"AutoCalculate={Ctrl.WP.IsAutoCalculateMode(callContext)}");
                            LogHelper.Info($"IsReadyOnly={callContext.File.IsReadOnly}");
                            // IsSyncConnect here and IsLoggedIn below take no workbook argument,
                            // so each workbook's block repeats whatever they return.
                            LogHelper.Info($"IsSyncConnects={Ctrl.FilesManager.IsSyncConnect()}");
                            LogHelper.Info($"IsWorkbookProtected={callContext.RunningApp.Document.AsWorkbook().IsProtected()}");
                            LogHelper.Info($"IsLoggedIn={Ctrl.WP.IsLoggedIn()}");
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, "LogState - inner");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "LogState");
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("ZipLogsButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            return !ExcelUtils.IsCsvFile(context.FilePath);
        }

        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }
    }
}
