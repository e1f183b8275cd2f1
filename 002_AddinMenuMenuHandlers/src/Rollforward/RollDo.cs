/*
 * Holds the shared logic of the roll-forward and roll-backward commands, while each subclass
 * supplies a column step (Move) and a period offset (AddPeriod). Do collects the named ranges that
 * carry the roll-forward prefix. If the workbook is unprotected, it asks RollForwardManager to
 * move each range with Move. It then submits the file through a transform that shifts the period
 * tag by AddPeriod and refreshes tables and functions. The busy operation is ended in finally
 * whatever happens.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinMenu.Properties;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using SyncInterfaces.Helpers;
using System;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Rollforward
{
    public abstract class RollDo : MenuHandlerBase
    {
        /// <summary>
        /// Maps a range to its destination; RollForwardManager.RollForwardDo gets this method as a
        /// delegate for each item.
        /// </summary>
        protected abstract Microsoft.Office.Interop.Excel.Range Move(Microsoft.Office.Interop.Excel.Range from);
        protected abstract int AddPeriod { get; }
       
        public override async Task Do(ICallContext context)
        {
            try
            {
                LogHelper.Info("RollDo Do");
                NamedRangeItems items = GetRangeObjects(context, RollforwardNames.RollforwardPrefix);

                // For a protected workbook, nothing is moved or submitted and only an info message
                // is shown.
                if (!IsWorkbookProtected(context))
                {
                    // Ranges are moved before the busy operation opens, so the submit below sees
                    // the moved ranges.
                    foreach (NamedRangeItem item in items)
                    {
                        Ctrl.RollForwardManager.RollForwardDo(item, Move);
                    }

                    await Ctrl.UI.BeginOperation(true, false, null, Ctrl.RM.GetString("CommittingData")).ConfigureAwait(false);

                    await Ctrl.UI.SynchronizationContext;
                    LogHelper.Info($"rolldo->Before submitting file {context.FilePath}");

                    // The transform tries to shift the period in tags_config by AddPeriod, only
                    // logs if that fails, and returns the same object, so the submit goes ahead
                    // either way.
                    var submitResult = await SubmitFile(context, v =>
                    {
                        if (!TagHelper.TrySetNextPrevPeriod(context.File.Document.tags_config, v, AddPeriod))
                        {
                            LogHelper.Info($"rolldo->Before submitting file {context.FilePath} - failed to set next period");
                        }
                        return v;
                    }).ConfigureAwait(false);//when updating data we need to avoid deadlock on UI thread

                    await Ctrl.UI.SynchronizationContext;
                    LogHelper.Info($"rolldo->After submitting file {context.FilePath} result={submitResult}");

                    // Runs only after the submit has finished and control is back on the UI
                    // context.
                    await (Ctrl.WP.RefreshTablesAndFunctions(context)).ConfigureAwait(false);

                    await Ctrl.UI.SynchronizationContext;
                    submitResult = null;

                }
                else
                {
                    Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("RollDoProtectedMessage"), false);
                }
            }
            catch (Exception e)
            {
                Ctrl.Alerts.ErrorMessage(e.Message, false);
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }

        public override System.Drawing.Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        /// <summary>
        /// All five conditions must hold, and short-circuit evaluation means the named-range check
        /// runs last.
        /// </summary>
        public override bool IsEnabled(ICallContext context)
        {
            return IsCurrentFileValidAndVersioned(context) 
                && !Ctrl.WP.IsFileLoading(context) 
                && !AddinManager.LockUI 
                && !IsWorkbookProtected(context) 
                && IsEnabledByNamedRange(context);
        }

        public override string GetToolTip(ICallContext context)
        {
            try
            {
                // With no file the tooltip is empty; an exception is logged and falls through to
                // the base tooltip.
                if (context.File == null) return "";
                if (!IsEnabledByNamedRange(context)) return Ctrl.RM.GetString("SubmitDisabledRange");
            }
            catch (Exception e)
            {
                DotNetUtils.ExceptionUtils.LogExceptionError(e, "GetToolTip");
            }
            return base.GetToolTip(context);
        }

    }
}
