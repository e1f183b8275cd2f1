/*
 * Fetches data for a workbook's widgets and writes it back into Excel. GetDataWithDependencies and
 * RefreshData both follow the same path: check the context and the login flag, attach the control
 * objects to the widget collection, switch calculation to manual, call the subclass hooks around
 * FillWidgetsData, then restore the previous mode. FillWidgetsData fetches every widget on its own
 * thread-pool task, and the awaits on the UI synchronization context bring Excel work back to that
 * context. The login flag only becomes true through the handler that Init subscribes. AddOrUpdate
 * builds a widget from a config and schema and registers it, or records a missing-function error.
 */
namespace TelteBex.Functions
{
    using AddinInterfaces.Interfaces;
    using AddinInterfaces.Models;
    using AddinInterfaces.Models.Errors;
    using AddinInterfaces.Models.Functions;
    using AddinInterfaces.Models.Performance;
    using AddinInterfaces.Models.Widgets;
    using AddinManagers.Managers;
    using Talvezo.DotNet.Models;
    using Talvezo.DotNet.ServerModels;
    using DotNetUtils;
    using Talvezo.DotNet.WinUtils;
    using WELRAREX;
    using Microsoft.Office.Interop.Excel;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;

    public abstract partial class DataManagerBase
    {
        protected readonly ICalculationModeSwitcher _calculationModeSwitcher;
        protected AddinInterfaces.Models.ControlObjects _ctrl;

        /// <summary>
        /// Starts false, so both refresh entry points return false until Init has run and a
        /// logged-in status has been reported.
        /// </summary>
        protected bool _islogged = false;

        protected DataManagerBase(AddinInterfaces.Models.ControlObjects ctrl)
        {
            this._ctrl = ctrl;
            this._calculationModeSwitcher = ctrl.CalculationModeSwitcher;
        }

        /// <summary>
        /// Passed to InitSchema for non-metric widgets in AddOrUpdate, so subclasses can opt in to
        /// filters on their schemas.
        /// </summary>
        protected virtual bool AddFiltersForSchemas => false;

        public virtual Task AutoAddAllFunctions(ICallContext context)
        {
            return Task.CompletedTask;
        }

        public virtual Task LoadMetrics(ICallContext context, AddinInterfaces.Models.WidgetConfigs allConfigs)
        {
            return Task.CompletedTask;
        }

        public virtual Task LoadUnloadedMetrics(ICallContext context)
        {
            return Task.CompletedTask;
        }
        /// <summary>
        /// By default every metric request is refused as NotFound, and nothing is loaded.
        /// </summary>
        public virtual Task<AddinInterfaces.Models.Widgets.MetricInsertResult> AddOrUpdateMetric(ICallContext context, int metricId)
        {
            return Task.FromResult(AddinInterfaces.Models.Widgets.MetricInsertResult.Refused(AddinInterfaces.Models.Widgets.MetricInsertRefusal.NotFound));
        }

        /// <summary>
        /// Unlike RefreshData, this has no catch, so an exception from the fill reaches the caller.
        /// In that case the last-refresh stamp and the filter recalculation below are skipped.
        /// </summary>
        public virtual async Task<bool> GetDataWithDependencies(ICallContext context, Widgets widgets)
        {
            if (context == null || !this._islogged)
                return false;

            this.BackFillCtrl(widgets);

            await _ctrl.UI.SynchronizationContext;
            // BeforeDataFill runs before the mode switch and outside the try, so if it throws,
            // calculation was never switched and nothing needs restoring.
            this.BeforeDataFill(context, widgets);
            // The last refresh summary may be null at any step of the chain, and the caller name
            // is passed as a label for the switch.
            _calculationModeSwitcher.SwitchToManualMode(context, this._ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, nameof(DataManagerBase) + "." + nameof(GetDataWithDependencies));
            try
            {
                // recalc is true, so widgets are recalculated inside the fill while Excel is still
                // in manual mode. setLastUpdate is false, so Config.LastRefresh is left unchanged.
                await this.FillWidgetsData(context, widgets, false, true).ConfigureAwait(false);
                await _ctrl.UI.SynchronizationContext;
                this.AfterDataFill(context, widgets);
            }
            finally
            {
                // This runs whether the fill finishes normally or throws, so the manual mode is
                // always restored here.
                await _ctrl.UI.SynchronizationContext;
                _calculationModeSwitcher.SwitchToPreviousMode(context, this._ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, nameof(DataManagerBase) + "." + nameof(GetDataWithDependencies));
            }
            _ctrl.WP.AddLastRefreshNow(context);

            LogHelper.Info("Recalculating all global filters");
            // Global and table filters are recalculated only after the previous calculation mode
            // has been restored.
            this._ctrl.WP.GlobalFilterStorage.RecalculateAll(context);
            LogHelper.Info("Recalculating all table filters");
            this._ctrl.WP.TableFilterStorage.RecalculateAll(context);
            return true;
        }


