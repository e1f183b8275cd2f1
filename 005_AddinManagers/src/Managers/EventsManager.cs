/*
 * Acts as an event hub for widget, global, dynamic-range and detached-object events. Components
 * raise events through the Raise methods and subscribe through the same object. Three switches
 * gate the Raise methods; when a switch is off, the method returns without calling handlers. A
 * switch does not always match the group an event is declared in, and RaiseGetDocumentV2TaskEvent
 * and RaiseRepairCompleted have no switch at all. Most handlers run synchronously in subscription
 * order on the raising thread. The new-sheet and repair events instead start every handler and
 * await them all together.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Repair;
using AddinInterfaces.Models.Widgets;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AddinInterfaces.Models;
using SyncInterfaces.Models;
using AddinInterfaces.Models.Refresh;
using AddinInterfaces.Interfaces.Data;
using AddinInterfaces.Models.DynamicRanges;
using DotNetUtils;
using System.Collections.Concurrent;

namespace AddinManagers.Managers
{
    public class EventsManager : IWidgetEventsPublisher, IWidgetEventsSubscriber, 
                                 IGlobalEventsPublisher, IGlobalEventsSubscriber,
                                 IDynamicRangeEventsPublisher, IDynamicRangeEventsSubscriber,
                                 IDetachedObjectsEventsPublisher, IDetachedObjectsEventsSubscriber
    {

        // Enables the widget events - default value = true (enable)
        public bool EnableWidgetEvents { get; set; } = true;
        /// <summary>
        /// These four are raised only while EnableWidgetEvents is true.
        /// </summary>
        public event WidgetChangedDelegate BeforeWidgetDelete;
        public event WidgetChangedDelegate AfterWidgetDelete;
        public event WidgetChangedDelegate WidgetAdded;
        public event WidgetChangedDelegate WidgetEdited;

        // Enables the global events - default value = true (enable)
        public bool EnableGlobalEvents { get; set; } = true;
        /// <summary>
        /// Before-and-after login notifications are raised by separate methods, so the order
        /// between them depends on the callers.
        /// </summary>
        public event LoginStatusChanged LoginStatusChanged;
        public event LoginStatusChanged AfterLoginStatusChanged;
        public event FileConnectionChanged AfterFileConnectionChanged;
        public event ElectronGraphicWindowStateChanged ElectronGraphicWindowStateChanged;
        public event FileSavedAs FileSavedAs;
        public event WorksheetSelectionChange WorksheetSelectionChange;
        public event RefreshDelegate RefreshBefore;
        public event RefreshDelegate RefreshAfter;
        public event RefreshDelegate RefreshEnded;
        public event FileAfterLoad FileAfterLoad;
        public event FileBeforeSave FileBeforeSave;
        /// <summary>
        /// The Action-typed events are also raised through the Raise methods, with the same
        /// switches as the delegate-typed ones.
        /// </summary>
        public event Action<ICallContext> FileAfterSave;
        public event BeforeFilterApply BeforeFilterApply;
        public event AfterFilterApply AfterFilterApply;
        public event FileBeforeSubmit FileBeforeSubmit;
        public event FileBeforeLoad FileBeforeLoad;
        public event WidgetDrawDelegate BeforeWidgetDraw;
        public event WidgetDrawDelegate AfterWidgetDraw;
        public event FileAfterUpload FileAfterUpload;
        public event FileAfterLoadDocument FileAfterLoadDocument;
        public event Action<string, FavoriteDrillDowns> FileAfterDrillDownFavoriteChanged;
        public event FileBeforeDrillDown FileBeforeDrillDown;
        public event FileAfterDrillDown FileAfterDrillDown;
        public event FileAfterOpen FileAfterOpen;
        public event WidgetsRefreshDelegate BeforeFunctionsReportsDataRefresh;
        public event WidgetsRefreshDelegate AfterFunctionsReportsDataRefresh;
        public event WidgetsRefreshDelegate BeforeTablesDataRefresh;
        public event WidgetsRefreshDelegate AfterTablesDataRefresh;
        public event NewSheetAdded NewSheetAdded;
        public event NewSheetAdded NewSheetWithDataAdded;
        public event FileRefreshTriggerChanged FileRefreshTriggerChanged;
        public event Action<ICallContext> FileAfterPeriodChanged;
        public event Action<ICallContext, ShouldRefreshChangedEventArgs> FileShouldRefreshChanged;
        public event Action<ICallContext> SettingsChanged;
        public event Action<ICallContext> BeforeWorkbookClose;

        /// <summary>
        /// Raised by RaiseGetDocumentV2TaskEvent, which ignores all switches. It fires either from
        /// a direct call or from RaiseFileShouldRefreshChanged.
        /// </summary>
        public event Action<ICallContext> OnGetDocumentV2Task;

        public void RaiseFileBeforeSubmit(
            ICallContext context, TagConfs tagConfs, TagsValues newTagValues, CycleValues scenarioCycleValues)
        {
            // FileBeforeSubmit is declared with the global events, but only the widget switch
            // gates it.
            if (EnableWidgetEvents == false) return;
            // The null-conditional invoke reads the delegate once, so an unsubscribe between the
            // null check and the call cannot cause a NullReferenceException. A handler that throws
            // stops later handlers and reaches the caller.
            FileBeforeSubmit?.Invoke(context, tagConfs, newTagValues, scenarioCycleValues);
        }

        public void RaiseWidgetBeforeDelete(ICallContext context, Widget widget)
        {
            if (EnableWidgetEvents == false) return;
            BeforeWidgetDelete?.Invoke(context, widget);
        }

        public void RaiseWidgetAfterDelete(ICallContext context, Widget widget)
        {
            if (EnableWidgetEvents == false) return;
            AfterWidgetDelete?.Invoke(context, widget);
        }

        public void RaiseLoginStatusChanged(bool isLogged)
        {
            if (EnableGlobalEvents == false) return;
            // The login-state events pass only the bool and carry no call context.
            LoginStatusChanged?.Invoke(isLogged);
        }
        public void RaiseFileConnectionChanged(ICallContext context, bool isConnected)
        {
            if (EnableGlobalEvents == false) return;
            AfterFileConnectionChanged?.Invoke(context, isConnected);
        }
        public void RaiseAfterLoginStatusChanged(bool isLogged)
        {
            if (EnableGlobalEvents == false) return;
            AfterLoginStatusChanged?.Invoke(isLogged);
        }
        public void RaiseElectronGraphicWindowStateChanged(bool prevState, bool newState)
        {
            if (EnableGlobalEvents == false) return;
            ElectronGraphicWindowStateChanged?.Invoke(prevState, newState);
        }
        public void RaiseFileBeforeSave(ICallContext context)
        {
            if (EnableGlobalEvents == false) return;
            FileBeforeSave?.Invoke(context);
        }
        public void RaiseFileAfterSave(ICallContext context)
        {
            if (EnableGlobalEvents == false) return;
            FileAfterSave?.Invoke(context);
        }
        public void RaiseFileBeforeLoad(ICallContext context)
        {
            if (EnableGlobalEvents == false) return;
            FileBeforeLoad?.Invoke(context);
        }
        public void RaiseFileAfterLoad(ICallContext context)
        {
            if (EnableGlobalEvents == false) return;
            FileAfterLoad?.Invoke(context);
        }
        public void RaiseFileSaveAs(ICallContext context, string prevFileName)
        {
            if (EnableGlobalEvents == false) return;
            FileSavedAs?.Invoke(context, prevFileName);
        }
        public void RaiseWorksheetSelectionChange(ICallContext context)
        {
            if (EnableGlobalEvents == false) return;
            WorksheetSelectionChange?.Invoke(context);
        }
        /// <summary>
        /// The three refresh phases share one delegate type, and each passes uiTriggered through
        /// unchanged.
        /// </summary>
        public void RaiseBeforeRefresh(ICallContext context, bool uiTriggered)
        {
            if (EnableGlobalEvents == false) return;
            RefreshBefore?.Invoke(context, uiTriggered);
        }
        public void RaiseAfterRefresh(ICallContext context, bool uiTriggered)
        {
            if (EnableGlobalEvents == false) return;
            RefreshAfter?.Invoke(context, uiTriggered);
        }
        public void RaiseRefreshEnded(ICallContext context, bool uiTriggered)
        {
            if (EnableGlobalEvents == false) return;
            RefreshEnded?.Invoke(context, uiTriggered);
        }
        public void RaiseWidgetEdited(ICallContext context, Widget widget)
        {
            // Widget edits are gated by the widget switch, like the other widget events.
            if (EnableWidgetEvents == false) return;
            WidgetEdited?.Invoke(context, widget);
        }
        public void RaiseWidgetAdded(ICallContext context, Widget widget)
        {
            if (EnableWidgetEvents == false) return;
            WidgetAdded?.Invoke(context, widget);
        }
        /// <summary>
        /// The filter events are also declared with the global events but are gated by
        /// EnableWidgetEvents.
        /// </summary>
        public void RaiseBeforeFilterApply(ICallContext context)
        {
            if (EnableWidgetEvents == false) return;
            BeforeFilterApply?.Invoke(context);
        }
        public void RaiseAfterFilterApply(ICallContext context)
        {
            if (EnableWidgetEvents == false) return;
            AfterFilterApply?.Invoke(context);
        }
        public void RaiseBeforeWidgetDraw(ICallContext context, Widget widget)
        {
            if (EnableWidgetEvents == false) return;
            BeforeWidgetDraw?.Invoke(context, widget);
        }
        public void RaiseAfterWidgetDraw(ICallContext context, Widget widget)
        {
            if (EnableWidgetEvents == false) return;
            AfterWidgetDraw?.Invoke(context, widget);
        }
        public void RaiseAfterUpload(ICallContext context)
        {
            if (EnableGlobalEvents == false) return;
            FileAfterUpload?.Invoke(context);
        }
        public void RaiseFileAfterLoadDocument(ICallContext context, bool success)
        {
            if (EnableGlobalEvents == false) return;
            FileAfterLoadDocument?.Invoke(context, success);
        }
        public void RaiseAfterDrillDownFavoritesChanged(string documentPath, FavoriteDrillDowns favorites)
        {
            if (EnableGlobalEvents == false) return;
            FileAfterDrillDownFavoriteChanged?.Invoke(documentPath, favorites);
        }
        public void RaiseFileBeforeDrillDown(ICallContext context)
        {
            if (EnableGlobalEvents == false) return;
            FileBeforeDrillDown?.Invoke(context);
        }
        public void RaiseFileAfterDrillDown(ICallContext context)
        {
            if (EnableGlobalEvents == false) return;
            FileAfterDrillDown?.Invoke(context);
        }
        public void RaiseFileAfterOpen(ICallContext context)
        {
            if (EnableGlobalEvents == false) return;
            FileAfterOpen?.Invoke(context);
        }
        public void RaiseBeforeFunctionsDataRefresh(ICallContext context, Widgets functions)
        {
            if (EnableWidgetEvents == false) return;
            BeforeFunctionsReportsDataRefresh?.Invoke(context, functions);
        }
        public void RaiseAfterFunctionsDataRefresh(ICallContext context, Widgets functions)
        {
            if (EnableWidgetEvents == false) return;
            AfterFunctionsReportsDataRefresh?.Invoke(context, functions);
        }
        public void RaiseBeforeTablesDataRefresh(ICallContext context, Widgets tables)
        {
            if (EnableWidgetEvents == false) return;
            BeforeTablesDataRefresh?.Invoke(context, tables);
        }
        /// <summary>
        /// The refresh-trigger, period and should-refresh events are gated by the widget switch, so
        /// turning widget events off also silences these file-level events.
        /// </summary>
        public void RaiseFileRefreshTrigger(ICallContext context, string name)
        {
            if (EnableWidgetEvents == false) return;
            FileRefreshTriggerChanged?.Invoke(context, name);
        }
        public void RaiseFileAfterPeriodChanged(ICallContext context)
        {
            if (EnableWidgetEvents == false) return;
            FileAfterPeriodChanged?.Invoke(context);
        }
        public void RaiseFileShouldRefreshChanged(ICallContext context, ShouldRefreshChangedEventArgs refreshEventArgs)
        {
            if (EnableWidgetEvents == false) return;
            // Subscribers run before the admin follow-up, so a handler that throws prevents the
            // GetDocumentV2 task from being raised.
            FileShouldRefreshChanged?.Invoke(context, refreshEventArgs);

            // Both conditions must hold. For example, reason "RefreshTables" with the
            // "dr_connect_admin" role raises the follow-up, while "RefreshTables" without the
            // role, or any other reason, does not.
            if (AddinAPI.AddinUtils.HasRole("dr_connect_admin") && refreshEventArgs.RefreshReason == "RefreshTables")
            {
                // The follow-up gets a cloned context with a new token instead of the caller's
                // context.
                var clonedContext = CallContext.CloneWithNewToken(context);
                RaiseGetDocumentV2TaskEvent(clonedContext);
            }
        }
        
        public void RaiseGetDocumentV2TaskEvent(ICallContext context)
        {
            // Every call is logged, whether or not anyone has subscribed.
            LogHelper.Info($"{nameof(EventsManager)}:{nameof(RaiseGetDocumentV2TaskEvent)}");
            OnGetDocumentV2Task?.Invoke(context);
        }

        public void RaiseAfterTablesDataRefresh(ICallContext context, Widgets tables)
        {
            if (EnableWidgetEvents == false) return;
            AfterTablesDataRefresh?.Invoke(context, tables);
        }

        /// <summary>
        /// The "data refresh" Raise methods below raise BeforeDataChange and AfterDataChange, so
        /// the method and event names differ.
        /// </summary>
        public event DynamicRangeSchemasDelegate BeforeDataChange;
        public event DynamicRangeSchemasDelegate AfterDataChange;
        public event DynamicRangeDataDelegate BeforeDataFill;

        // Enables the dynamic range events - default value = true (enable)
        public bool EnableDynamicRangeEvents { get; set; } = true;

        /// <summary>
        /// Gated by EnableDynamicRangeEvents, which is separate from the widget and global
        /// switches.
        /// </summary>
        public void RaiseBeforeDynamicRangeDataRefresh(ICallContext context, List<DynamicRangeSchema> schemas)
        {
            if (EnableDynamicRangeEvents == false) return;
            BeforeDataChange?.Invoke(context, schemas);
        }
        public void RaiseAfterDynamicRangeDataRefresh(ICallContext context, List<DynamicRangeSchema> schemas)
        {
            if (EnableDynamicRangeEvents == false) return;
            AfterDataChange?.Invoke(context, schemas);
        }
        /// <summary>
        /// BeforeDataFill handlers receive the new data and args before the fill, so a handler can
        /// act on them before the data is written.
        /// </summary>
        public void RaiseBeforeDynamicRangeDataFill(
            ICallContext context, DynamicRangesSchemas schemas, DynamicRangesData newDatas, DynamicRangeArgs args)
        {
            if (EnableDynamicRangeEvents == false) return;
            BeforeDataFill?.Invoke(context, schemas, newDatas, args);
        }
        public async Task RaiseNewSheetEvent(ICallContext context, string sheetName, bool isEmptySheet)
        {
            if (EnableGlobalEvents == false) return;
            // Only one event is raised per call: NewSheetAdded for an empty sheet, otherwise
            // NewSheetWithDataAdded.
            var subscribers = isEmptySheet ? NewSheetAdded : NewSheetWithDataAdded;
            if (subscribers != null)
            {
                // GetInvocationList calls each handler separately so every returned task is
                // awaited; a plain Invoke would return only the last handler's task. A handler
                // that throws before returning its task stops the handlers after it from starting.
                await Task.WhenAll(
                    Array.ConvertAll(subscribers.GetInvocationList(), e => ((NewSheetAdded)e).Invoke(context, sheetName)));
            }
        }

        public void RaiseSettingsChanged(ICallContext context)
        {
            if (EnableGlobalEvents == false) return;
            SettingsChanged?.Invoke(context);
        }
        public void RaiseBeforeWorkbookClose(ICallContext context)
        {
            if (EnableGlobalEvents == false) return;
            BeforeWorkbookClose?.Invoke(context);
        }

        /// <summary>
        /// The repair-completed event returns a task per handler and is awaited as a whole by
        /// RaiseRepairCompleted.
        /// </summary>
        public event DetachedObjectsRepairCompleted RepairCompleted;

        /// <summary>
        /// Not gated by any switch, so it runs even with all events disabled.
        /// </summary>
        public async Task RaiseRepairCompleted(ICallContext context)
        {
            // Copied to a local so the null check and the invocation list use the same delegate,
            // even if handlers change in between.
            var subscribers = RepairCompleted;
            if (subscribers != null)
            {
                // WhenAll waits for every handler's task. If several fault, awaiting rethrows the
                // first exception.
                await Task.WhenAll(
                    Array.ConvertAll(subscribers.GetInvocationList(), e => ((DetachedObjectsRepairCompleted)e).Invoke(context)));
            }
        }
    }
}
