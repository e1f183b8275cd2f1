/*
 * Menu handler registered as "process_name" that shows the process the current file is connected
 * to and lets the user switch to a sibling process. Do opens SiblingLists only when the document's
 * bucket has siblings; after OK, ExitResult selects ConnectToExisting for submit or DoDownload for
 * download, each inside a UI operation that the finally block ends. GetFileBoxTitle takes the name
 * from the server data for the file path, or falls back to the not-connected resource text, and
 * GetLabel and GetToolTip are built on it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinMenu.Properties;
using AddinAPI;
using AddinManagers.Helpers;
using AddinMenu.MenuHandlers.Logic;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using SyncInterfaces.Helpers;

namespace AddinMenu.MenuHandlers
{
    [MenuHandlerAttribute(Names = new[] { "process_name" })]
    public class ProcessName : LatestNotLatestExcel, IFileBoxTitle
    {
        // Its resource text is what GetFileBoxTitle returns for an unconnected file, and GetLabel
        // compares against that text so it is not escaped.
        private const string ProcessNotConnectedResourceKey = "ProcessNotConnected";

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("ProcessName->Do");

            // The ?. covers a missing Document; without a bucket or with an empty sibling list
            // there is nothing to choose, so Do only logs.
            if (context.File.Document?.bucket_obj == null
                || context.File.Document.bucket_obj.siblings.IsNullOrEmpty())
            {
                LogHelper.Info("ProcessName-> no siblings for this process.");
                return;
            }

            using (var siblingsForm = new SiblingLists { ControlObjects = Ctrl, Context = context })
            {
                // The dialog is owned by the active window; any result other than OK ends Do
                // without any server call.
                if (siblingsForm.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window()) != DialogResult.OK)
                {
                    return;
                }

                {
                    try
                    {
                        // An ExitResult other than submit or download matches no case, so nothing
                        // runs, yet the finally block still calls EndOperation.
                        switch (siblingsForm.ExitResult)
                        {
                            case SiblingLists.ExitCommand.submit:
                                {
                                    LogHelper.Info("ProcessName->submit");
                                    // Unlike PeriodName, this operation is given context.Cts; the
                                    // following await brings execution back to the UI context
                                    // before the server call.
                                    await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("CommittingData")).ConfigureAwait(false);
                                    await Ctrl.UI.SynchronizationContext;
                                    // The chosen target's name and id are passed with the current
                                    // version's tags and the document scenario; a false result
                                    // shows an error message instead of throwing.
                                    var result = await ConnectToExisting(context, siblingsForm.TargetFilebox.name, siblingsForm.TargetFilebox.id.ToIntOrZero(), context.File.DocumentVersion.tags, context.File.Document.Scenario, Analytics(context));
                                    if (!result)
                                    {
                                        Ctrl.Alerts.ErrorMessage("Failed to upload file.");
                                    }
                                    break;
                                }
                            case SiblingLists.ExitCommand.download:
                                {
                                    LogHelper.Info("ProcessName->download");
                                    await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("DownloadingFile")).ConfigureAwait(false);
                                    await Ctrl.UI.SynchronizationContext;
                                    var result = await DoDownload(context, siblingsForm.TargetFilebox.id.ToIntOrZero());
                                    if (!result)
                                    {
                                        Ctrl.Alerts.ErrorMessage("Failed to download file.\r\nCheck if there are existing versions on the server.");
                                    }
                                    break;
                                }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are only logged here, so the user gets no message when a
                        // connect or download throws.
                        ExceptionUtils.LogExceptionError(ex, "ProcessName");
                    }
                    finally
                    {
                        Ctrl.UI.EndOperation();
                    }
                }
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Process_32x32;
        }

        // Ampersands are doubled so the menu text shows "R&D" as written instead of taking "&" as
        // an access-key marker; the not-connected text is left as is. A null or empty value comes
        // back without the process prefix.
        public override string GetLabel(ICallContext context)
        {
            var value = GetFileBoxTitle(context);
            if (!StringUtils.IsNullOrWhiteSpace(value) && value != Ctrl.RM.GetString(ProcessNotConnectedResourceKey))
            {
                value = value.Replace("&", "&&");
            }

            if (!string.IsNullOrEmpty(value))
            {
                return $"{Ctrl.RM.GetString("ProcessLabel")} {value}";
            }

            return value;
        }

        public string GetFileBoxTitle(ICallContext context)
        {
            if (context.File == null)
            {
                return "";
            }
            // Server data is looked up, or created, by file path, and a missing or invalid version
            // counts as not connected.
            var serverData = Ctrl.WP.GetOrCreateServerData(context.FilePath);
            if (serverData == null ||
                !serverData.IsValidDocumentVersion())
            {
                return Ctrl.RM.GetString(ProcessNotConnectedResourceKey);
            }
            return serverData.FileBoxName;
        }

        public override bool IsEnabled(ICallContext context)
        {
            // National file version of a split file - user can't activate other processes (All processes are connected from the start)
            if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl)) {
                return false;
            }

            return IsValidFileAndNotLoading(context).Result;
        }

        // Only split files in restricted mode get the split tooltip; otherwise the label is
        // reused, with the file status appended when the file has that tag.
        public override string GetToolTip(ICallContext context)
        {
            // Process info not needed in the tooltip, as it already exists in ProcessName's label and main label/tooltip, plus the tooltip
            // for the split comes only when split file is in restricted mode, in which case this will not be shown (since process button is disabled)
            if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
            {
                return SplitFileHelper.GetSplitFileTooltip(Ctrl);
            }

            try
            {
                var tooltip = GetLabel(context);
                if (context.File.HasFileStatusTag())
                {
                    tooltip = tooltip +
                              ", " + CommonTagNames.FILE_STATUS + ": " + context.File.FileStatusValue();
                }
                return tooltip;
            }
            catch (Exception ex)
            {
                // Any failure while building the tooltip is logged as a warning, and an empty
                // tooltip is returned.
                ExceptionUtils.LogExceptionWarn(ex);
            }
            return "";
        }
    }
}