        public virtual void Init()
        {
            this._ctrl.GlobalEvents.LoginStatusChanged += GlobalEvents_LoginStatusChanged;
            // Calling the handler once directly sets the flag from the current login state instead
            // of waiting for the first event.
            GlobalEvents_LoginStatusChanged(this._ctrl.WP.IsLoggedIn());
        }

        private void GlobalEvents_LoginStatusChanged(bool isLogged)
        {
            _islogged = isLogged;
        }

        /// <summary>
        /// Only this one widget is fetched. If data comes back, its flat data is rebuilt, the cells
        /// are recalculated on the UI context, and true is returned.
        /// </summary>
        protected async Task<bool> FillWidgetPartialData(
            ICallContext context, Widget widget, FunctionDataRequest requestParams,
            AnalyticsData analyticsData,
            IList<Range> cellsToRecalc = null)
        {
            LogHelper.Info($"FillWidgetPartialData -> Getting widget data schemaId={widget.Key}");
            // The second element of the returned tuple is discarded.
            var (data, _) = await _ctrl.FunctionsAPI.GetFunctionData(context, widget, requestParams, false, analyticsData);

            if (data == null)
            {
                // With no data, metrics and widgets already flagged with a fetch error still get
                // recalculated. Other widgets are left untouched, and false is returned in both
                // cases.
                if (WidgetHelpers.IsMetric(widget.Config) || widget.HasFetchError || widget.LastFetchFailed)
                {
                    await _ctrl.UI.SynchronizationContext;
                    RecalcAfterFill(context, widget, cellsToRecalc);
                }
                return false;
            }
            widget.BuildFlatData(context, data);

            await _ctrl.UI.SynchronizationContext;
            RecalcAfterFill(context, widget, cellsToRecalc);

            return true;
        }

        /// <summary>
        /// Given a list, only those ranges are calculated, and an exception from one range is
        /// swallowed so the rest still run. A non-null empty list therefore recalculates nothing.
        /// With null, the widget forces recalculation of all its functions.
        /// </summary>
        private void RecalcAfterFill(
            ICallContext context, Widget widget, IList<Range> cellsToRecalc)
        {
            _ctrl.CallerInfoProvider?.ClearCache();
            if (cellsToRecalc != null)
            {
                foreach (var r in cellsToRecalc)
                {
                    try { r.Calculate(); } catch { }
                }
            }
            else
            {
                widget.ForceFunctionRecals(context.RunningApp, _ctrl.NameRangesManager, false);
            }
        }

        /// <summary>
        /// Called around a data fill of the manager's widgets (the function manager raises its
        /// before/after refresh events here).
        /// </summary>
        protected abstract void BeforeDataFill(ICallContext context, Widgets widgets);

        /// <summary>
        /// Called on the UI context only after the fill completes without throwing.
        /// </summary>
        protected abstract void AfterDataFill(ICallContext context, Widgets widgets);

