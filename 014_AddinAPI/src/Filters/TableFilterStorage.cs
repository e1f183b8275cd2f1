/*
 * Restores table filters stored in a workbook by pairing each stored entry with its field in the
 * loaded templates. After changes, it writes the per-file set back to the workbook. Stored entries
 * whose field no longer exists are reported to the data errors list instead of being loaded. The
 * add and replace overrides accept only TableFilter instances, and adding by id and resetting
 * values do nothing here.
 */
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Filters.Interfaces;
using Talvezo.DotNet.Models;
using Talvezo.DotNet.Models.Filters.FilterStorage;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Logging;
using ExcelExtensions;

namespace AddinAPI.Filters
{
    public class TableFilterStorage : FilterStorageBase, IFilterStorage
    {
        protected override bool IsSupportedFilter(IFilter filter)
        {
            // Support is decided by type, so any TableFilter instance, including a subclass, is
            // accepted.
            return filter is TableFilter;
        }

        protected override FilterBase Create(FiltersStorageValues templateFilters)
        {
            // Unlike the global storage, the stored values are passed into the new filter.
            return new TableFilter(templateFilters);
        }

        protected override bool DoAddToStorage(ICallContext context)
        {
            // Saves the whole set for the running file and always reports success.
            ControlObjects.DataStorage.SaveTableFilters(context.RunningApp.Document, _globalFilterValues[context.RunningApp.File]);
            return true;
        }

        public override Task<bool> LoadFilters(ICallContext context, TemplateTables allTemplates)
        {
            try
            {
                // Without templates no field can be matched, so loading reports failure; this is
                // the only path that returns false.
                if (allTemplates == null)
                {
                    return Task.FromResult(false);
                }
                LogHelper.Info("LoadFilters " + context.FilePath + " from DataStorage");
                var localStorageData = ControlObjects.DataStorage.LoadTableFilters(context.RunningApp.Document.AsWorkbook());
                LogHelper.Info($"LoadFilters count={localStorageData.FilterStorageValues.Count}");
                foreach (var filter in localStorageData.FilterStorageValues)
                {
                    LogHelper.Info($"Loading filter {filter.Id}");
                    var dbField = allTemplates.GetFieldById(filter.Id);
                    // A stored id with no template field is reported as a filter error naming the
                    // filter and its table id, with a resolver attached. The entry is then skipped
                    // so the remaining filters still load.
                    if (dbField == null)
                    {
                        LogHelper.Error($"Filter not found - {filter.Id}");
                        ControlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.FilterError, context.FilePath, $"{filter.Name} {filter.TableId.ToIntOrZero()}")
                        {
                            Resolver = ControlObjects.DataErrorsTester.GetByName(nameof(DataErrorTypeName.FilterError))
                        });
                        continue;
                    }
                    // The stored table id is written onto the field before the filter is built,
                    // tying the filter to the table recorded in the workbook.
                    dbField.TableId = filter.TableId.ToIntOrZero();
                    AddFromStorage(context, new TableFilter(dbField, filter), filter);
                }

            }
            catch (System.Exception e)
            {
                // Exceptions are logged and the method still returns true, keeping any filters
                // loaded before the failure.
                ExceptionUtils.LogExceptionError(e);
            }
           
            return Task.FromResult(true);
        }

        public override Task<FilterValues> AddOrReplaceFilter(ICallContext context, int id, FilterValues filterValues, bool bulk = false)
        {
            // Table filters cannot be added by id; callers always get null.
            return Task.FromResult(null as FilterValues);
        }

        public override void ReplaceFilter(ICallContext context, FilterValues filterValues)
        {
            // Values belonging to other filter kinds are ignored without error.
            if (!(filterValues.Filter is TableFilter))
            {
                return;
            }

            ReplaceInternal(context, filterValues);
        }

        public override FilterValues AddOrReplaceFilter(ICallContext context, IFilter filter, FilterValues filterValues, bool bulk = false)
        {
            // Non-table filters yield null instead of being added.
            if (!(filter is TableFilter))
            {
                return null;
            }

            return base.AddOrReplaceFilter(context, filter, filterValues, bulk);
        }

        public override void ResetFiltersValues(ICallContext context)
        {
            // Not implemented for TableFilter
        }
    }
}
