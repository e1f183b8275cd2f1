/*
 * Keeps an in-memory list of filter values for each file path and defines the shared add, replace,
 * remove and recalculate flow, while subclasses supply persisting, loading, creating and support
 * checks. A non-bulk add removes any entry with the same id, appends the new values, recalculates
 * and persists. A bulk add only appends. Recalculating writes the current time into the filter's
 * controlled named range. Init must run for the event handlers to act: logging out drops every
 * file's list, and value changes for supported filters on a tracked file are persisted and
 * recalculated.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using ExcelExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DotNetUtils;

namespace AddinAPI.Filters
{
    public abstract class FilterStorageBase : IFilterStorage
    {
        /// <summary>
        /// Maps file path to that file's list. For creates entries on demand, DeleteForFile drops
        /// them, and AttachFrom can make two paths share one list.
        /// </summary>
        protected GlobalFiltersPerFile _globalFilterValues = new GlobalFiltersPerFile();
        /// <summary>
        /// Must be set before Init or before any of the derived properties below are read, since
        /// they all read through it.
        /// </summary>
        public ControlObjects ControlObjects { get; set; }
        protected IDataStorage DataStorage => ControlObjects.DataStorage;
        protected IGlobalFiltersAPI GlobalFiltersAPI => ControlObjects.GlobalFiltersAPI;
        protected IDataErrorsTester DataErrorsTester => ControlObjects.DataErrorsTester;

        /// <summary>
        /// Calling Init more than once subscribes the handlers again, so each event would run them
        /// once per call.
        /// </summary>
        public virtual void Init()
        {
            ControlObjects.GlobalEvents.LoginStatusChanged += GlobalEvents_LoginStatusChanged;
            ControlObjects.FilterEvents.FilterValuesChanged += FiltersEvents_FilterValuesChanged;
        }
        protected abstract bool IsSupportedFilter(IFilter filter);

        #region Filter management
        protected abstract bool DoAddToStorage(ICallContext context);
        /// <summary>
        /// Both bulk and non-bulk calls raise the added event. Bulk calls leave recalculation and
        /// persistence to the caller.
        /// </summary>
        public virtual FilterValues AddOrReplaceFilter(ICallContext context, IFilter filter, FilterValues filterValues, bool bulk = false)
        {
            if (filterValues == null)
            {
                filterValues = new FilterValues(filter as FilterBase);
            }

            if (!bulk)
            {
                // When the id exists, RemoveFilter also raises a removed event and persists. A
                // non-bulk replace therefore publishes removed then added, and persists twice.
                RemoveFilter(context, filterValues.Filter.Id);
            }

            For(context.FilePath).Add(filterValues);

            if (!bulk)
            {
                RecalculateFilter(context, filterValues.Filter);
                DoAddToStorage(context);
            }

            ControlObjects.FilterPublishEvents.RaiseFilterAdded(context, filter);

            return filterValues;
        }

        public abstract void ReplaceFilter(ICallContext context, FilterValues filterValues);

        public virtual FilterValues ReplaceFilterValues(ICallContext context, FilterValues filterValues)
        {
            try
            {
                // The first field's Id serves as the template id. No fields, or an id of 0, yields
                // 0, which is treated as not found.
                var templateId = filterValues.Filter.Fields?.FirstOrDefault()?.Id ?? 0;
                var oldFilter = templateId > 0 ? For(context.FilePath).FindByFirstTemplateId(templateId) : null;
                if (templateId == 0 || oldFilter == null)
                {
                    LogHelper.Error($"{GetType().Name}.{nameof(ReplaceFilterValues)} - filter with {nameof(templateId)} = {templateId} was not found");
                    return null;
                }

                var allCachedValues = filterValues.AllCachedValues;
                var isListOnly = filterValues.ListOnly;
                var privateValues = filterValues.Values;
                var includeNullValues = filterValues.IncludeNullValues;

                // Keeps the stored filter definition but takes the incoming selection, cached
                // values, list-only and include-null settings. Created-from-split is null, and the
                // excluded and restrict-values flags are false.
                var newFilter = new FilterValues(null, oldFilter.Filter, privateValues, null, allCachedValues, isListOnly, includeNullValues, null, false, false);

                // Goes through the non-bulk path, so the old entry with this filter id is
                // replaced, recalculated and persisted.
                return AddOrReplaceFilter(context, newFilter.Filter, newFilter);
            }
            catch (Exception exception)
            {
                // A failure gives the same null result as a missing template.
                ExceptionUtils.LogExceptionError(exception, $"{GetType().Name}.{nameof(ReplaceFilterValues)}", null);
                return null;
            }
        }
        
        public abstract Task<bool> LoadFilters(ICallContext context, TemplateTables allTemplates);

        /// <summary>
        /// Recalculation only stamps the controlled named range with the current UTC time in Unix
        /// milliseconds as text, so the name's value changes on every call.
        /// </summary>
        public virtual void RecalculateFilter(ICallContext context, IFilter filter)
        {
            LogHelper.Info($"{nameof(RecalculateFilter)} {filter.Name} - {filter.Id}");
            ControlObjects.NameRangesManager.AddOrUpdateNamedValue(context.RunningApp.Document.AsWorkbook(),
                filter.ControlledNamedRange, DateUtils.UnixTimestampMilliseconds(DateTime.UtcNow).ToString());
        }

        protected abstract FilterBase Create(FiltersStorageValues templateFilters);

        /// <summary>
        /// Restores a persisted filter. A missing IsExcluded becomes false and a missing
        /// IsRestrictValues becomes true. The add is bulk, so nothing is removed, recalculated or
        /// persisted here.
        /// </summary>
        protected virtual void AddFromStorage(ICallContext context, FilterBase filter, FiltersStorageValues templateFilters)
        {
            var allValues = templateFilters.AllValues;
            var isListOnly = templateFilters.ListOnly;
            var privateValues = templateFilters.Values;
            var includeNullValues = templateFilters.IncludeNullValues;
            var createdFromSplit = templateFilters.CreatedFromSplit;
            var isExcluded = templateFilters.IsExcluded.GetValueOrDefault();
            var isRestrictValues = templateFilters.IsRestrictValues.GetValueOrDefault(true);

            AddOrReplaceFilter(context, filter, new FilterValues(null, filter, privateValues, null, allValues, isListOnly, includeNullValues, createdFromSplit, isExcluded, isRestrictValues), true);

        }
        /// <summary>
        /// Empties the list in place with no named-range cleanup, events or persistence. A list
        /// shared through AttachFrom is emptied for both paths.
        /// </summary>
        public virtual void ClearAll(ICallContext context)
        {   
            var filters = For(context.FilePath);
            LogHelper.Info($"{GetType().Name}.{nameof(ClearAll)}: file={context.FilePath}, count={filters.Count}");
            filters.Clear();
        }

        public virtual void RemoveFilter(ICallContext context, int id)
        {
            RemoveFilterInternal(context, id, true);
        }
        /// <summary>
        /// An unknown id is only logged: no event is raised and nothing is persisted. Otherwise the
        /// list removes the entry, dropping its named range when removeNamedRange is true, then the
        /// removed event is raised and storage is updated.
        /// </summary>
        protected void RemoveFilterInternal(ICallContext context, int id, bool removeNamedRange)
        {
            var filterValuesList = For(context.FilePath);
            var filterValues = filterValuesList.FindById(id);
            if (filterValues?.Filter == null)
            {
                LogHelper.Info($"{nameof(RemoveFilter)} - filter not found. {context.FilePath} {nameof(id)}={id}");
                return;
            }

            filterValuesList.RemoveFilter(context.RunningApp, id, removeNamedRange, ControlObjects.NameRangesManager);

            ControlObjects.FilterPublishEvents.RaiseFilterRemoved(context, filterValues.Filter);

            DoAddToStorage(context);
        }

        #endregion

        #region External events
        private void FiltersEvents_FilterValuesChanged(ICallContext context, FilterValues values)
        {
            if (!IsSupportedFilter(values.Filter))
            {
                return;
            }

            // A change for a file with no list is ignored and no list is created for it.
            // Persisting happens before recalculating.
            if (_globalFilterValues.ContainsKey(context.RunningApp.File))
            {
                DoAddToStorage(context);
                RecalculateFilter(context, values.Filter);
            }
        }
        private void GlobalEvents_LoginStatusChanged(bool isLogged)
        {
            if (!isLogged)
            {
                LogHelper.Info("FilterStorageBase clear all filters");
                // Drops the lists of every file at once, with no named-range cleanup or removed
                // events.
                _globalFilterValues.Clear();
            }
        }
        #endregion

        public abstract void ResetFiltersValues(ICallContext context);

        public void RecalculateAll(ICallContext context)
        {
            try
            {
                // Checks the key directly so that a file without filters does not get an empty
                // list created by For.
                if (!_globalFilterValues.ContainsKey(context.FilePath))
                {
                    return;
                }

                foreach (var filterValues in _globalFilterValues.GetForFile(context.FilePath))
                {
                    RecalculateFilter(context, filterValues.Filter);
                }
            }
            catch (Exception exception)
            {
                // Errors from any filter stop the loop and are logged, not thrown.
                ExceptionUtils.LogExceptionError(exception, $"RecalculateAll global filters");
            }
        }

        #region Access methods
        /// <summary>
        /// Swaps an entry while keeping its named range, then recalculates. It does not persist or
        /// raise events.
        /// </summary>
        protected void ReplaceInternal(ICallContext context, FilterValues filterValues)
        {
            For(context.FilePath).RemoveFilter(context.RunningApp, filterValues.Filter.Id, false, ControlObjects.NameRangesManager);
            For(context.FilePath).Add(filterValues);
            RecalculateFilter(context, filterValues.Filter);
        }
        public FilterValues FindById(string file, int id)
        {
            return For(file).FindById(id);
        }
        /// <summary>
        /// Lookups through For, FindById included, add an empty list for an unknown file.
        /// </summary>
        public FilterValuesList For(string file)
        {
            if (!_globalFilterValues.ContainsKey(file))
            {
                _globalFilterValues[file] = new FilterValuesList();
            }
            return _globalFilterValues[file];
        }

        public void DeleteForFile(string file)
        {
            LogHelper.Info($"{GetType().Name}.{nameof(DeleteForFile)}: file={file}");
            _globalFilterValues.TryRemove(file, out _);
        }

        public void AttachFrom(string file, string toFile)
        {
            if (!_globalFilterValues.ContainsKey(file))
            {
                return;
            }

            if (!_globalFilterValues.ContainsKey(toFile))
            {
                _globalFilterValues[toFile] = new FilterValuesList();
            }

            // The destination points at the same list instance as the source, not a copy, so later
            // changes through either path show in both. When the source is absent, toFile is left
            // as it was.
            _globalFilterValues[toFile] = _globalFilterValues[file];
        }

        public abstract Task<FilterValues> AddOrReplaceFilter(ICallContext context, int id, FilterValues filterValues, bool bulk = false);
        #endregion
    }
}
