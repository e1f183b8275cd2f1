/*
 * Keeps global filters for the running document: it loads their saved values from document
 * storage, refreshes their definitions from the server and writes the result back. LoadFilters
 * drives this. If nothing is stored, it falls back to the filter IDs found in the ribbon. If the
 * server fetch fails, it keeps the stored state unchanged. The per-file values live in the
 * inherited _globalFilterValues collection, and DoAddToStorage persists them after each change.
 * The AddOrReplaceFilter and ReplaceFilter overrides reject any filter that is not a GlobalFilter
 * before handing it to the base storage logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DotNetUtils;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Filters;

namespace AddinAPI.Filters
{
    public class GlobalFilterStorage : FilterStorageBase
    {
        /// <summary>
        /// This storage accepts a filter by its IsGlobal flag, not by its type, while the add and
        /// replace overrides further down also require a GlobalFilter instance.
        /// </summary>
        protected override bool IsSupportedFilter(IFilter filter)
        {
            return filter.IsGlobal;
        }

        protected override FilterBase Create(FiltersStorageValues templateFilters)
        {
            return new GlobalFilter();
        }

        protected override bool DoAddToStorage(ICallContext context)
        {
            // Saves the entry keyed by RunningApp.File, whereas ResetFiltersValues looks its list
            // up by context.FilePath.
            DataStorage.SaveGlobalFilters(context.RunningApp.Document,  _globalFilterValues[context.RunningApp.File]);
            return true;
        }

        public override void ResetFiltersValues(ICallContext context)
        {
            LogHelper.Info("ResetFiltersValues for all " + context.FilePath);
            var filterList = _globalFilterValues.GetForFile(context.FilePath);
            foreach (var filterValues in filterList)
            {
                // A null Values collection is skipped rather than replaced, so such a filter is
                // saved and recalculated with no values.
                filterValues.Values?.Clear();
                // Storage is written and the filter recalculated once per filter inside the loop,
                // so three filters cause three saves and three recalculations.
                DoAddToStorage(context);
                RecalculateFilter(context, filterValues.Filter);
            }
        }

        public override async Task<bool> LoadFilters(ICallContext context, TemplateTables allTemplates)
        {
            try
            {
                LogHelper.Info("LoadGlobalFilters " + context.FilePath + " from DataStorage");
                var globalFiltersValues = DataStorage.LoadGlobalFilters(context.RunningApp.Document);
                // With no stored global filters there are no IDs to send, so recovery switches to
                // the ribbon's record of which filters were placed.
                if (globalFiltersValues.FilterStorageValues.IsNullOrEmpty())
                {
                    return await TryRecoverFiltersFromRibbon(context);
                }

                LogHelper.Info($"LoadGlobalFilters count={globalFiltersValues.FilterStorageValues.Count}");
                var (data, http) = await GlobalFiltersAPI.GetGlobalFilters(context, globalFiltersValues.AllIds);
                // For stored IDs [5, 7], an empty reply counts as a failure and returns early, but
                // a reply holding only filter 5 passes on.
                if (FetchFailed(http, data, globalFiltersValues.AllIds))
                {
                    // On any fetch failure, keep storage intact.
                    LogHelper.Warn(
                        $"LoadGlobalFilters: schema fetch failed for {globalFiltersValues.AllIds.Count} filter(s) " +
                        $"(success={http?.Success}, http={http?.HttpCode}, returned={data?.Count ?? 0}). " +
                        "Keeping stored filters.");
                    // Returns true even on failure, because the stored filters are still usable as
                    // they are.
                    return true;
                }

                // TryAdd keeps the first entry for each Id, so a duplicate from the server is
                // dropped.
                var filters = new System.Collections.Concurrent.ConcurrentDictionary<int, GlobalFilter>();
                data.ForEach(a => filters.TryAdd(a.Id, a));
                foreach (var filterId in filters.Keys)
                {
                    var filterData = filters[filterId];
                    if (filterData == null)
                    {
                        RemoveFilter(context, filterId);
                        LogHelper.Warn($"Can't find filter id {filterId} on server.");
                    }
                    else
                    {
                        // A filter the server returned that has no stored entry starts from empty
                        // values instead of failing.
                        var templateFilters = globalFiltersValues.FilterStorageValues.FirstOrDefault(a => a.Id == filterData.Id) ?? new FiltersStorageValues();
                        AddFromStorage(context, filterData, templateFilters);
                    }
                }

                // Writes the refreshed set back so the document matches the server definitions
                // just applied.
                DataStorage.SaveGlobalFilters(context.RunningApp.Document,  For(context.RunningApp.File));
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, and the method still reports true, so a partial load
                // stays in memory.
                ExceptionUtils.LogExceptionError(ex, "LoadGlobalFilters");
            }
            return true;
        }

        /// <summary>
        /// Returns <c>true</c> when the schema fetch did not produce a trustworthy response — either the
        /// HTTP call itself failed (auth, network, 5xx), or it returned an empty list for IDs we asked
        /// about. In either case the caller should preserve any existing filter state.
        /// </summary>
        private static bool FetchFailed(DotNetUtils.MultiParamResultHttp http, GlobalFilterList data, List<int> requestedIds)
        {
            if (http != null && !http.Success)
            {
                return true;
            }

            // A null http counts as success here, so only the data check can flag that case.
            return data.IsNullOrEmpty() && !requestedIds.IsNullOrEmpty();
        }

        private async Task<bool> TryRecoverFiltersFromRibbon(ICallContext context)
        {
            LogHelper.Info("Filter values empty. Checking ribbon.");
            var ribbonIds = ExtractGlobalFilterIdsFromRibbon(context);

            if (ribbonIds.IsNullOrEmpty())
            {
                LogHelper.Info("No ribbon filters found.");
                // Unlike the main load path, finding no ribbon IDs clears this file's in-memory
                // filters.
                _globalFilterValues.ClearForFile(context.FilePath);
                return true;
            }

            LogHelper.Info($"Recovering {ribbonIds.Count} filters: {string.Join(",", ribbonIds)}");
            var filters = await FetchFiltersFromServer(context, ribbonIds);

            if (filters.IsNullOrEmpty())
            {
                LogHelper.Warn("Failed to load filters from server.");
                // An empty or null server reply during recovery also clears this file's state,
                // rather than keeping it.
                _globalFilterValues.ClearForFile(context.FilePath);
                return true;
            }

            RestoreFiltersToStorage(context, filters);
            return true;
        }

        private List<int> ExtractGlobalFilterIdsFromRibbon(ICallContext context)
        {
            var ribbons = DataStorage.LoadRibbonFilters(context.RunningApp.Document);
            if (ribbons == null)
            {
                return null;
            }

            // Only ribbon objects of the global-filter and dynamic-dimension-filter kinds are
            // treated as global filter IDs.
            return ribbons
                .Where(rf => rf.RibbonObjectType == RibbonObjectType.globalFilter ||
                             rf.RibbonObjectType == RibbonObjectType.dynamicDimensionFilter)
                .Select(rf => rf.Id)
                .ToList();
        }

        private async Task<GlobalFilterList> FetchFiltersFromServer(ICallContext context, List<int> filterIds)
        {
            var (data, _) = await GlobalFiltersAPI.GetGlobalFilters(context, filterIds);
            return data;
        }

        private void RestoreFiltersToStorage(ICallContext context, GlobalFilterList filters)
        {
            // Null entries in the server list are skipped, and each recovered filter gets fresh
            // storage values, so no earlier selections come back.
            foreach (var filter in filters.Where(f => f != null))
            {
                LogHelper.Info($"Restored filter {filter.Id}");
                AddFromStorage(context, filter, new FiltersStorageValues());
            }
            DataStorage.SaveGlobalFilters(context.RunningApp.Document, For(context.RunningApp.File));
        }

        public override async Task<FilterValues> AddOrReplaceFilter(ICallContext context, int id, FilterValues filterValues, bool bulk = false)
        {
            var (data, _) = await GlobalFiltersAPI.GetGlobalFilter(context, id, true);
            var newFilter = data;
            if (newFilter == null)
            {
                LogHelper.Error($"Filter {id} was not found on server.");
                return null;
            }

            // Adds the fetched definition by delegating to the IFilter overload, which applies the
            // GlobalFilter type check.
            return AddOrReplaceFilter(context, newFilter, null, false);
        }

        public override FilterValues AddOrReplaceFilter(ICallContext context, IFilter filter, FilterValues filterValues, bool bulk = false)
        {
            if (!(filter is GlobalFilter))
            {
                return null;
            }
            return base.AddOrReplaceFilter(context, filter, filterValues, bulk);
        }

        public override void ReplaceFilter(ICallContext context, FilterValues filterValues)
        {
            if (!(filterValues.Filter is GlobalFilter))
            {
                return;
            }
            ReplaceInternal(context, filterValues);
        }
    }
}
