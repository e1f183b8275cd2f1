/*
 * Acts as one hub where add-in code both raises and subscribes to events: widget changes, dynamic
 * range refreshes, global file and session events, detached-object repair and function status
 * after calculation. Most Raise methods first check one of three enable flags and, if it is on,
 * invoke the matching event synchronously, so with no subscribers nothing happens.
 * RaiseNewSheetEvent and RaiseRepairCompleted instead call each subscriber on its own and await
 * all of their returned tasks together. RaiseFileShouldRefreshChanged can chain into
 * RaiseGetDocumentV2TaskEvent with a cloned context. The flags are plain shared properties read at
 * raise time, so changing one affects every later raise but leaves existing subscriptions in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Data;
using AddinInterfaces.Interfaces.FunctionStatusUpdate;
using SyncInterfaces.Models;
using AddinInterfaces.Interfaces.Repair;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Refresh;
using AddinInterfaces.Models.Widgets;
using Talvezo.DotNet.Utils.Logging;
using AddinAPI;

namespace AddinManagers.Managers
{
    /// <summary>
    /// One instance serves every publisher and subscriber interface listed, so handlers attach to
    /// the same object whose Raise methods fire them; code holding only a subscriber interface
    /// cannot raise, and vice versa.
    /// </summary>
    public class EventsManager : IWidgetEventsPublisher
        , IWidgetEventsSubscriber
        , IGlobalEventsPublisher
        , IGlobalEventsSubscriber
        , IDynamicRangeEventsPublisher
        , IDynamicRangeEventsSubscriber
        , IDetachedObjectsEventsPublisher
        , IDetachedObjectsEventsSubscriber
        , IDrFunctionEventsPublisher
        , IDrFunctionEventsSubscriber
    {
        #region Public Properties

        #region Turn on/off certain event groups

        /// <summary>
        /// Gates more than the widget events declared below: filter apply, widget draw, functions
        /// and tables refresh, refresh trigger, period change, should-refresh and FileBeforeSubmit
        /// also check this flag, even though those events are declared in the global group.
        /// </summary>
        public bool EnableWidgetEvents { get; set; } = true;
        /// <summary>
        /// Gates login, file lifecycle, drill-down, new sheet, settings, workbook close and the
        /// function AfterCalculate raise; it does not gate RaiseGetDocumentV2TaskEvent or
        /// RaiseRepairCompleted.
        /// </summary>
        public bool EnableGlobalEvents { get; set; } = true;
        /// <summary>
        /// Only the three dynamic range Raise methods below read this flag.
        /// </summary>
        public bool EnableDynamicRangeEvents { get; set; } = true;

        #endregion

        #endregion

        #region Widget Events (Publisher + Subscriber) 

        /// <summary>
        /// Widget-level events; each handler receives the call context plus the affected widget.
        /// </summary>
        public event WidgetChangedDelegate BeforeWidgetDelete;
        public event WidgetChangedDelegate AfterWidgetDelete;
        public event WidgetChangedDelegate WidgetAdded;
        public event WidgetChangedDelegate WidgetEdited;

        /// <summary>
        /// Checks the widget flag although FileBeforeSubmit is declared with the global events, so
        /// disabling widget events also silences submit notifications.
        /// </summary>
        public void RaiseFileBeforeSubmit(ICallContext context, TagConfs tagConfs, TagsValues newTagValues, CycleValues scenarioCycleValues)
        {
            if (EnableWidgetEvents == false)
                return;

            // The null-conditional invoke reads the delegate once; if a handler throws, later
            // handlers in the invocation list are skipped and the exception reaches the caller.
            FileBeforeSubmit?.Invoke(context, tagConfs, newTagValues, scenarioCycleValues);
        }

        /// <summary>
        /// Raise WidgetBeforeDelete events
        /// </summary>
        public void RaiseWidgetBeforeDelete(ICallContext context, Widget widget)
        {
            if (EnableWidgetEvents == false)
                return;

            // Handlers run synchronously before this method returns, so the caller continues with
            // the deletion only after every subscriber has finished.
            BeforeWidgetDelete?.Invoke(context, widget);
        }

        /// <summary>
        /// Raise WidgetAfterDelete events
        /// </summary>
        public void RaiseWidgetAfterDelete(ICallContext context, Widget widget)
        {
            if (EnableWidgetEvents == false)
                return;

            AfterWidgetDelete?.Invoke(context, widget);
        }

        #endregion

        #region DynamicRange Events (Publisher + Subscriber)

        /// <summary>
        /// Subscribers attach to BeforeDataChange and AfterDataChange, which are raised by
        /// RaiseBeforeDynamicRangeDataRefresh and RaiseAfterDynamicRangeDataRefresh respectively.
        /// </summary>
        public event DynamicRangeSchemasDelegate BeforeDataChange;
        public event DynamicRangeSchemasDelegate AfterDataChange;
        /// <summary>
        /// Unlike the two refresh events, this one also receives the new data and the fill
        /// arguments alongside the schemas.
        /// </summary>
        public event DynamicRangeDataDelegate BeforeDataFill;

        public void RaiseBeforeDynamicRangeDataRefresh(ICallContext context, List<DynamicRangeSchema> schemas)
        {
            if (EnableDynamicRangeEvents == false)
                return;

            BeforeDataChange?.Invoke(context, schemas);
        }

        public void RaiseAfterDynamicRangeDataRefresh(ICallContext context, List<DynamicRangeSchema> schemas)
        {
            if (EnableDynamicRangeEvents == false)
                return;

            AfterDataChange?.Invoke(context, schemas);
        }
        
        /// <summary>
        /// Passes the schemas, the data about to be filled and the arguments unchanged to every
        /// BeforeDataFill handler.
        /// </summary>
        public void RaiseBeforeDynamicRangeDataFill(ICallContext context, DynamicRangesSchemas schemas, DynamicRangesData newDatas, DynamicRangeArgs args)
        {
            if (EnableDynamicRangeEvents == false)
                return;

            BeforeDataFill?.Invoke(context, schemas, newDatas, args);
        }

        #endregion

        #region Global Events (Publisher + Subscriber)

        /// <summary>
        /// Both login events carry only the logged-in flag and no call context, so their handlers
        /// cannot tell which workbook triggered them.
        /// </summary>
        public event LoginStatusChanged LoginStatusChanged;
        public event LoginStatusChanged AfterLoginStatusChanged;
        public event FileConnectionChanged AfterFileConnectionChanged;
        /// <summary>
        /// Handlers receive the previous and the new window state, in that order.
        /// </summary>
        public event ElectronGraphicWindowStateChanged ElectronGraphicWindowStateChanged;
        public event FileSavedAs FileSavedAs;
        public event WorksheetSelectionChange WorksheetSelectionChange;
        public event RefreshDelegate RefreshBefore;
        public event RefreshDelegate RefreshAfter;
        public event FileAfterLoad FileAfterLoad;
        public event FileBeforeSave FileBeforeSave;
        /// <summary>
        /// Several events use plain Action delegates rather than named delegate types; their
        /// handlers get only the context.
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
        /// Raised only through RaiseGetDocumentV2TaskEvent, which no enable flag gates.
        /// </summary>
        public event Action<ICallContext> OnGetDocumentV2Task;

        /// <summary>
        /// Raise a login status changed event
        /// </summary>
        public void RaiseLoginStatusChanged(bool isLogged)
        {
            if (EnableGlobalEvents == false)
                return;

            // Forwards only the boolean; no context is passed.
            LoginStatusChanged?.Invoke(isLogged);
        }

        /// <summary>
        /// Raise a file connection changed event
        /// </summary>
        public void RaiseFileConnectionChanged(ICallContext context, bool isConnected)
        {
            if (EnableGlobalEvents == false)
                return;

            AfterFileConnectionChanged?.Invoke(context, isConnected);
        }

        /// <summary>
        /// Raise an after login event
        /// </summary>
        public void RaiseAfterLoginStatusChanged(bool isLogged)
        {
            if (EnableGlobalEvents == false)
                return;

            AfterLoginStatusChanged?.Invoke(isLogged);
        }

        /// <summary>
        /// Raise an electron graphic window state changed event
        /// </summary>
        public void RaiseElectronGraphicWindowStateChanged(bool prevState, bool newState)
        {
            if (EnableGlobalEvents == false)
                return;

            // Previous state is passed first, new state second, matching the parameter order of
            // this method.
            ElectronGraphicWindowStateChanged?.Invoke(prevState, newState);
        }

        /// <summary>
        /// Raise FileBeforeSave events
        /// </summary>
        public void RaiseFileBeforeSave(ICallContext context)
        {
            if (EnableGlobalEvents == false)
                return;

            FileBeforeSave?.Invoke(context);
        }

        /// <summary>
        /// Raise FileAfterSave events
        /// </summary>
        public void RaiseFileAfterSave(ICallContext context)
        {
            if (EnableGlobalEvents == false)
                return;

            FileAfterSave?.Invoke(context);
        }

        /// <summary>
        /// Raise FileBeforeLoad events
        /// </summary>
        public void RaiseFileBeforeLoad(ICallContext context)
        {
            if (EnableGlobalEvents == false)
                return;

            FileBeforeLoad?.Invoke(context);
        }

        /// <summary>
        /// Raise FileAfterLoad events
        /// </summary>
        public void RaiseFileAfterLoad(ICallContext context)
        {
            if (EnableGlobalEvents == false)
                return;

            FileAfterLoad?.Invoke(context);
        }

        /// <summary>
        ///  Raise FileSavedAs event
        /// </summary>
        /// <param name="context"></param>
        /// <param name="prevFileName"></param>
        public void RaiseFileSaveAs(ICallContext context, string prevFileName)
        {
            if (EnableGlobalEvents == false)
                return;

            // Handlers receive the file name from before the save-as, which the caller supplies.
            FileSavedAs?.Invoke(context, prevFileName);
        }

        /// <summary>
        /// Raise worksheet selection change events
        /// </summary>
        public void RaiseWorksheetSelectionChange(ICallContext context)
        {
            if (EnableGlobalEvents == false)
                return;

            WorksheetSelectionChange?.Invoke(context);
        }

        /// <summary>
        /// Raise refresh before event
        /// </summary>
        public void RaiseBeforeRefresh(ICallContext context, bool uiTriggered)
        {
            if (EnableGlobalEvents == false)
                return;

            // The uiTriggered value is forwarded as is, letting handlers distinguish refreshes
            // started from the user interface.
            RefreshBefore?.Invoke(context, uiTriggered);
        }

        /// <summary>
        /// Raise refresh after event
        /// </summary>
        public void RaiseAfterRefresh(ICallContext context, bool uiTriggered)
        {
            if (EnableGlobalEvents == false)
                return;

            RefreshAfter?.Invoke(context, uiTriggered);
        }

        /// <summary>
        /// Raise WidgetEdited events
        /// </summary>
        public void RaiseWidgetEdited(ICallContext context, Widget widget)
        {
            // Gated by the widget flag, like the other widget Raise methods.
            if (EnableWidgetEvents == false)
                return;

            WidgetEdited?.Invoke(context, widget);
        }

        /// <summary>
        /// Raise WidgetAdded events
        /// </summary>
        public void RaiseWidgetAdded(ICallContext context, Widget widget)
        {
            if (EnableWidgetEvents == false)
                return;

            WidgetAdded?.Invoke(context, widget);
        }

        /// <summary>
        /// Raise BeforeFilterApply events
        /// </summary>
        public void RaiseBeforeFilterApply(ICallContext context)
        {
            // Filter events are gated by the widget flag even though they are declared with the
            // global events.
            if (EnableWidgetEvents == false)
                return;

            BeforeFilterApply?.Invoke(context);
        }

        /// <summary>
        /// Raise AfterFilterApply events
        /// </summary>
        public void RaiseAfterFilterApply(ICallContext context)
        {
            if (EnableWidgetEvents == false)
                return;

            AfterFilterApply?.Invoke(context);
        }

        /// <summary>
        /// Raise WidgetDraw events
        /// </summary>
        public void RaiseBeforeWidgetDraw(ICallContext context, Widget widget)
        {
            if (EnableWidgetEvents == false)
                return;

            BeforeWidgetDraw?.Invoke(context, widget);
        }

        /// <summary>
        /// Raise WidgetDraw events
        /// </summary>
        public void RaiseAfterWidgetDraw(ICallContext context, Widget widget)
        {
            if (EnableWidgetEvents == false)
                return;

            AfterWidgetDraw?.Invoke(context, widget);
        }

        /// <summary>
        /// Raise FileAfterUpload events
        /// </summary>
        public void RaiseAfterUpload(ICallContext context)
        {
            if (EnableGlobalEvents == false)
                return;

            FileAfterUpload?.Invoke(context);
        }

        /// <summary>
        /// Raise FileAfterLoadDocument events
        /// </summary>
        public void RaiseFileAfterLoadDocument(ICallContext context, bool success)
        {
            if (EnableGlobalEvents == false)
                return;

            // The success flag is forwarded so handlers can react to a failed document load.
            FileAfterLoadDocument?.Invoke(context, success);
        }

        /// <summary>
        /// Raise FileAfterDrillDownFavoriteChanged events
        /// </summary>
        public void RaiseAfterDrillDownFavoritesChanged(string documentPath, FavoriteDrillDowns favorites)
        {
            if (EnableGlobalEvents == false)
                return;

            // No call context is available here; handlers identify the file only by its document
            // path.
            FileAfterDrillDownFavoriteChanged?.Invoke(documentPath, favorites);
        }
        /// <summary>
        /// Raise FileBeforeDrillDown events
        /// </summary>
        public void RaiseFileBeforeDrillDown(ICallContext context)
        {
            if (EnableGlobalEvents == false)
                return;

            FileBeforeDrillDown?.Invoke(context);
        }

        /// <summary>
        /// Raise FileAfterDrillDown events
        /// </summary>
        public void RaiseFileAfterDrillDown(ICallContext context)
        {
            if (EnableGlobalEvents == false)
                return;

            FileAfterDrillDown?.Invoke(context);
        }

        /// <summary>
        /// Raise FileAfterOpen events
        /// </summary>
        public void RaiseFileAfterOpen(ICallContext context)
        {
            if (EnableGlobalEvents == false)
                return;

            FileAfterOpen?.Invoke(context);
        }

        /// <summary>
        /// Raises BeforeFunctionsReportsDataRefresh, a different event name from this method, under
        /// the widget flag.
        /// </summary>
        public void RaiseBeforeFunctionsDataRefresh(ICallContext context, Widgets functions)
        {
            if (EnableWidgetEvents == false)
                return;

            BeforeFunctionsReportsDataRefresh?.Invoke(context, functions);
        }
        public void RaiseAfterFunctionsDataRefresh(ICallContext context, Widgets functions)
        {
            if (EnableWidgetEvents == false)
                return;

            AfterFunctionsReportsDataRefresh?.Invoke(context, functions);
        }
        public void RaiseBeforeTablesDataRefresh(ICallContext context, Widgets tables)
        {
            if (EnableWidgetEvents == false)
                return;

            BeforeTablesDataRefresh?.Invoke(context, tables);
        }

        public void RaiseFileRefreshTrigger(ICallContext context, string name)
        {
            if (EnableWidgetEvents == false)
                return;

            // Passes the trigger name as given, so handlers must match it themselves.
            FileRefreshTriggerChanged?.Invoke(context, name);
        }

        public void RaiseFileAfterPeriodChanged(ICallContext context)
        {
            if (EnableWidgetEvents == false)
                return;

            FileAfterPeriodChanged?.Invoke(context);
        }

        public void RaiseFileShouldRefreshChanged(ICallContext context, ShouldRefreshChangedEventArgs refreshEventArgs)
        {
            if (EnableWidgetEvents == false)
                return;

            // Subscribers run first; the follow-up below happens only after all of them return
            // without throwing.
            FileShouldRefreshChanged?.Invoke(context, refreshEventArgs);
            // The role check runs first, so refreshEventArgs is dereferenced only for users with
            // that role; the reason must equal "RefreshTables" exactly, so "refreshtables" would
            // skip the follow-up while an exact match raises both events.
            if (AddinUtils.HasRole("dr_connect_admin") && refreshEventArgs.RefreshReason == "RefreshTables")
            {
                // The follow-up raise gets a cloned context carrying a new token instead of
                // reusing the context passed to this method.
                ICallContext newCallContext = CallContext.CloneWithNewToken(context);
                RaiseGetDocumentV2TaskEvent(newCallContext);
            }

        }

        /// <summary>
        /// Not gated by any flag, so it fires even when widget or global events are disabled.
        /// </summary>
        public void RaiseGetDocumentV2TaskEvent(ICallContext context)
        {
            // Logged on every call, including when no handler is subscribed.
            LogHelper.Info("EventsManager:RaiseGetDocumentV2TaskEvent");
            if (OnGetDocumentV2Task != null)
            {
                // Invoked synchronously; any handler exception propagates back through
                // RaiseFileShouldRefreshChanged to its caller.
                OnGetDocumentV2Task(context);
            }
        }

        public void RaiseAfterTablesDataRefresh(ICallContext context, Widgets tables)
        {
            if (EnableWidgetEvents == false)
                return;

            AfterTablesDataRefresh?.Invoke(context, tables);
        }

        /// <summary>
        ///  Raise NewSheetAdded event
        /// </summary>
        /// <param name="context"></param>
        /// <param name="sheetName"></param>
        /// <param name="isEmptySheet">false - with data, true - without data</param>
        public async Task RaiseNewSheetEvent(ICallContext context, string sheetName, bool isEmptySheet)
        {

            // When global events are off the method returns an already completed task, so awaiting
            // callers continue at once.
            if (EnableGlobalEvents == false)
                return;

            // isEmptySheet true selects NewSheetAdded and false selects NewSheetWithDataAdded;
            // both share one delegate type.
            NewSheetAdded eventSubscribers = null;
            eventSubscribers = isEmptySheet ? NewSheetAdded : NewSheetWithDataAdded;

            if (eventSubscribers != null)
            {
                // Each handler is invoked separately so every returned task is collected; a plain
                // Invoke would hand back only the last handler's task. With two subscribers this
                // yields an array of two tasks.
                var tasks = Array.ConvertAll(eventSubscribers.GetInvocationList(),
                    e => ((NewSheetAdded)e)(context, sheetName));
                // Completes when all handler tasks finish; if any fault, the awaited task rethrows
                // after all have completed.
                await Task.WhenAll(tasks);
            }
        }

        /// <summary>
        ///  Raise SettingsChanged event
        /// </summary>
        /// <param name="context"></param>
        public void RaiseSettingsChanged(ICallContext context)
        {
            if (EnableGlobalEvents == false)
                return;

            SettingsChanged?.Invoke(context);
        }

        /// <summary>
        ///  Raise BeforeWorkbookClose event
        /// </summary>
        /// <param name="context"></param>
        public void RaiseBeforeWorkbookClose(ICallContext context)
        {
            if (EnableGlobalEvents == false)
                return;

            BeforeWorkbookClose?.Invoke(context);
        }


        #endregion

        #region Detached Objects Repair Events (Publisher + Subscriber) 

        public event DetachedObjectsRepairCompleted RepairCompleted;

        /// <summary>
        /// Not gated by any enable flag, so repair completion always reaches its subscribers.
        /// </summary>
        public async Task RaiseRepairCompleted(ICallContext context)
        {
            // Copying the event into a local ensures the list checked for null is the same list
            // invoked below.
            DetachedObjectsRepairCompleted eventSubscribers = RepairCompleted;

            if (eventSubscribers != null)
            {
                // Handlers are started in subscription order, each running synchronously until its
                // first await, and their tasks are then awaited together.
                var tasks = Array.ConvertAll(eventSubscribers.GetInvocationList(), e => ((DetachedObjectsRepairCompleted)e)(context));
                await Task.WhenAll(tasks);
            }
        }

        #endregion

        #region Dr Function Events (Publisher + Subscriber) (Called after calculation)

        /// <summary>
        /// Handlers receive only the status data, with no call context.
        /// </summary>
        public event DrFunctionAfterCalculateDelegate AfterCalculate;
        /// <summary>
        /// Raise a function status event for a dr function called after calculation
        /// </summary>
        public void RaiseDrFunctionCalledAfterCalculation(DrFunctionCallStatus statusData)
        {
            // Uses the global flag; there is no separate flag for function events.
            if (EnableGlobalEvents == false)
                return;

            AfterCalculate?.Invoke(statusData);
        }

        #endregion
    }
}
