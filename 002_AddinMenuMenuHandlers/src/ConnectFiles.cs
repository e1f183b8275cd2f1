/*
 * Menu handlers that connect the open document to the TalveZo service, plus Excel and PP variants
 * that differ in the analytics event they report. Do runs ConnectFile inside a UI operation,
 * stores whether it succeeded in _lastFileConnected, and then sends analytics and refreshes
 * schemas only on success. AfterDo later reads the same field to raise the file-connection event.
 * The Excel variant sends collaborators to a server load path instead when a feature flag is on.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using Talvezo.DotNet.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ServiceUtils;
using System;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers
{
    public abstract class ConnectFile : MenuHandlerBase
    {
        /// <summary>
        /// Holds the result of the last ConnectFile call on this handler instance. Do,
        /// RefreshAfterConnect and AfterDo all read it. An early return from Do leaves the previous
        /// value in place.
        /// </summary>
        private bool _lastFileConnected = false;

        public override async Task Do(ICallContext context)
        {
            if (IsRunningOrLoading(context) || context.File == null)
            {
                return;
            }

            try
            {
                await Ctrl.UI.BeginOperation(true, true, context.Cts).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;
                LogHelper.Info($"Connect file {context.FilePath}");
                // Analytics is called here and again below. Each call may build a separate
                // AnalyticsData object when the base returns null.
                _lastFileConnected = await ConnectFile(context, Analytics(context));
                await Ctrl.UI.SynchronizationContext;
                if (_lastFileConnected)
                {
                    Ctrl.API.SendTrackAnalytics(Analytics(context), context.Cts.Token);
                }
                // This runs after a failed connect too. RefreshAfterConnect then skips the schema
                // refresh because the field is false.
                await RefreshAfterConnect(context);
                await Ctrl.UI.SynchronizationContext;
            }
            catch (Exception ex)
            {
                Ctrl.Alerts.ErrorMessage(ex.Message);
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }

        /// <summary>
        /// Starts a nested UI operation and refreshes schemas only if the last connect succeeded.
        /// The finally block ends an operation in both cases. The method always returns true, and
        /// exceptions pass to the caller.
        /// </summary>
        protected async Task<bool> RefreshAfterConnect(ICallContext context)
        {
            try
            {
                if (_lastFileConnected)
                {
                    await Ctrl.UI.BeginOperation(true, true, context.Cts).ConfigureAwait(false);
                    await Ctrl.UI.SynchronizationContext;
                    await Ctrl.WP.RefreshSchemas(context);
                }
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
            return true;
        }

        public override void AfterDo(ICallContext context)
        {
            if (_lastFileConnected)
            {
                Ctrl.GlobalEventsPublisher.RaiseFileConnectionChanged(context, true);
            }
        }

        public override System.Drawing.Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.Upload_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            // Sync-connect mode shows "Connect", otherwise "Upload". GetToolTip picks its text
            // with the same switch.
            return Ctrl.FilesManager.IsSyncConnect() ? Ctrl.RM.GetString("ConnectButton") : Ctrl.RM.GetString("UploadButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            if (context.File == null) { return false; }
            // Enabled only when the user is logged in and the file is writable, idle, not
            // versioned, not blank and not in a protected workbook.
            return Ctrl.WP.IsLoggedIn() && !context.File.IsReadOnly && !IsRunningOrLoading(context)
                && !IsCurrentFileVersioned(context)
                && IsNonBlankFile(context)
                && !IsWorkbookProtected(context);
        }

        public override bool IsVisible(ICallContext context)
        {
            return !IsCurrentFileValidAndVersioned(context);
        }

        public override string GetToolTip(ICallContext context)
        {
            try
            {
                // The checks run in order, so a read-only file shows that reason even if its
                // workbook is also protected.
                if (context.File == null)
                {
                    return string.Empty;
                }
                if (context.File.IsReadOnly)
                {
                    return Ctrl.RM.GetString("FileIsReadOnly");
                }
                if (IsWorkbookProtected(context))
                {
                    return Ctrl.RM.GetString("WorkbookIsProtected");
                }
                return Ctrl.FilesManager.IsSyncConnect() ? $"{Ctrl.RM.GetString("ConnectFileTooltip")} {Ctrl.RM.GetString("TalveZo")}" : $"{Ctrl.RM.GetString("UploadFileTooltip")} {Ctrl.RM.GetString("TalveZo")}";
            }
            catch (Exception ex)
            {
                // A failure is logged and the method falls through to an empty tooltip rather than
                // throwing.
                ExceptionUtils.LogExceptionError(ex, "GetToolTip");                
            }
            return string.Empty;
        }
    }

    [MenuHandler(Names = new string[] { "connect_file" })]
    public class ConnectFileExcel : ConnectFile
    {
        public override async Task Do(ICallContext context)
        {
            try
            {
                if (IsRunningOrLoading(context) || context.File == null)
                {
                    return;
                }
                // The single & evaluates HasFeatureFlag even when the role check fails.
                if (AddinUtils.HasRole("collaborator") & Ctrl.AddinManager.HasFeatureFlag("use_new_table_perms"))
                {
                    await Ctrl.UI.BeginOperation(true, true, context.Cts).ConfigureAwait(false);
                    await Ctrl.UI.SynchronizationContext;
                    Ctrl.WP.InitProperties(context.RunningApp);
                    AnalyticsData analyticData = Analytics(context);
                    // In this branch collaborators load the server's copy of the file rather than
                    // connecting it. On failure they get an info message instead.
                    var result = await Ctrl.WP.LoadFileDataFromServer(context, analyticData).ConfigureAwait(false);
                    await Ctrl.UI.SynchronizationContext;
                    if (!result.Success)
                    {
                        Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("CollaboratorFileboxMessage"), false, "Close");
                    }
                    else
                    {
                        Ctrl.API.SendTrackAnalytics(analyticData, context.Cts.Token);
                    }
                    // The early return below still runs the finally block, so EndOperation is
                    // called.
                    analyticData = null;
                    
                    return;
                }
                else
                {
                    await base.Do(context).ConfigureAwait(false);
                    await Ctrl.UI.SynchronizationContext;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here rather than shown as an alert.
                ExceptionUtils.LogExceptionError(ex, "ConnectFileExcel");                
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            // The base value is used when present. Otherwise a CONNECT_FILE event is built from
            // the context.
            return base.Analytics(context) ?? new AnalyticsDataExcel(AnalyticsConstants.CONNECT_FILE, context);
        }

        public override string GetLabel(ICallContext context)
        {
            // CSV files get an upload-CSV label regardless of sync-connect mode.
            if (ExcelUtils.IsCsvFile(context.FilePath)) { return Ctrl.RM.GetString("UploadCSVButton"); }
            return base.GetLabel(context);
        }
    }

    [MenuHandler(Names = new string[] { "connect_file_pp" })]
    public class ConnectFilePP : ConnectFile
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            // Same fallback as the Excel handler, but reports PP_CONNECT_FILE.
            return base.Analytics(context) ?? new AnalyticsDataExcel(AnalyticsConstants.PP_CONNECT_FILE, context);
        }
    }
}
