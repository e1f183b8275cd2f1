/*
 * Keeps table filters for the running workbook, rebuilding each one from its saved storage entry
 * and the matching template field, then persisting the per-file values. LoadFilters is synchronous
 * and wraps its results in completed tasks. Saved entries that no longer match a template field
 * are reported as data errors instead of being loaded. The add and replace overrides accept only
 * TableFilter instances, and adding by ID always yields null.
 */
using System;
using System.Threading.Tasks;
using DotNetUtils;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Filters;
using ExcelExtensions;

namespace AddinAPI.Filters
{
    public class TableFilterStorage : FilterStorageBase, IFilterStorage
    {
        protected override bool IsSupportedFilter(IFilter filter)
        {
            return filter is TableFilter;
        }

        protected override FilterBase Create(FiltersStorageValues templateFilters)
        {
            return new TableFilter(templateFilters);
        }

        protected override bool DoAddToStorage(ICallContext context)
        {
            DataStorage.SaveTableFilters(context.RunningApp.Document, _globalFilterValues[context.RunningApp.File]);
            return true;
        }

        public override Task<bool> LoadFilters(ICallContext context, TemplateTables allTemplates)
        {
            try
            {
                if (allTemplates == null)
                {
                    // Without templates no stored filter can be matched to its field, so loading
                    // reports false.
                    return Task.FromResult(false);

                }
                LogHelper.Info("LoadFilters " + context.FilePath + " from DataStorage");
                var storageWidgetFilters = DataStorage.LoadTableFilters(context.RunningApp.Document.AsWorkbook());
                
                LogHelper.Info($"LoadFilters count={storageWidgetFilters.FilterStorageValues.Count}");
                foreach (var filterStorage in storageWidgetFilters.FilterStorageValues)
                {
                    LogHelper.Info($"Loading filter {filterStorage.Id}");
                    // Each stored entry is matched to its template by the stored Id, and a miss is
                    // skipped so the other filters still load.
                    var templateField = allTemplates.GetFieldById(filterStorage.Id);
                    
                    if (templateField == null)
                    {
                        LogHelper.Error($"Filter not found - {filterStorage.Id}");
                        // Records a FilterError on the document, labelled with the stored name and
                        // converted table ID, so the missing filter shows up as a data error.
                        ControlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.FilterError, context.FilePath, $"{filterStorage.Name} {filterStorage.TableId.ToIntOrZero()}")
                        {
                            Resolver = DataErrorsTester.GetByName("FilterError"),
                        });
                        continue;
                    }
                    // Copies the stored table ID onto the template field before the TableFilter is
                    // built, so the filter is tied to the right table.
                    templateField.TableId = filterStorage.TableId.ToIntOrZero();
                    AddFromStorage(context, new TableFilter(templateField, filterStorage), filterStorage);
                }

            }
            catch (Exception ex)
            {
                // Exceptions are logged, and the method still returns true with whatever filters
                // loaded before the failure.
                ExceptionUtils.LogExceptionError(ex, nameof(LoadFilters));
            }
            return Task.FromResult(true);
        }
        
        public override Task<FilterValues> AddOrReplaceFilter(ICallContext context, int id, FilterValues filterValues, bool bulk = false)
        {
            // Table filters come from templates rather than by ID, so this overload always
            // completes with null.
            return Task.FromResult<FilterValues>(null);
        }

        public override void ReplaceFilter(ICallContext context, FilterValues filterValues)
        {
            if (!(filterValues.Filter is TableFilter))
            {
                return;
            }
            ReplaceInternal(context, filterValues);
        }

        public override FilterValues AddOrReplaceFilter(ICallContext context, IFilter filter, FilterValues filterValues, bool bulk = false)
        {
            if (!(filter is TableFilter))
            {
                return null;
            }
            return base.AddOrReplaceFilter(context, filter, filterValues, bulk);
        }

        public override void ResetFiltersValues(ICallContext context)
        {
            LogHelper.Info("ResetFiltersValues for table filters "+ context.FilePath);
            var filterList = _globalFilterValues.GetForFile(context.FilePath);
            foreach (var filterValues in filterList)
            {
                filterValues.Values?.Clear();
            }
            // Clears every filter's values first and then saves once, without recalculating any
            // filter.
            DoAddToStorage(context);
        }
    }
}
