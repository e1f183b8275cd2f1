/*
 * Keeps the values of global filters for each file in step between memory, the document and filter
 * definitions fetched from the server. LoadFilters reads the stored values from the document and
 * asks the server for the matching definitions. It then rebuilds the in-memory set for the file
 * and writes it back to the document. DoAddToStorage does the same write-back after later changes.
 * The add and replace overrides accept only GlobalFilter instances; other filters get null or are
 * ignored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using Talvezo.DotNet.Models.Filters.FilterStorage;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Logging;
using ExcelExtensions;

namespace AddinAPI.Filters
{
    public class GlobalFilterStorage : FilterStorageBase
    {
        /// <summary>
        /// Support is decided by the IsGlobal flag, whereas the add and replace overrides below
        /// check for the GlobalFilter type instead.
        /// </summary>
        protected override bool IsSupportedFilter(IFilter filter)
        {
            return filter.IsGlobal;
        }

        /// <summary>
        /// The stored values argument is not used; a blank GlobalFilter is always returned.
        /// </summary>
        protected override FilterBase Create(FiltersStorageValues templateFilters)
        {
            return new GlobalFilter();
        }

        /// <summary>
        /// Writes the whole set of values held for the running file into the document, not just the
        /// changed entry, and always reports success.
        /// </summary>
        protected override bool DoAddToStorage(ICallContext context)
        {
            ControlObjects.DataStorage.SaveGlobalFilters(context.RunningApp.Document, _globalFilterValues[context.RunningApp.File]);
            return true;
        }

        public override void ResetFiltersValues(ICallContext context)
        {
            LogHelper.Info("ResetFiltersValues for all " + context.FilePath);
            var list = _globalFilterValues.GetForFile(context.FilePath);
            foreach (var filter in list)
            {
                // Filters with no Values list are skipped by the null-conditional, but they are
                // still saved and recalculated.
                filter.Values?.Clear();
                // Storage is rewritten after each clear, so the document already holds the cleared
                // values before that filter is recalculated.
                DoAddToStorage(context);
                RecalculateFilter(context, filter.Filter);
            }
        }

        public override async Task<bool> LoadFilters(ICallContext context, TemplateTables allTemplates)
        {
            try
            {
                LogHelper.Info("LoadGlobalFilters " + context.FilePath + " from DataStorage");
                var localStorageData = ControlObjects.DataStorage.LoadGlobalFilters(context.RunningApp.Document);
                // With nothing stored, the file's in-memory filters are dropped and no server call
                // is made; this still counts as a successful load.
                if (localStorageData.FilterStorageValues.IsNullOrEmpty())
                {
                    LogHelper.Info("Global filters in storage is null/empty. Clear.");
                    _globalFilterValues.ClearForFile(context.FilePath);
                    return true;
                }
                LogHelper.Info($"LoadGlobalFilters count={localStorageData?.FilterStorageValues?.Count ?? 0}");
                var globalFiltersResult = await ControlObjects.GlobalFiltersAPI.GetGlobalFilters(context, localStorageData.AllIds);
                var filters = globalFiltersResult.Item1;
                // Maps server results by Id; TryAdd keeps the first definition if the server
                // returns the same id twice.
                var filtersForServerMap = new ConcurrentDictionary<int, GlobalFilter>();
                filters.ForEach(a =>
                {
                    filtersForServerMap.TryAdd(a.Id, a);
                });
                var allIdsFromServer = filtersForServerMap.Keys;
                // Entries from an earlier load are dropped before the merged set is added again.
                _globalFilterValues.ClearForFile(context.FilePath);
                // Only ids the server returned are restored; stored ids missing from the reply are
                // not added back.
                foreach (var id in allIdsFromServer)
                {
                    var filterData = filtersForServerMap[id];
                    // A null definition under a returned id means the filter no longer exists, so
                    // it is removed rather than restored.
                    if (filterData == null)
                    {
                        RemoveFilter(context, id);
                        LogHelper.Warn($"Can't find filter id {id} on server.");
                        continue;
                    }

                    var localStorageFilterData = localStorageData?.FilterStorageValues?.FirstOrDefault(a => a.Id == filterData.Id);
                    // A server filter with no stored values starts from an empty value set; for
                    // example, if both filter 1 and filter 2 come back but only filter 1 has
                    // stored values, filter 2 is added with empty values.
                    if (localStorageFilterData == null)
                    {
                        localStorageFilterData = new FiltersStorageValues();
                    }

                    AddFromStorage(context, filterData, localStorageFilterData);
                }

                // Writes the file's rebuilt set back to the document so the stored values match
                // what was restored.
                ControlObjects.DataStorage.SaveGlobalFilters(context.RunningApp.Document, For(context.RunningApp.File));
            }
            catch (Exception e)
            {
                // Errors are logged and the method still returns true, leaving in place any
                // filters added before the failure.
                ExceptionUtils.LogExceptionError(e, "LoadGlobalFilters");
            }

            return true;
        }

        public override async Task<FilterValues> AddOrReplaceFilter(ICallContext context, int id, FilterValues filterValues, bool bulk = false)
        {
            // Fetches the definition from the server by id. The incoming filterValues and bulk are
            // not passed on, so the typed overload adds the entry with null values.
            var globalFilter = await ControlObjects.GlobalFiltersAPI.GetGlobalFilter(context, id, true);
            if (globalFilter.Item1 == null)
            {
                LogHelper.Error($"Filter {id} was not found on server.");
                return null;
            }
            return AddOrReplaceFilter(context, globalFilter.Item1, null);
        }
        
        public override FilterValues AddOrReplaceFilter(ICallContext context, IFilter filter, FilterValues filterValues, bool bulk = false)
        {
            // Non-global filters yield null, so a table filter cannot be placed in this storage.
            if (!(filter is GlobalFilter))
            {
                return null;
            }
            return base.AddOrReplaceFilter(context, filter, filterValues, bulk);
        }

        public override void ReplaceFilter(ICallContext context, FilterValues filterValues)
        {
            // Values belonging to non-global filters are ignored without error.
            if (!(filterValues.Filter is GlobalFilter))
            {
                return;
            }
            base.ReplaceInternal(context, filterValues);
        }
    }
}
