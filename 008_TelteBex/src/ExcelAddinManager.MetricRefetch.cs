/*
 * Handles a metric refetch notification inside the add-in's notification sink. It gathers the
 * metric widgets of the managed workbooks, optionally loads fresh metric definitions from the
 * functions API, picks the stale widgets of each open file and refreshes their data. Work resumes
 * on the manager's synchronization context before any state is read, and the request's identity
 * and currency are checked again before each file. A refresh already running, or a stale widget
 * still refreshing, makes the result Deferred instead of waiting. Every other exit, including an
 * ignored or superseded request, returns Applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using RestSharp;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Http;
using System.Net.Http.Headers;
using Talvezo.DotNet.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.Infra;
using System.Collections.Concurrent;
using ExcelDna.Integration;
using AddinManagers.Managers;
using AddinManagers;
using AddinInterfaces.Interfaces;
using AddinMenu;
using Newtonsoft.Json.Linq;
using ExcelExtensions;
using WELRAREX;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using ExcelExtensions.FeatureFlags;
using AddinManagers.Notifications;
using System.Linq;
using AddinErrorsManager;
using RestSharp.Authenticators;
using DotNetUtils.Interfaces;

namespace TelteBex
{
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {
    #region INotificationEventSink

        /// <summary>
        /// Excel's notification sink: a metric refetch event batch or a
        /// reconnect catch-up. Every mutation hops back to a host thread
        /// first, and a refresh already running defers the work instead
        /// of queueing behind it.
        /// </summary>
        private sealed partial class AddinNotificationSink :
            AddinManagers.Notifications.INotificationEventSink
        {
            public async Task<MetricRefetchResult> RefetchMetricsAsync(
                MetricRefetchRequest request)
            {
                // Resume on the host thread before reading flags, files or widget state; the
                // metrics API call below is followed by the same hop.
                await _manager.SynchronizationContext;
                // Master switch and identity checked on the host thread.
                if (!MetricFeatureFlags.IsExcelFunctionsEnabled ||
                    !IsIdentity(request) || !request.IsCurrent)
                    return MetricRefetchResult.Applied;

                Dictionary<string, List<Widget>> fileMetrics = MetricFiles();
                // An empty map means no workbook holds metric widgets, so there is nothing to
                // refetch and the event counts as applied.
                if (fileMetrics.Count == 0)
                    return MetricRefetchResult.Applied;

                // Distinct definition ids across all files; for example, files holding ids [3,5]
                // and [5,7] give [3,5,7].
                List<int> allDefinitionIds = fileMetrics.Values.SelectMany(
                    fileWidgets => fileWidgets).Select(widget =>
                    widget.SchemaId).Distinct().ToList();
                // A catch-up fetches every definition, while a normal event keeps only the ids it
                // named; for example, [3,5,7] with request ids {5,9} gives [5].
                List<int> fetchedDefinitionIds = request.CatchUp
                    ? allDefinitionIds
                    : allDefinitionIds.Where(request.DefinitionIds.Contains)
                        .ToList();
                // Stays null when nothing is fetched or the API yields no schemas, and later steps
                // then skip all catalog facts.
                Dictionary<int, WidgetSchema> catalog = null;
                if (fetchedDefinitionIds.Count > 0)
                {
                    // One catalog call covers every file, made with the context of the first file
                    // in the map.
                    WidgetSchemas schemas = (await _manager.ControlObjects
                        .FunctionsAPI.GetMetrics(ContextFor(
                            fileMetrics.Keys.First()),
                            fetchedDefinitionIds)).Item1;
                    await _manager.SynchronizationContext;
                    // Grouping by Id keeps the first schema for a repeated id, so ToDictionary
                    // does not throw on duplicates.
                    catalog = schemas?.GroupBy(schema => schema.Id)
                        .ToDictionary(group => group.Key, group => group.First());
                    if (catalog == null && request.CatchUp)
                        LogHelper.Info(
                            "Notification catch-up: metric catalog " +
                            "unavailable; the next event or reconnect " +
                            "retries");
                }
                // Built only for a catch-up with a catalog; null otherwise. It is handed to the
                // selector alongside each widget's own version state.
                Dictionary<int, MetricVersionState> catchUpStates =
                    !request.CatchUp ? null : catalog?.ToDictionary(
                        catalogKvp => catalogKvp.Key,
                        catalogKvp => new MetricVersionState(
                            catalogKvp.Key,
                            catalogKvp.Value.MetricDataVersion,
                            catalogKvp.Value.MetricUpdatedAt));
                bool deferred = false;
                int refreshedWidgets = 0;
                foreach (string filePath in fileMetrics.Keys)
                {
                    // Checked again per file because each await in the previous iteration lets a
                    // newer request supersede this one; remaining files are then dropped.
                    if (!IsIdentity(request) || !request.IsCurrent)
                        return MetricRefetchResult.Applied;
                    // A refresh running elsewhere stops the loop for all remaining files and makes
                    // the result Deferred.
                    if (IsRefreshRunning())
                    {
                        deferred = true;
                        break;
                    }
                    // Files no longer managed, closed, or lacking a running context are skipped
                    // without affecting the result.
                    if (!_manager._managedFiles
                            .TryGetValue(filePath, out var fileData) ||
                        !fileData.IsOpened)
                        continue;
                    var fileContext = _manager.CurrentContextFromFile(
                        filePath);
                    if (fileContext == null)
                        continue;
                    List<Widget> widgets = FileMetrics(filePath);
                    // Decide from the delivered versions alone, before any
                    // schema mutation: a file with no stale widget is then
                    // untouched.
                    System.Collections.Generic.ISet<int> selected =
                        MetricRefetchSelector.Select(request, widgets.Select(
                            widget => new MetricVersionState(
                                widget.SchemaId,
                                widget.Schema?.MetricDataVersion,
                                widget.Schema?.MetricUpdatedAt)),
                            catchUpStates);
                    List<Widget> stale = widgets.Where(widget =>
                        selected.Contains(
                        widget.SchemaId)).ToList();
                    // Widgets already refreshing are left out of this refresh but still make the
                    // whole result Deferred.
                    if (stale.Any(widget => widget.IsRefreshing))
                        deferred = true;
                    stale = stale.Where(widget =>
                        !widget.IsRefreshing).ToList();
                    if (stale.Count == 0)
                        continue;
                    foreach (Widget widget in stale.Where(widget =>
                        widget.Schema != null))
                    {
                        // Catalog facts are copied onto a widget's schema before the refresh, only
                        // when the widget has a schema and the catalog has its id.
                        if (catalog != null && catalog.TryGetValue(
                            widget.SchemaId,
                            out var catalogSchema))
                            ApplyCatalogFacts(
                                widget.Schema, catalogSchema);
                    }

                    // The call context binds this file's data and running app, so the refresh
                    // targets this workbook only.
                    var callContext = new CallContext(fileData,
                        _manager.UiContext);
                    callContext.RunningApp = fileContext;
                    await _manager.UiContext.BeginOperation(
                        false, false, null, null, false, callContext);
                    try
                    {
                        var result = await _manager.ControlObjects
                            .FunctionsData.RefreshData(callContext,
                                true, new Widgets(stale,
                                    _manager.ControlObjects));
                        // Versions advance only after a successful refresh; a false result leaves
                        // them unchanged, so the same widgets still look stale to the next event.
                        if (result)
                        {
                            foreach (Widget widget in stale.Where(widget =>
                                widget.Schema != null))
                            {
                                WidgetSchema catalogSchema =
                                    catalog != null && catalog.TryGetValue(
                                        widget.SchemaId,
                                        out var cs) ? cs : null;
                                // The stored version takes Max of the widget's own, the event's
                                // and the catalog's version, so a widget at 4 with an event at 6
                                // and a catalog at 5 ends at 6.
                                widget.Schema.MetricDataVersion = Max(
                                    widget.Schema.MetricDataVersion,
                                    request.DataVersion,
                                    catalogSchema?.MetricDataVersion);
                            }
                            // Counts widgets sent to a successful refresh; the total is used only
                            // in the log line.
                            refreshedWidgets += stale.Count;
                        }
                    }
                    finally
                    {
                        // Balances every UiContext.BeginOperation above on
                        // all paths, so the addin cannot stay wedged.
                        _manager.UiContext.EndOperation();
                    }
                }
                LogHelper.Info(string.Format(
                    "Notification metric refetch. widgets={0}, files={1}, " +
                    "catch_up={2}, deferred={3}",
                    refreshedWidgets, fileMetrics.Count, request.CatchUp,
                    deferred));
                // Deferred wins even when other files were refreshed in this pass.
                return deferred ? MetricRefetchResult.Deferred
                    : MetricRefetchResult.Applied;
            }
        }
    #endregion
    }
}
