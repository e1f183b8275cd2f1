/*
 * Applies global filters from a report response to the open workbook and its ribbon. HandleFilters
 * pairs each incoming filter with a stored equivalent and marks it ADD, OVERRIDE or IGNORE, and
 * also carries unmatched stored filters as IGNORE. UpdateFilters fetches full definitions for the
 * ADD and OVERRIDE entries from _ctrl.GlobalFiltersAPI. It then builds FilterValues for each
 * through GetAndUpdateFilterValues, recalculates the filter and adds it to the ribbon. Failures
 * are logged and reported as false rather than thrown.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Reports;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TelteBex.Reports
{
    public class ReportFiltersHandler : IReportFiltersHandler
    {
        private readonly ControlObjects _ctrl;

        public ReportFiltersHandler(ControlObjects ctrl)
        {
            _ctrl = ctrl;
        }

        /// <summary>
        /// Handles filters from the "filters" response field
        /// </summary>
        public async Task<bool> HandleFilters(ICallContext context, Talvezo.DotNet.Models.Filters.Filters filters)
        {
            try
            {
                // A missing filters object means there is nothing to apply; the caller gets false
                // and storage is untouched.
                if (filters == null)
                {
                    return false;
                }

                Workbook workbook = context.RunningApp.Document.AsWorkbook();

                // Clearing happens before the Id check below, so stored filters are wiped even
                // when the method then returns false for lack of valid ids.
                if (filters.RemoveExistingGlobals)
                {
                    _ctrl.DataStorage.SaveGlobalFilters(workbook, new FilterValuesList());
                    _ctrl.DataStorage.SaveRibbonFilters(workbook, new RibbonFilters());
                }

                // Entries with Id 0 or below are dropped; if none remain the method returns false
                // without touching the ribbon.
                var filteredGlobalFilters = filters.GlobalFilters.Where(f => f.Id > 0).ToList();
                if (!filteredGlobalFilters.Any())
                {
                    return false;
                }

                string filterIds = string.Join(",", filteredGlobalFilters.Select(f => f.Id));
                LogHelper.Info($"{GetType().Name}.HandleFilters - setting filter ids: {filterIds}");

                var generalFilters = new GeneralFilters(filteredGlobalFilters);
                // Null when the workbook has no stored global filters, in which case every
                // incoming filter becomes ADD.
                var existingGlobalFilters = _ctrl.DataStorage.LoadGlobalFilters(workbook)?.FilterStorageValues;

                var filtersInstructionsList = generalFilters.Select(gf =>
                {
                    // Stored filters are matched by field, not by id. Example: incoming 5
                    // (Override true) matches a stored filter and becomes OVERRIDE, incoming 7
                    // matches nothing and becomes ADD, and a matched incoming filter without
                    // Override becomes IGNORE.
                    var existingFilter = existingGlobalFilters?.FirstOrDefault(fi => fi.IsEquivalentToFilterByField(gf));
                    return new GlobalFilterInstructionsModel
                    {
                        GlobalFilter = gf,
                        ExistingFilter = existingFilter,
                        Instruction = (existingFilter == null)? FilterInstructions.ADD : (gf.Override ? FilterInstructions.OVERRIDE : FilterInstructions.IGNORE)
                    };
                }).ToList();

                // add filters that does not appear in the filters response
                if (existingGlobalFilters != null)
                {
                    // Stored filters not paired with any incoming filter are appended as IGNORE,
                    // so UpdateFilters leaves them as they are.
                    var filters2add = existingGlobalFilters.Where(existingFilter => !filtersInstructionsList.Any(im => im?.ExistingFilter?.Id ==  existingFilter.Id));
                    foreach (var existingFilter in filters2add)
                    {
                        filtersInstructionsList.Add(new GlobalFilterInstructionsModel
                        {
                            ExistingFilter = existingFilter,
                            Instruction = FilterInstructions.IGNORE
                        });
                    }
                }

                return await UpdateFilters(context, filtersInstructionsList);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + $".{nameof(HandleFilters)} - Failed!");
                return false;
            }
        }

        /// <summary>
        /// Adds filters to the ribbon. 
        /// </summary>
        protected async Task<bool> UpdateFilters(ICallContext context, List<GlobalFilterInstructionsModel> filtersInstructions)
        {
            try
            {
                // Get filters by ids of given filter
                var filtersToAdd = filtersInstructions
                    .Where(fi => fi.Instruction is (FilterInstructions.OVERRIDE or FilterInstructions.ADD))
                    .Select(fi => fi.GlobalFilter)
                    .Where(fi => fi != null)
                    .ToList();

                // Only Item1 of the API result is used; when nothing needs adding the API is not
                // called and the method returns false below.
                List<GlobalFilter> filters = filtersToAdd.Any() ?
                    (await _ctrl.GlobalFiltersAPI.GetGlobalFilters(context, filtersToAdd.Select(f => f.Id).ToList())).Item1 :
                    null;

                if (filters.IsNullOrEmpty())
                {
                    return false;
                }

                // ToDictionary throws on a repeated Id, which the catch below turns into false.
                var filtersDict = filters.ToDictionary(f => f.Id, f => f);

                // Set before the loop so the ribbon and filter changes below run with filter
                // events turned on.
                _ctrl.FilterPublishEvents.EnableFilterEvents = true;

                foreach (var instructionsModel in filtersInstructions)
                {
                    if (instructionsModel.Instruction == FilterInstructions.IGNORE)
                    {
                        continue;
                    }

                    // An incoming filter whose id the API did not return is skipped with a warning
                    // rather than failing the whole update.
                    if (instructionsModel.GlobalFilter==null || !filtersDict.TryGetValue(instructionsModel.GlobalFilter.Id, out var globalFilter))
                    {
                        LogHelper.Warn($"{GetType().Name}.{nameof(UpdateFilters)} - could not find filter for id= {instructionsModel.GlobalFilter?.Id ?? -1}");
                        continue;
                    }

                    FilterValues filterValues = GetAndUpdateFilterValues(context, instructionsModel, globalFilter);
                    // Returning here stops the loop, so filters handled earlier in this call stay
                    // applied while the result is false.
                    if (filterValues == null)
                    {
                        return false;
                    }

                    LogHelper.Info(GetType().Name + $".{nameof(UpdateFilters)} - Adding new global filter to Ribbon {globalFilter.Name}.");
                    // The filter is recalculated before its ribbon entry is created from the new
                    // values.
                    _ctrl.WP.GlobalFilterStorage.RecalculateFilter(context, globalFilter);
                    context.File.AddRibbonFilter(context, new RibbonGlobalFilter(filterValues));
                }
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + nameof(UpdateFilters));
                return false;
            }
        }

        private FilterValues GetAndUpdateFilterValues(ICallContext context, GlobalFilterInstructionsModel instructionsModel, GlobalFilter globalFilter)
        {
            // ADD and OVERRIDE start from fresh values built from the incoming filter; any other
            // instruction reuses the stored filter.
            var globalStorageFilter = instructionsModel.Instruction is FilterInstructions.ADD or FilterInstructions.OVERRIDE ?
                instructionsModel.GlobalFilter?.CreateFilterValues() : // new filter values
                instructionsModel.ExistingFilter; // use existing filter

            if (globalStorageFilter == null)
            {
                return null;
            }

            // allValues is left null while the stored cached values, list-only flag and
            // null-inclusion flag carry over.
            var filterValues = new FilterValues(
                null,
                globalFilter,
                values: globalStorageFilter.Values,
                allValues: null,
                allCachedValues: globalStorageFilter.AllValues,
                listOnly: globalStorageFilter.ListOnly,
                includeNullValues: globalStorageFilter.IncludeNullValues);

            // ADD registers the filter through AddOrReplaceFilter; every other instruction, in
            // practice OVERRIDE, only replaces the values of the filter already present.
            return instructionsModel.Instruction switch
            {
                FilterInstructions.ADD => _ctrl.GlobalFilters.AddOrReplaceFilter(context, globalFilter, filterValues),
                _ => _ctrl.GlobalFilters.ReplaceFilterValues(context, filterValues)
            };
        }
    }
}