        /// <summary>
        /// Returns the performance info of the no-error recalculation, or null when recalc is
        /// false.
        /// </summary>
        protected async Task<WidgetsPerformanceInfo> FillWidgetsData(
            ICallContext context, Widgets widgets, bool setLastUpdate, bool recalc)
        {
            await _ctrl.UI.SynchronizationContext;

            var tasks = new List<Task>();

            IDisposable inputsScope = null;
            try
            {
                // The inputs scope is opened before any fetch task starts and disposed only after
                // all of them finish or one faults, so it covers every request.
                inputsScope = _ctrl.BeginWorkbookRequestInputsScope(context);

                foreach (var widget in widgets)
                {
                    // Each widget is fetched and its flat data built on a thread-pool task, so
                    // BuildFlatData runs off the UI context.
                    var fillTask = Task.Run(async () =>
                    {
                        LogHelper.Debug($"FillWidgetsData -> Getting widget data schemaId={widget.Value.Key}");
                        var data = await _ctrl.WP.GetWidgetData(context, widget.Value).ConfigureAwait(false);
                        if (data != null)
                        {
                            // bind schema to flat data values
                            widget.Value.BuildFlatData(context, data);

                            if (setLastUpdate && widget.Value.Schema != null)
                            {
                                widget.Value.Config.LastRefresh = widget.Value.Schema.UpdateTime;
                            }
                        }
                        else
                        {
                            RecordIncompleteFetch(context, widget.Value);
                        }

                        // Set on success as well, so a widget that now has data clears any earlier
                        // error flag.
                        widget.Value.HasLastError = data == null;
                    });
                    tasks.Add(fillTask);
                }

                // If any task faults, WhenAll rethrows. The scope is still disposed, but the
                // cleanup and recalculation below are skipped.
                await Task.WhenAll(tasks.ToArray()).ConfigureAwait(false);
                tasks.Clear();
            }
            finally
            {
                inputsScope?.Dispose();
            }

            // Cleanup runs only after every fetch has finished, so no task is still writing to a
            // widget.
            widgets.CleanMissingData();
            widgets.CleanRequestData();

            await _ctrl.UI.SynchronizationContext;

            FunctionPerformanceCalculateInfo performanceInfo = null;

            if (recalc)
            {
                // The groups are recalculated in a fixed order: no-error widgets, then
                // missing-currency, metric-error and fetch-error widgets. Empty groups are
                // skipped, and only the first call's performance info is kept.
                performanceInfo = this.ForceRecalc(widgets.NoErrorWidgets, context, retry: false) as FunctionPerformanceCalculateInfo;

                var widgetsWithMissingCur = widgets.CurrencyMissingWidgets;
                if (widgetsWithMissingCur.Count > 0)
                {
                    this.ForceRecalc(widgetsWithMissingCur, context, retry: false);
                }

                var metricError = widgets.MetricErrorWidgets;
                if (metricError.Count > 0)
                {
                    this.ForceRecalc(metricError, context, retry: false);
                }

                var fetchError = widgets.FetchErrorWidgets;
                if (fetchError.Count > 0)
                {
                    this.ForceRecalc(fetchError, context, retry: false);
                }
            }

            return performanceInfo;
        }

        // Records a data request that came back empty so the fetch-error UI
        // lets the user refresh the widget again. Skips metrics and widgets
        // that are already flagged with an error.
        private static void RecordIncompleteFetch(ICallContext context, Widget widget)
        {
            if (widget?.Config == null ||
                !WidgetHelpers.UsesFunctionDataCall(widget.Config) ||
                widget.Kind == WidgetKind.Metric ||
                widget.LastFetchFailed || widget.HasFetchError ||
                widget.HasCurrencyMissingError)
            {
                return;
            }

            // Client keys come from every request query, with null entries kept. The list is null
            // when the widget has no queries, and the cancelled flag reflects the context's
            // cancellation source.
            FunctionFetchFailures.Record(
                widget,
                widget.RequestDataQueries?.Values.Select(q => q?.ClientKey).ToList(),
                "The data request for this function did not complete. Refreshing again may fix this.",
                retryable: true,
                wholeFunction: false,
                cancelled: context?.Cts?.IsCancellationRequested == true,
                waitedForReadiness: false);
        }

        /// <summary>
        /// Clears the caller cache first, then gives the collection a fresh info object with an
        /// empty aggregate to fill. Pivots are never recalculated here.
        /// </summary>
        protected virtual WidgetsPerformanceInfo ForceRecalc(Widgets widgets, ICallContext context, bool retry)
        {
            _ctrl?.CallerInfoProvider?.ClearCache();
            var performanceInfo = new FunctionPerformanceCalculateInfo { Entities = new FunctionPerformanceSummaryAggregate() };
            widgets.ForceRecalc(context, retry, pivots: false, performanceInfo);
            return performanceInfo;
        }

