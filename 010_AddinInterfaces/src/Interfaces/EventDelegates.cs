/*
 * Delegate types for the add-in's file, session, refresh and filter events. Almost all take the
 * ICallContext of the call that raised them; the login and graphic-window delegates carry only
 * booleans. IGlobalEventsPublisher and the filter publisher and subscriber interfaces raise and
 * expose events with matching parameters.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using SyncInterfaces.Models;

namespace AddinInterfaces.Interfaces
{
    public delegate void WidgetChangedDelegate(ICallContext context, Widget widget);
    public delegate void WidgetDrawDelegate(ICallContext context, Widget widget);
    public delegate void WidgetsRefreshDelegate(ICallContext context, Widgets widgets);
    /// <summary>
    /// Carries no call context, because login state is not tied to a file.
    /// </summary>
    public delegate void LoginStatusChanged(bool isLogged);
    public delegate void FileConnectionChanged(ICallContext context, bool isConnected);
    /// <summary>
    /// Handlers get both the previous and the new window state, so they can act only on a change.
    /// </summary>
    public delegate void ElectronGraphicWindowStateChanged(bool prevState, bool newState);
    /// <summary>
    /// The handler receives the file's previous name alongside the call context.
    /// </summary>
    public delegate void FileSavedAs(ICallContext context, string prevFileName);
    public delegate void WorksheetSelectionChange(ICallContext context);
    /// <summary>
    /// uiTriggered separates refreshes started from the UI from all other refreshes.
    /// </summary>
    public delegate void RefreshDelegate(ICallContext context, bool uiTriggered);
    public delegate void FileBeforeLoad(ICallContext context);
    public delegate void FileAfterLoad(ICallContext context);
    public delegate void FileBeforeSave(ICallContext context);
    public delegate void BeforeFilterApply(ICallContext context);
    public delegate void AfterFilterApply(ICallContext context);
    /// <summary>
    /// Handlers receive the tag configuration, the new tag values and the scenario cycle values
    /// before the submit proceeds.
    /// </summary>
    public delegate void FileBeforeSubmit(ICallContext context, TagConfs tagConfs, TagsValues newTagValues, CycleValues scenarioCycleValues);
    public delegate void FileAfterUpload(ICallContext context);
    public delegate void FileAfterLoadDocument(ICallContext context, bool success);
    public delegate void FileBeforeDrillDown(ICallContext context);
    public delegate void FileAfterDrillDown(ICallContext context);
    public delegate void FileAfterOpen(ICallContext context);
    public delegate void FileRefreshTriggerChanged(ICallContext context, string name);
    /// <summary>
    /// Returns a Task; invoking a multicast delegate with a return value yields only the last
    /// handler's result, so awaiting it waits for that handler alone.
    /// </summary>
    public delegate Task NewSheetAdded(ICallContext context, string sheetName);
    /// <summary>
    /// Returns a Task as well, so the same last-handler rule applies when more than one handler is
    /// attached.
    /// </summary>
    public delegate Task DetachedObjectsRepairCompleted(ICallContext context);

    public delegate void FilterDisplayNameChanged(ICallContext context, IRibbonObject filter, string oldDisplayName);
    public delegate void FilterRibbonRemoved(ICallContext context, IRibbonObject filter);
    public delegate void FilterRibbonAdded(ICallContext context, IRibbonObject filter);
    /// <summary>
    /// prev is nullable, so a filter that had no custom order before the change arrives as null.
    /// </summary>
    public delegate void FilterCustomOrderChanged(ICallContext context, IRibbonObject filter, int? prev);
    public delegate void FilterValuesChanged(ICallContext context, FilterValues values);
    /// <summary>
    /// A single delegate type serves both the filter-added and the filter-removed events.
    /// </summary>
    public delegate void FilterAddedRemoved(ICallContext context, IFilter filter);
}
