/*
 * Finds spreadsheet objects whose references have become detached and lets the user repair or
 * remove them. The menu command asks for confirmation and runs two named-range resolvers from the
 * data-errors tester. It then asks the detached-objects manager for the list and, if that list is
 * not empty, opens a modeless dialog whose repair and remove events call back into this class. The
 * same dialog also opens for a single sheet when a sheet with data is added and the document
 * setting allows it. Long steps run inside a UI busy operation that a finally block ends, and each
 * await using ConfigureAwait(false) is followed by a return to the UI synchronization context
 * before the UI is touched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Interfaces.Repair;
using AddinUI;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using AddinMenu.MenuHandlers.Options;

namespace AddinMenu.MenuHandlers.Options
{
    [MenuHandler(Names = new[] { "sync_objects" })]
    public class SyncObjectsMenu : MenuHandlerBase
    {
        // The handler's name in the log lines.
        private string Name => GetType().Name;

        #region MenuHandlerBase

        // Holds the most recently shown dialog; each call to ShowDialog replaces it with a new
        // instance.
        private SyncObjectsDlg _dlg;

        public override void Init()
        {
            base.Init();
            // Subscribed after base initialisation, so copied or new sheets with data can open the
            // dialog without the menu being clicked.
            Ctrl.GlobalEvents.NewSheetWithDataAdded += GlobalEventsOnNewSheetWithDataAdded;
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.SYNC_OBJECTS_RIBBON, context);
        }

        /// <summary>
        ///     Detached objects handler -
        ///     clean up named ranges, scan detached objects
        ///     and open a dialog to repair or remove them if any exist.
        /// </summary>
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info(Name);
            try
            {
                try
                {
                    // Sent before the confirmation prompt, so a click counts even when the user
                    // answers No.
                    Ctrl.API.SendTrackAnalytics(Analytics(context), context.Cts.Token);

                    if (MessageBox.Show(Ctrl.RM.GetString("SyncObjectPreOperationMessage"), Ctrl.RM.GetString(@"AppTitle"),
                            MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.No)
                    {
                        Ctrl.UI.InvalidateRibbon();
                        return;
                    }

                    // The await resumes off the UI thread because of ConfigureAwait(false), so the
                    // next line switches back before any UI or document work.
                    await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString(@"SyncObjectPreOperationStatus")).ConfigureAwait(false);
                    await Ctrl.UI.SynchronizationContext;

                    // A resolver missing by this name returns null and the step is skipped; the
                    // duplicate clean-up finishes before the reference clean-up starts.
                    var duplicateResolver = Ctrl.DataErrorsTester.GetByName(@"DuplicateNamedRanges");
                    if (duplicateResolver != null)
                    {
                        await duplicateResolver.TryResolve(context, Ctrl).ConfigureAwait(false);
                        await Ctrl.UI.SynchronizationContext;
                        // Success logs a non-blank Summary at Info and failure logs a non-blank
                        // Error at Warn; a failed resolver does not stop the scan that follows.
                        if (duplicateResolver.Result.Success)
                        {
                            if (!StringUtils.IsNullOrWhiteSpace(duplicateResolver.Result.Summary))
                                LogHelper.Info($@"{Name} Handle DuplicateNamedRanges --> result:{duplicateResolver.Result.Summary}");
                        }
                        else
                        {
                            if (!StringUtils.IsNullOrWhiteSpace(duplicateResolver.Result.Error))
                                LogHelper.Warn($@"{Name} Handle DuplicateNamedRanges --> error:{duplicateResolver.Result.Error}");
                        }
                    }

                    var refResolver = Ctrl.DataErrorsTester.GetByName(@"RemoveRefNamedRanges");
                    if (refResolver != null)
                    {
                        await refResolver.TryResolve(context, Ctrl).ConfigureAwait(false);
                        await Ctrl.UI.SynchronizationContext;
                        if (refResolver.Result.Success)
                        {
                            if (!StringUtils.IsNullOrWhiteSpace(refResolver.Result.Summary))
                                LogHelper.Info($@"{Name} Handle RemoveRefNamedRanges --> result:{refResolver.Result.Summary}");
                        }
                        else
                        {
                            if (!StringUtils.IsNullOrWhiteSpace(refResolver.Result.Error))
                                LogHelper.Warn($@"{Name} Handle RemoveRefNamedRanges --> error:{refResolver.Result.Error}");
                        }
                    }

                    // Scans the whole workbook (no sheet name) after both named-range clean-ups
                    // have run.
                    var detachedObjects = GetDetachedObjects(context);
                    // Ended before the dialog or message box appears so the busy state does not
                    // cover it; the finally block calls EndOperation again.
                    Ctrl.UI.EndOperation();

                    if (detachedObjects != null && detachedObjects.Count > 0)
                    {
                        Ctrl.API.SendTrackAnalytics(new AnalyticsDataExcel(AnalyticsConstants.SYNC_OBJECTS_RIBBON_FOUND_ITEMS, context), context.Cts.Token);
                        ShowDialog(context, detachedObjects);
                    }
                    else
                    {
                        MessageBox.Show(Ctrl.RM.GetString(@"SyncObjectNotFoundMessage"), Ctrl.RM.GetString(@"AppTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        Ctrl.UI.InvalidateRibbon();
                        LogHelper.Info($"{Name} no objects found");
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed here, so the awaiting caller never sees an
                    // exception from this command.
                    ExceptionUtils.LogExceptionError(ex, Name);
                }
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }

        private void ShowDialog(ICallContext context, List<IDetachedObject> detachedObjects)
        {
            // Show is non-modal and returns at once, so Do completes while the dialog stays open;
            // Repair and Remove run later from the dialog's events.
            PrepareModalessDialog();
            _dlg = new SyncObjectsDlg
            {
                Context = context,
                ControlObjects = Ctrl,
                DetachedObjects = detachedObjects
            };
            _dlg.RepairObjects += Repair;
            _dlg.RemoveObjects += Remove;
            _dlg.Show(AddinManager.CurrentContext().ActiveWin32Window());
        }

        // Runs in rounds until it is cancelled, nothing is left, or the user declines a retry.
        // Example: 5 objects are sent and 2 stay detached, so a partial warning reports 2 of 5; on
        // Try Again only those 2 are repaired, and a later partial warning still compares against
        // the original 5. Being async void, it cannot be awaited and relies on its own try/catch.
        private async void Repair(ICallContext context, List<IDetachedObject> detachedObjects)
        {
            // Repairs, refreshes, and offers another go for the objects that are still detached.
            var pending = detachedObjects;
            while (true)
            {
                List<IDetachedObject> stillDetached = pending;
                bool contextCancelled = false;
                // Each round gets its own cancellation source, so cancelling one round does not
                // cancel the dialog's context; the using disposes it when the round ends.
                var repairContext = CallContext.CloneWithNewToken(context);
                try
                {
                    try
                    {
                        using (repairContext.Cts)
                        {
                            await Ctrl.UI.BeginOperation(true, true, repairContext.Cts, Ctrl.RM.GetString(@"SyncObjectOperationStatus")).ConfigureAwait(false);
                            await Ctrl.UI.SynchronizationContext;
                            LogHelper.Info($"{Name} Repair --> handling {pending.Count} objects: " + StringUtils.MapJoin(pending, o => o.Description, "\r\n"));
                            Ctrl.API.SendTrackAnalytics(new AnalyticsDataExcel(AnalyticsConstants.SYNC_OBJECTS_RUN_REPAIR, repairContext), repairContext.Cts.Token);

                            await Ctrl.DetachedObjectsManager.RepairDetachedObjects(repairContext, pending).ConfigureAwait(false);
                            // Read right after the repair; if set, the rescan is skipped and every
                            // pending object is treated as still detached.
                            contextCancelled = repairContext.Cts.IsCancellationRequested;
                            await Ctrl.UI.SynchronizationContext;

                            stillDetached = contextCancelled ? pending : StillDetachedAmong(repairContext, pending);
                            // Also catches a cancellation requested during the rescan.
                            contextCancelled |= repairContext.Cts.IsCancellationRequested;
                            LogHelper.Info($"{Name} Repair --> refreshing, stillDetached={stillDetached.Count}");

                            // Tables, the repair-completed event and highlights are refreshed even
                            // after a cancellation, using the same possibly cancelled context.
                            await Ctrl.WP.RefreshTablesAndFunctions(repairContext).ConfigureAwait(false);
                            await Ctrl.UI.SynchronizationContext;
                            await Ctrl.DetachedObjectsEventsPublisher.RaiseRepairCompleted(repairContext).ConfigureAwait(false);
                            await Ctrl.UI.SynchronizationContext;
                            await Ctrl.HighlightObjectsManager.RefreshHighlights(repairContext);
                            await Ctrl.UI.SynchronizationContext;
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, $"{Name} Repair");
                    }
                }
                finally
                {
                    Ctrl.UI.EndOperation();
                }

                // If an exception occurs before the rescan, stillDetached keeps the pending list
                // and contextCancelled stays false, so the user is offered a retry of the same
                // objects.
                if (contextCancelled || stillDetached.Count == 0)
                    break;

                bool partial = stillDetached.Count < detachedObjects.Count;
                // Returning false (the Close button) ends the loop without another round.
                if (!Ctrl.Alerts.WarnMessage(partial
                        ? string.Format(Ctrl.RM.GetString("SyncObjectsRepairPartial"), stillDetached.Count, detachedObjects.Count)
                        : Ctrl.RM.GetString("SyncObjectsRepairFailed"),
                    true, Ctrl.RM.GetString(@"TryAgainButton"), Ctrl.RM.GetString(@"CloseButton"),
                    Ctrl.RM.GetString(partial ? @"SyncObjectsRepairPartialTitle" : @"SyncObjectsRepairFailedTitle")))
                {
                    LogHelper.Info($"{Name} Repair --> declined for {stillDetached.Count} objects");
                    break;
                }

                pending = stillDetached;
            }
        }

        // Identity used to match a rescanned object to one that was asked for, e.g.
        // "Table|7|Sheet1"; the comparer in StillDetachedAmong makes the match case-insensitive.
        internal static string Key(IDetachedObject o) => $"{o.ObjectType}|{o.Id}|{o.WorksheetName}";

        // Of the given detached objects, the ones that are still detached - matched by 'Key'.
        internal List<IDetachedObject> StillDetachedAmong(ICallContext context, List<IDetachedObject> asked)
        {
            // Duplicate keys in the request collapse into one set entry; objects that are newly
            // detached but were not asked for are left out of the result.
            var wanted = new HashSet<string>(asked.Select(Key), StringComparer.OrdinalIgnoreCase);
            return GetDetachedObjects(context).Where(o => wanted.Contains(Key(o))).ToList();
        }

        // Runs a single pass with no rescan or retry, and afterwards refreshes only highlights,
        // not tables and functions.
        private async void Remove(ICallContext context, List<IDetachedObject> detachedObjects)
        {
            try
            {
                try
                {
                    context = CallContext.CloneWithNewToken(context);
                    // Replaces the parameter with a clone holding a fresh token source, which the
                    // using disposes after the removal.
                    using (context.Cts)
                    {
                        // Each description is followed by CRLF for the log line; an empty list
                        // gives an empty plan.
                        var plan = detachedObjects.Aggregate(string.Empty, (current, detachedObject) => current + detachedObject.Description + "\r\n");
                        await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString(@"SyncObjectOperationStatus")).ConfigureAwait(false);
                        await Ctrl.UI.SynchronizationContext;

                        LogHelper.Info($"{Name} Remove --> handling {detachedObjects.Count} objects: {plan}");
                        Ctrl.API.SendTrackAnalytics(new AnalyticsDataExcel(AnalyticsConstants.SYNC_OBJECTS_RUN_REMOVE, context), context.Cts.Token);

                        await Ctrl.DetachedObjectsManager.RemoveDetachedObjects(context, detachedObjects).ConfigureAwait(false);
                        await Ctrl.UI.SynchronizationContext;
                        await Ctrl.HighlightObjectsManager.RefreshHighlights(context);
                        await Ctrl.UI.SynchronizationContext;
                        LogHelper.Info($"{Name} Remove --> done");
                    }
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, $"{Name} Repair");
                }
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }

        /// <summary>
        ///     Get detached objects, optionally only those of the given sheet
        /// </summary>
        private List<IDetachedObject> GetDetachedObjects(ICallContext context, string sheetName = null)
        {
            return Ctrl.DetachedObjectsManager.GetDetachedObjects(context, sheetName);
        }

        /// <summary>
        /// Fires on new Sheet with data once . scan the sheet for objects with detached references
        /// </summary>
        private Task GlobalEventsOnNewSheetWithDataAdded(ICallContext context, string sheetName)
        {
            // The per-document setting decides whether copied sheets are scanned at all.
            if (!Ctrl.DataStorage.IsSyncObjectsOnCopiedSheet(context.RunningApp.Document))
            {
                LogHelper.Info($"{Name} GlobalEventsOnNewSheetWithDataAdded {sheetName} -->  SyncObjectsOnCopiedSheet is disabled");
                return Task.CompletedTask;
            }

            // Limited to the added sheet, unlike the menu command's whole-workbook scan.
            var detachedObjects = GetDetachedObjects(context, sheetName);

            if (detachedObjects != null && detachedObjects.Count > 0)
            {
                Ctrl.API.SendTrackAnalytics(new AnalyticsDataExcel(AnalyticsConstants.SYNC_OBJECTS_COPY_SHEET_FOUND_ITEMS, context), context.Cts.Token);
                ShowDialog(context, detachedObjects);
            }

            return Task.CompletedTask;
        }
        
        #endregion

        #region Ribbon

        public override Bitmap GetBitmap(ICallContext context)
        {
            // Null means the ribbon button carries no image.
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString(@"SyncObjects");
        }

        public override bool IsEnabled(ICallContext context)
        {
            // Checks short-circuit left to right, so login and file checks are skipped while
            // something is running or loading; CSV files are always disabled.
            return !IsRunningOrLoading(context, false) && Ctrl.WP.IsLoggedIn() && IsNonBlankFile(context) && !context.File.LocalPath.IsCsvFile();
        }

        public override string GetToolTip(ICallContext context)
        {
            return Ctrl.RM.GetString(@"SyncObjectsToolTip");
        }

        public override bool IsLoggedOutVisible(ICallContext context)
        {
            // The button stays visible when logged out, but IsEnabled then returns false because
            // it requires a login.
            return true;
        }

        #endregion
    }
}