        /// <summary>
        /// The default does no fetching and reports false.
        /// </summary>
        public virtual Task<bool> GetPartialData(
            ICallContext context, Widget widget, FunctionDataRequest requestParams,
            AnalyticsData analyticsData,
            IList<Range> cellsToRecalc = null)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Reloads the schema for this file, key and kind. A null schema returns null without
        /// recording a data error, unlike the overload, which records one. Any exception is logged
        /// and null is returned.
        /// </summary>
        public async Task<Widget> AddOrUpdate(ICallContext context, WidgetConfig config)
        {
            try
            {
                var lookup = new WidgetBaseInfo(context.FilePath, config.Key, config.Kind);
                var schema = await _ctrl.WP.TryReloadSchema(context, lookup, config.Kind);
                if (schema == null)
                {
                    return null;
                }
                return await AddOrUpdate(context, config, schema);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(AddOrUpdate));
            }
            return null;
        }
        public async Task<Widget> AddOrUpdate(ICallContext context, WidgetConfig config, WidgetSchema schema)
        {
            try
            {
                // An Id of 0 is treated as an unrecognized widget and rejected before any schema
                // work.
                if (config.Id == 0)
                {
                    LogHelper.Error("Unrecognized widget key " + config.Key);
                    return null;
                }

                var widget = new Widget(context.FilePath, config.Key, config.Kind) { Config = config, Schema = schema };

                if (widget.Schema != null)
                {
                    // Metric schemas are not initialized.
                    if (config.Kind != WidgetKind.Metric)
                        widget.Schema.InitSchema(widget.Key, this.AddFiltersForSchemas);
                    await _ctrl.UI.SynchronizationContext;

                    // Re-attach persisted filters from storage if any
                    var savedFilters = _ctrl.DataStorage.LoadWidgetsFilters(context.RunningApp.Document);
                    // The first saved filter that matches this widget is applied, or null when
                    // there is none or nothing is stored.
                    widget.LoadFilterFromStorage(savedFilters?.FirstOrDefault(a => WidgetHelpers.IsSameWidget(widget, a.Key)));
                    // The widget replaces any existing entry for the same widget in this context's
                    // collection.
                    _ctrl.WP.Widgets.For(context).AddOrReplaceWidget(context, widget);
                    return widget;
                }

                // Could not find key
                var dataError = new DataError
                {
                    DataErrorType = DataErrorType.FunctionNotExists,
                    File = context.FilePath,
                    Id = $"{config.Id} {config.WidgetName}",
                    Resolver = _ctrl.DataErrorsTester.GetByName("MissingFunction"),
                    MultiParamResultHttp = new MultiParamResultHttp { HttpCode = HttpStatusCode.Forbidden, Data = "Can't find function/table " + config.Key }
                };
                // Reached only when the schema is null. The error is recorded with a Forbidden
                // code and the key in its message, and null is returned.
                _ctrl.DataErrorsAPI.Add(dataError);
                LogHelper.Error(dataError.MultiParamResultHttp.Data);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(AddOrUpdate));
            }
            return null;
        }

        /// <summary>
        /// A collection that already holds control objects keeps them, and null is ignored.
        /// </summary>
        protected void BackFillCtrl(Widgets widgets)
        {
            if (widgets != null && widgets.Ctrl == null)
            {
                widgets.Ctrl = this._ctrl;
            }
        }

        public virtual async Task<bool> RefreshData(
            ICallContext context,
            bool deleteAndRecalcData,
            Widgets objects,
            bool refreshPivotsAndConnections,
            AnalyticsData analytics = null)
        {
            if (context == null || !this._islogged)
                return false;

            this.BackFillCtrl(objects);

            try
            {
                // This first await targets the WP UI context, not _ctrl.UI like the later ones.
                await _ctrl.WP.UiContext.SynchronizationContext;
                // Existing results are recalculated with retry enabled before any new fetch, and
                // no performance info is collected.
                if (deleteAndRecalcData)
                {
                    _ctrl.CallerInfoProvider?.ClearCache();
                    objects.ForceRecalc(context, retry: true, pivots: false, null);
                }
                LogHelper.Info("RefreshData -> " + context.FilePath);
                await _ctrl.UI.SynchronizationContext;
                _calculationModeSwitcher.SwitchToManualMode(context, this._ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, nameof(DataManagerBase) + "." + nameof(RefreshData));
                try
                {
                    // Here BeforeDataFill is inside the try, so the previous mode is restored even
                    // if the hook throws.
                    this.BeforeDataFill(context, objects);
                    // setLastUpdate is true, so each fetched widget's LastRefresh takes its
                    // schema's update time. recalc is false, so no recalculation happens in the
                    // fill.
                    await this.FillWidgetsData(context, objects, true, false).ConfigureAwait(false);
                    await _ctrl.UI.SynchronizationContext;
                    this.AfterDataFill(context, objects);
                }
                finally
                {
                    await _ctrl.UI.SynchronizationContext;
                    _calculationModeSwitcher.SwitchToPreviousMode(context, this._ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, nameof(DataManagerBase) + "." + nameof(RefreshData));
                }
                _ctrl.WP.AddLastRefreshNow(context);

                // Whether pivots and connections are refreshed is left to the caller's flag.
                _ctrl.WP.StopAndProcessAfterMessageFilter(context, refreshPivotsAndConnections);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "RefreshData file=" + context.FilePath);
            }
            // True is returned even when an exception was logged, so the result shows only that
            // the refresh was attempted while logged in. If the fill throws, the calculation mode
            // is still restored.
            return true;
        }
    }
}
