/*
 * Handles a command returned by the external app's unified-filters dialog. It collects template
 * ids from widgets and global filters, plus the ribbon filter ids sorted by OrderKey, and sends
 * them to GetUnifiedFilters. It then acts on the returned command string. The add commands fetch
 * the filter from the server, merge it with any local copy, put it on the ribbon and renumber the
 * ribbon. Remove recalculates, deletes and renumbers, while reorder only renumbers. Schemas and
 * data are refreshed only when an add or remove reports a change, and an unrecognized command does
 * nothing.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Functions;
using DotNetUtils;
using ExcelExtensions;
using System.Linq;
using System.Threading.Tasks;

namespace AddinMenu.Services
{
    public class UnifiedFiltersHandler
    {
        /// <summary>
        /// Shared controller through which every widget, filter, API and cell-building service here
        /// is reached.
        /// </summary>
        private readonly ControlObjects _ctrl;

        public UnifiedFiltersHandler(ControlObjects ctrl)
        {
            _ctrl = ctrl;
        }

        public async Task ExecuteUnifiedFilterLogic(ICallContext context)
        {
            // Widget template ids come first, and the global filters' template ids for this file
            // path are appended after them.
            var templateIds = _ctrl.WP.Widgets.For(context).AllTemplateIds;
            templateIds.AddRange(_ctrl.GlobalFilters.For(context.FilePath).GetAllTemplateIds);

            var filterIds = context.File.RibbonFilters.OrderBy(x => x.Value.OrderKey)
                .Select(item => item.Value.Id).ToList();

            // Each request gets a fresh GUID as its identifier, so two calls never share one.
            var unifiedFilters = await _ctrl.ExternalAppAPI.GetUnifiedFilters(
                new GlobalFiltersModel(System.Guid.NewGuid().ToString(), null) { FilterIds = filterIds, TemplateIds = templateIds }, 
                context.Cts.Token);

            // Only the add and remove branches can set this flag, so a reorder never triggers the
            // refresh below.
            var dataChanged = false;
            switch (unifiedFilters.Command)
            {
                case "addUnifiedFilter":
                    dataChanged = await HandleAddAsync(context, withText: true, unifiedFilters);
                    break;
                case "addUnifiedFilterWithoutText":
                    dataChanged = await HandleAddAsync(context, withText: false, unifiedFilters);
                    break;
                case "removeUnifiedFilter":
                    Track(context, AnalyticsConstants.REMOVE_UNIFIED_FILTER);
                    dataChanged = HandleRemove(context, unifiedFilters);
                    break;
                case "reorderUnifiedFilter":
                    Track(context, AnalyticsConstants.REORDER_UNIFIED_FILTER);
                    ReorderGlobalFilters(context, unifiedFilters.Filters);
                    break;
            }

            if (dataChanged)
            {
                await _ctrl.WP.RefreshSchemasAndData(context);
            }
        }

        /// <summary>
        /// Builds the analytics payload from the event name and call context, and sends it with the
        /// call's cancellation token.
        /// </summary>
        private void Track(ICallContext context, string eventName)
        {
            var analyticsData = new AnalyticsDataExcel(eventName, context);
            _ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token);
        }

        /// <summary>
        /// Returns false without touching ribbon order when the server's ContextId has no local
        /// filter. Otherwise the filter is recalculated while still registered, removed, and the
        /// remaining ribbon filters are renumbered from the server's list.
        /// </summary>
        private bool HandleRemove(ICallContext context, UnifiedFiltersInfo unifiedFilters)
        {
            var filterValues = _ctrl.GlobalFilters.For(context.FilePath).FindById(unifiedFilters.ContextId);
            if (filterValues != null)
            {
                LogHelper.Info($"Removing global filter from Ribbon {filterValues.Filter.Name}.");
                _ctrl.GlobalFilters.RecalculateFilter(context, filterValues.Filter);
                _ctrl.GlobalFilters.RemoveFilter(context, unifiedFilters.ContextId);
                ReorderGlobalFilters(context, unifiedFilters.Filters);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false if the server has no filter with this ContextId; in that case nothing is
        /// added and the ribbon is not renumbered.
        /// </summary>
        private async Task<bool> HandleAddAsync(ICallContext context, bool withText, UnifiedFiltersInfo unifiedFilters)
        {
            Track(context, withText ? AnalyticsConstants.ADD_NEW_UNIFIED_FILTER : AnalyticsConstants.ADD_NEW_UNIFIED_FILTER_WITHOUT_TEXT);

            var (serverGlobalFilter, _) = await _ctrl.GlobalFiltersAPI.GetGlobalFilter(context, unifiedFilters.ContextId, false);
            if (serverGlobalFilter == null)
            {
                LogHelper.Error($"Filter {unifiedFilters.ContextId} was not found on server.");
                return false;
            }

            var existingFilter = _ctrl.GlobalFilters.FindById(context.FilePath, unifiedFilters.ContextId);

            ClearValuesIfFieldsChanged(existingFilter, serverGlobalFilter);

            // A local copy keeps its FilterValues object, including selected values unless they
            // were just cleared, and only takes the server's name and fields.
            if (existingFilter != null)
            {
                existingFilter.Filter.Name = serverGlobalFilter.Name;
                existingFilter.Filter.Fields = serverGlobalFilter.Fields;
                _ctrl.GlobalFilters.AddOrReplaceFilter(context, serverGlobalFilter, existingFilter);
                // The with-text path writes name and value cells into the sheet before adding to
                // the ribbon. The other path only recalculates and adds the ribbon entry.
                if (withText)
                {
                    AddOrReplaceAndBuildFilter(context, existingFilter.Filter as GlobalFilter, existingFilter, existingFilter.SafeNameOrNull);
                }
                else
                {
                    _ctrl.WP.GlobalFilterStorage.RecalculateFilter(context, existingFilter.Filter as GlobalFilter);
                    context.File.AddRibbonFilter(context, new RibbonGlobalFilter(existingFilter));
                }
            }
            else
            {
                var filterValues = _ctrl.GlobalFilters.AddOrReplaceFilter(context, serverGlobalFilter, null);
                if (withText)
                {
                    AddOrReplaceAndBuildFilter(context, filterValues.Filter as GlobalFilter, filterValues, filterValues.SafeNameOrNull);
                }
                else
                {
                    _ctrl.WP.GlobalFilterStorage.RecalculateFilter(context, filterValues.Filter as GlobalFilter);
                    context.File.AddRibbonFilter(context, new RibbonGlobalFilter(filterValues));
                }
            }

            ReorderGlobalFilters(context, unifiedFilters.Filters);

            return true;
        }

        /// <summary>
        /// Compares the field ids as sets, so order and duplicates are ignored. For example, {1,2}
        /// against {2,1} keeps the selections, while {1,2} against {1,3} clears Values and
        /// AllCachedValues. Missing Fields count as an empty set, and a null existing filter is
        /// skipped.
        /// </summary>
        public static void ClearValuesIfFieldsChanged(FilterValues existing, GlobalFilter updated)
        {
            if (existing == null) return;

            var existingFieldIds = new System.Collections.Generic.HashSet<int>(existing.Filter?.Fields?.AllFieldIds ?? new System.Collections.Generic.List<int>());
            var updatedFieldIds = new System.Collections.Generic.HashSet<int>(updated.Fields?.AllFieldIds ?? new System.Collections.Generic.List<int>());

            if (existingFieldIds.SetEquals(updatedFieldIds)) return;

            LogHelper.Info($"Filter '{updated.Name}' fields changed. Discarding {existing.Values?.Count ?? 0} selected values.");
            existing.Values?.Clear();
            existing.AllCachedValues = null;
        }

        /// <summary>
        /// Re-order the ribbon filters.
        /// Map between the filter IDs, and the new order received from the server.
        /// </summary>
        private void ReorderGlobalFilters(ICallContext callContext, int[] ids)
        {
            // Position in the server's array becomes a 1-based order, so ids [7,3] give filter 7
            // order 1 and filter 3 order 2. Ribbon filters absent from the array keep their
            // previous order.
            for (var i = 0; i < ids.Length; i++)
            {
                var id = ids[i];
                var found = callContext.File.RibbonFilters.FirstOrDefault(x => x.Value.Id == id);
                found.Value.CustomOrderOnRibbon = i + 1;
            }

            // The change event is raised once, after every order has been assigned.
            callContext.File.FilterEventsPublisher.RaiseFilterRibbonCustomOrderChanged(callContext, null, null);
        }

        private void AddOrReplaceAndBuildFilter(ICallContext context, GlobalFilter filter, FilterValues filterValues, string safeName)
        {
            BuildGlobalFilter(context, filter);
            LogHelper.Info($"Adding new global filter to Ribbon {safeName}.");
            context.File.AddRibbonFilter(context, new RibbonGlobalFilter(filterValues));
        }

        /// <summary>
        /// Recalculates the filter first. It then places a BlueViolet name cell at the next empty
        /// column and row from the active cell, and a value cell directly below it. Both cells are
        /// bound to the filter's ControlledNamedRange.
        /// </summary>
        private void BuildGlobalFilter(ICallContext context, GlobalFilter globalFilter)
        {
            var name = globalFilter.Name;
            var color = System.Drawing.Color.BlueViolet;

            _ctrl.WP.GlobalFilterStorage.RecalculateFilter(context, globalFilter);
            var valueCell = _ctrl.AddinTasks.CreateAndFormatFilterNameCell(globalFilter, _ctrl.Functions.GlobalFilterNameFunction, globalFilter.ControlledNamedRange, color, name,
                            context.RunningApp.Cell.AsRange().NextEmptyColumnAndRow());

            _ctrl.AddinTasks.CreateAndFormatFilterValueCell(globalFilter, _ctrl.Functions.GlobalFilterFunction, globalFilter.ControlledNamedRange, name, valueCell.NextRow());
        }
    }
}
