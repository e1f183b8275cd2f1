/*
 * Reacts to widget-change notifications for an open Excel workbook. It filters the changed
 * widgets, picks a refresh strategy from the notification source, and can switch the workbook to
 * an OS-compatible copy or re-attach a missing widget object. OnWidgetsChanges in the nested sink
 * drives the flow: it calls SwitchDocumentAccordingToOsIfNeeded before the sheet's current
 * versions are refreshed, then decides how much to refresh. Several steps await the UI
 * synchronization context so that the workbook access after them runs on that context. The state
 * they share is the owning manager's widget maps, request tracker and control objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AddinAPI.Exceptions;
using AddinAPI.Managers;
using AddinAPI.Models;
using AddinAPI.Models.Common;
using AddinAPI.Models.CustomApplications;
using AddinAPI.Models.FilesData;
using AddinAPI.Models.Widgets;
using AddinAPI.Models.Widgets.Bulk;
using AddinAPI.Models.Widgets.StaticForms;
using AddinAPI.ServerDataManagers;
using TelteBex.Managers;
using AddinErrors.Managers.Retry;
using AddinErrorsManager.Managers;
using AddinErrorsManager.Managers.AddinErrors;
using AddinExcelMenu.MenuHandlers;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using AddinManagers;
using AddinManagers.Models;
using AddinManagers.Notifications;
using WELRAREX.Managers;
using API.ServiceAPIsExtension.Models;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Exception;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Interface;
using Talvezo.DotNet.Utils.Logging;
using Talvezo.DotNet.WinUtils;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using ExcelDna.Integration;
using RestSharp.Extensions;
using Exception = System.Exception;

namespace TelteBex;

public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
{
    /// <summary>
    /// Returns true only when the workbook is taken to be replaced, so the caller stops. It returns
    /// false when the handler is missing or disabled, and when any exception is caught and logged.
    /// A DownloadOsCompatibleFile handler answers through WasWorkbookAbandoned. Any other handler
    /// gives false if it is still enabled after Do and true otherwise.
    /// </summary>
    private async Task<bool> SwitchDocumentAccordingToOsIfNeeded(DrExcelFileApp context)
    {
        try
        {
            // Runs before the handler check, so the saving platform tag is ensured even when no
            // switch follows.
            _tagsManager.CreateSavingPlatformIfNotExists(context);

            var downloadOsFileHandler = ControlObjects.MenuManager.TryGetHandler("download_os_compatible_file");
            if (downloadOsFileHandler == null || !downloadOsFileHandler.IsEnabled(context))
                return false;

            LogHelper.Warn($"The file = {context.FilePath} is not windows compatible - Trying to switch it");
            ControlObjects.API.SendTrackAnalytics(
                new AnalyticsDataExcel(AnalyticsConstants.COM_JS_WINDOWS_FILE_COMPATIBILITY, context),
                context.Cts.Token);
            await downloadOsFileHandler.Do(context);

            // The concrete handler type is checked first because it can report, for this file
            // path, whether the workbook was abandoned.
            if (downloadOsFileHandler is DownloadOsCompatibleFile downloadOsCompatibleFile)
                return downloadOsCompatibleFile.WasWorkbookAbandoned(context.FilePath);

            // A handler that is still enabled after Do means the file is still flagged, so no
            // switch is assumed.
            if (downloadOsFileHandler.IsEnabled(context))
                return false;

            LogHelper.Warn("SwitchDocumentAccordingToOsIfNeeded -> assuming the workbook was switched from IsEnabled alone; outcome not confirmed");
            return true;
        }
        catch (Exception e)
        {
            e.LogExceptionError($"{GetType().Name}.SwitchDocumentAccordingToOsIfNeeded");
            return false;
        }
    }

    /// <summary>
    /// Re-attaches a widget that exists but has no control named range and returns it. Otherwise,
    /// in new functions mode only, it finds the function by SchemaId for table items, or by key
    /// name and then by an id taken from the key for other items, and adds it. Every other path,
    /// including a caught exception, returns null.
    /// </summary>
    public async Task<Widget> TryAddMissingObject(DrExcelFileApp context, WidgetMapItem item)
    {
        try
        {
            // Widget control setup runs on the UI context, while the later awaits use
            // ConfigureAwait(false) and may resume elsewhere.
            await context.UI.SynchronizationContext;
            if (item.Widget != null && !item.HasControlNamedRange)
            {
                LogHelper.Info("Setting widget control to " + item.Key);

                item.Widget.SetWidgetControl(context.RunningApp, ControlObjects.NameRangesManager);
                return item.Widget;
            }

            var currentVersionFunctions = await ControlObjects.WP.FunctionsAPI.GetFunctions(context).ConfigureAwait(false);
            var currentVersionTables = await ControlObjects.WP.TablesAPI.GetTables(context).ConfigureAwait(false);

            if (IsNewFunctionsMode(context))
            {
                if (item.Table)
                {
                    var ws = currentVersionTables.Item1.GetById(item.SchemaId);
                    if (ws != null)
                    {
                        return await AddFunction(context, ws.Id);
                    } 
                    
                    return null;
                }
                
                var table = currentVersionFunctions.Item1.GetByName(item.Key);
                if (table == null)
                {
                    // Fallback for keys that do not match a function name: the lookup is retried
                    // with the id that IdOrZeroFromKey derives from the key.
                    table = currentVersionFunctions.Item1.GetById(WidgetBaseInfo.IdOrZeroFromKey(item.Key));
                }
                if (table != null)
                {
                    return await AddFunction(context, table.Id, false);
                } 
                    
                return null;
                
            }
        }
        catch (Exception e)
        {
            e.LogExceptionError($"{GetType().Name}.TryAddMissingObject");
        }

        return null;
    }
    
    
        private sealed partial class AddinNotificationSink : INotificationEventSink
    {
        /// <summary>
        /// Returns early, with nothing refreshed, when no widgets are affected, an edit is in
        /// process, any affected widget is refreshing, or the matched map reports a change from JS
        /// in progress.
        /// </summary>
        public async Task OnWidgetsChanges(DrExcelFileApp context, List<Widget> affected, string source)
        {
            var file = context.FilePath;
            await context.UI.SynchronizationContext;
            if (affected.Count == 0)
            {
                return;
            }

            if (_manager.IsEditInProcess)
            {
                return;
            }

            if (affected.Any(w => w.IsRefreshing)) return;

            WidgetMapItemResult result = null;

            var affectedMapItems = new List<WidgetMapItem>();

            var wbWidgets = _manager.Widgets.For(file);

            // Widgets not found in this file's map are dropped, so the filtered map can hold fewer
            // items than the affected list.
            foreach (var widget in affected)
            {
                var found = wbWidgets.FindWidget(widget);
                if (found != null)
                    affectedMapItems.Add(found);
            }
            
            var affectedMap = new WidgetMap(affectedMapItems, file);

            if (affectedMap.ChangeFromJsInProgress) return;
            switch (source)
            {
                // The only case that returns inside the switch without an early check: after the
                // map refresh and refresh-all, the final refresh logic below is skipped.
                case "DayChange":
                    await _manager.Widgets.RefreshWidgetsMap(context);
                    await DR.RefreshAll.Do(context);
                    return;

                case "schema.change":
                    result = await _manager.Widgets.RefreshWidgetsMap(context);
                    break;

                // The result stays null here, so refreshChanged stays true for the final decision.
                case "alert.open":
                    await context.RefreshSheetCurrentVersions();
                    await _manager.Widgets.MissingObjectController.OnNotify(context);
                    break;

                default:
                    
                    var controller = _manager.Widgets.MissingObjectController;
                    
                    //this needs to be called here before refreshing map since the check uses the current
                    //version of files located in the current windows session
                    
                    var shouldSwitchDocumentAccordingToOs = await _manager.SwitchDocumentAccordingToOsIfNeeded(context);
                    // A replaced workbook ends the handling, so nothing is refreshed against the
                    // abandoned file.
                    if (shouldSwitchDocumentAccordingToOs) return;
                    await context.RefreshSheetCurrentVersions();
                    
                    // When OnNotify returns true, only missing items needed handling and the rest
                    // of the refresh is skipped.
                    var refreshOnlyMissingItems = await controller.OnNotify(context);

                    if (refreshOnlyMissingItems)
                    {
                        return;
                    }
                    
                    await context.UI.SynchronizationContext;
                    
                    if (WindowsHooks.IsERPAddin(ActionPanelsUtil.CurrentVersionsHandler.Variables.GetString("erp_addin")))
                    {
                        await Task.Delay(2000);//ERP updates have to be sure the PO_LINE updates are first
                    }
                    
                    // Tells whether the change matches requests tracked for this file; a full map
                    // refresh happens only when it does not.
                    var inOurRequests = _manager.RequestsTracker.RemoveRequests(file, affected);

                    await context.UI.SynchronizationContext;
                    if (!inOurRequests)
                    {
                        //need to refresh the whole file when not coming from the widget
                        result = await _manager.Widgets.RefreshWidgetsMap(context);
                            
                    }

                    break;
            }

            // Defaults to true, so any path that leaves the result null still counts as changed.
            var refreshChanged = true;

            if (result != null)
            {
                // Narrows the refresh result to the items in the filtered map. If its updated list
                // is empty, refreshChanged becomes false and the second refresh branch depends on
                // the other conditions.
                result.all = new WidgetMapItemResultItem(affectedMap.GetFilteredItems(result.all.items),
                    result.all.updated.Select(w => new WidgetMapItem(w)).ToList());
                refreshChanged = result.all.updated.Count > 0;
            }

            var fileData =
                _manager.ControlObjects.CurrentVersionsManager.FilesFromServer.GetData(context.FilePath);
            
            if (fileData != null)
            {
                await context.UI.SynchronizationContext;
                // Looks the workbook up by full path first, then by short name. The result may be
                // null and is still passed on as the opened state.
                var opened = context.RunningApp?.Workbooks.GetByFullNameOrNull(fileData.FilePath)
                             ?? context.RunningApp?.Workbooks.GetByShortNameOrNull(fileData.ShortFileName);
                _manager.ControlObjects.OpenedControler.OnOpenedStateChange(opened, context.FilePath);
            }

            // Outside debug mode this branch always runs: the context's cancellation source is
            // cancelled before the full refresh, and the last operation time is not updated.
            if (affectedMap.AnyLogUpdate || !Options.Debug)
            {
                context.Cts.Cancel();
                await _manager.Refresh(context, refreshLastUpdatedTime: false);
            }
            else if (refreshChanged
                     || (await context.WB.GetWidgetsAsAppearDeleted()).Count > 0
                     || affectedMap.NeedRefreshForBreakDown()
                     || !string.IsNullOrWhiteSpace(context.CurrentVersions.Variables.GetString("medical_file_upload_execution_id"))
                     || !string.IsNullOrEmpty(context.CurrentVersions.Variables.GetString("notification_trigger"))
                    )
            {
                await _manager.Refresh(context, refreshLastUpdatedTime: false);
                // Only this branch records the last operation time after refreshing.
                context.UpdateLastOperationTime();
            }
        }

 
    }

}
