/*
 * Keeps each workbook's active filter values in one shared map keyed by file path, and defines the
 * add, replace and remove steps that concrete storages build on. A non-bulk add removes any entry
 * with the same id, appends the new values, writes a fresh timestamp into the filter's controlled
 * named range, persists through DoAddToStorage, then raises a filter-added event. A bulk add, used
 * when loading from storage, only appends and raises the event. Init must run after ControlObjects
 * is assigned: it subscribes to logout, which wipes every file's filters, and to value changes,
 * which persist and recalculate supported filters.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using Talvezo.DotNet.Models.Filters.FilterStorage;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Date;
using Talvezo.DotNet.Utils.Logging;
using ExcelExtensions;

namespace AddinAPI.Filters
{
    public abstract class FilterStorageBase : IFilterStorage
    {
        /// <summary>
        /// Must be set before Init or any add or remove, because these use its event hubs without a
        /// null check.
        /// </summary>
        public ControlObjects ControlObjects { get; set; }
        /// <summary>
        /// Each file path maps to its own FilterValuesList, and For creates a missing list on first
        /// use.
        /// </summary>
        protected GlobalFiltersPerFile _globalFilterValues = new GlobalFiltersPerFile();

        protected FilterStorageBase()
        {
        }

        protected abstract bool IsSupportedFilter(IFilter filter);
        protected abstract bool DoAddToStorage(ICallContext context);

        public abstract void ReplaceFilter(ICallContext context, FilterValues filterValues);
        public abstract Task<bool> LoadFilters(ICallContext context, TemplateTables allTemplates);
        protected abstract FilterBase Create(FiltersStorageValues templateFilters);
        public abstract Task<FilterValues> AddOrReplaceFilter(
                                            ICallContext context, 
                                            int id, 
                                            FilterValues filterValues, 
                                            bool bulk = false);
        public abstract void ResetFiltersValues(ICallContext context);

        public virtual void Init()
        {
            ControlObjects.GlobalEvents.LoginStatusChanged += GlobalEvents_LoginStatusChanged;
            ControlObjects.FilterEvents.FilterValuesChanged += FiltersEvents_FilterValuesChanged;
        }

        public virtual FilterValues AddOrReplaceFilter(
            ICallContext context, 
            IFilter filter, 
            FilterValues filterValues, 
            bool bulk = false)
        {
            // if the filterValues were not passed, create them based on the filter
            if (filterValues == null)
            {
                // The passed filter is cast to FilterBase, so a caller that omits the values gets
                // a fresh FilterValues built from the filter alone.
                filterValues = new FilterValues((filter as FilterBase));
            }

            // Removing first keeps one entry per id. The remove is a no-op when the id is absent;
            // otherwise it also deletes the named range, raises a removed event and persists
            // before the add continues.
            if (!bulk)
            {
                // remove the old(if there was such)
                RemoveFilter(context, filterValues.Filter.Id);
            }

            // add the filter
            For(context.FilePath).Add(filterValues);

            // In bulk mode the named-range stamp and DoAddToStorage are both skipped, so only the
            // list and the added event change.
            if (!bulk)
            {
                RecalculateFilter(context, filterValues.Filter);
                DoAddToStorage(context);
            }

            // Raised in both modes, using the filter argument as passed rather than
            // filterValues.Filter.
            ControlObjects.FilterPublishEvents.RaiseFilterAdded(context, filter);

            return filterValues;
        }

        public virtual FilterValues ReplaceFilterValues(ICallContext context, FilterValues filterValues)
        {
            try
            {
                // The first field's Id serves as the template id. For example, a filter whose
                // first field has Id 42 looks up the entry whose first template id is 42. A filter
                // with no fields yields 0 and is rejected below.
                var filterId = filterValues.Filter.Fields.FirstOrDefault()?.Id ?? 0;
                var existingFilterValues = filterId > 0 ? For(context.FilePath).FindByFirstTemplateId(filterId) : null;
                if (filterId == 0 || existingFilterValues == null)
                {
                    LogHelper.Error($"{GetType().Name}.{nameof(ReplaceFilterValues)} - filter with templateId = {filterId} was not found");
                    return null;
                }

                // filter properties, which are needed only to create filter
                var allCachedValues = filterValues.AllCachedValues;
                var listOnly = filterValues.ListOnly;
                // inner values
                var valuesList = filterValues.Values;
                var includeNullValues = filterValues.IncludeNullValues;
                // Only the incoming values, cached values and flags are taken, and they are
                // attached to the existing Filter object. The widget and the split origin are set
                // to null.
                var updatedValues = new FilterValues(widget: null, 
                                                     existingFilterValues.Filter, // keep existing filter with its Id
                                                     values: valuesList,
                                                     filterValues: null,
                                                     allCachedValues: allCachedValues,
                                                     listOnly: listOnly,
                                                     includeNullValues: includeNullValues,
                                                     createdFromSplit: null);
                // Going through the non-bulk add replaces the old entry and triggers the removed
                // event, the recalculation, the persistence and the added event.
                return AddOrReplaceFilter(context, updatedValues.Filter, updatedValues);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(this.GetType().Name + ".ReplaceFilterValues");
                // Any failure is logged and reported as null, the same result as a missing filter.
                return null;
            }
        }

        #region RECALCULATE AND UPDATE

        /// <summary>
        /// Writes the current UTC time, as a Unix millisecond count in text form, into the filter's
        /// named range, so each call normally leaves a value different from the one before.
        /// </summary>
        public virtual void RecalculateFilter(ICallContext context, IFilter filter)
        {
            LogHelper.Info($"RecalculateFilter {filter.Name} - {filter.Id}");
            var workbook = context.RunningApp.Document.AsWorkbook();
            workbook.AddOrUpdateNamedValue(filter.ControlledNamedRange, 
                        DateUtils.UnixTimestampMilliseconds(DateTime.UtcNow).ToString());
        }

        #endregion

        /// <summary>
        /// Rebuilds FilterValues from stored data, keeping CreatedFromSplit, and adds it in bulk
        /// mode. No per-filter removal, recalculation or persistence happens here.
        /// </summary>
        protected virtual void AddFromStorage(
            ICallContext context, 
            FilterBase filter, 
            FiltersStorageValues templateFilters)
        {
            var allCachedValues = templateFilters.AllValues;
            var listOnly = templateFilters.ListOnly;
            var valuesList = templateFilters.Values;
            var includeNullValues = templateFilters.IncludeNullValues;
            var createdFromSplit = templateFilters.CreatedFromSplit;
            AddOrReplaceFilter(context, 
                filter, 
                new FilterValues(widget: null, filter, values: valuesList, filterValues: null, allCachedValues:allCachedValues, listOnly: listOnly, includeNullValues: includeNullValues, createdFromSplit: createdFromSplit),
                bulk: true);
        }

        /// <summary>
        /// Empties the file's list but keeps its key, and raises no events and persists nothing.
        /// </summary>
        public virtual void ClearAll(ICallContext context)
        {
            For(context.FilePath).Clear();
        }

        public virtual void RemoveFilter(ICallContext context, int id)
        {
            RemoveFilterInternal(context, id, true);
        }

        /// <summary>
        /// Ignores unsupported filters, and only persists and recalculates when the file already
        /// has an entry in the map; it never creates one.
        /// </summary>
        private void FiltersEvents_FilterValuesChanged(ICallContext context, FilterValues values)
        {
            if (!IsSupportedFilter(values.Filter))
            {
                return;
            }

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
                LogHelper.Info($"{nameof(FilterStorageBase)} clear all filters");
                // On logout the lists of every file are dropped, not just the current one.
                _globalFilterValues.Clear();
            }
        }

        /// <summary>
        /// Re-stamps the named range of every filter in the file. A missing file returns without
        /// creating an entry, and an exception ends the loop early and is only logged.
        /// </summary>
        public void RecalculateAll(ICallContext context)
        {
            try
            {
                if (!_globalFilterValues.ContainsKey(context.FilePath))
                {
                    return;
                }

                foreach (var filter in _globalFilterValues.GetForFile(context.FilePath))
                {
                    RecalculateFilter(context, filter.Filter);
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("RecalculateAll global filters");
            }
        }

        public FilterValues FindById(string file, int id)
        {
            return For(file).FindById(id);
        }

        /// <summary>
        /// Never returns null, because a missing file gets a new empty list. As a result, even
        /// lookups such as FindById add a key.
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

            // Both keys then refer to one list instance, so later changes made through either path
            // appear under both.
            _globalFilterValues[toFile] = _globalFilterValues[file];
        }

        /// <summary>
        /// An unknown id is only logged. Otherwise the entry is removed, optionally along with its
        /// named range, the removed event carries the old filter, and the storage is persisted.
        /// </summary>
        protected void RemoveFilterInternal(ICallContext context, int id, bool removeNamedRange)
        {
            LogHelper.Info($"RemoveFilter {context.FilePath} id={id}");
            var forFile = For(context.FilePath);
            var fv = forFile.FindById(id);
            if (fv?.Filter == null)
            {
                LogHelper.Info($"RemoveFilter - filter not found. {context.FilePath} id={id}");
                return;
            }

            forFile.RemoveFilter(context.RunningApp, id, removeNamedRange);
            ControlObjects.FilterPublishEvents.RaiseFilterRemoved(context, fv.Filter);
            DoAddToStorage(context);
        }

        protected void ReplaceInternal(ICallContext context, FilterValues filterValues)
        {
            // Passing false keeps the named range, so the stamp below updates it in place. This
            // path raises no events and does not persist.
            For(context.FilePath).RemoveFilter(context.RunningApp, filterValues.Filter.Id, false);
            For(context.FilePath).Add(filterValues);
            RecalculateFilter(context, filterValues.Filter);
        }

    }
}
