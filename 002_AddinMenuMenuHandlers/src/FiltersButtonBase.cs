/*
 * Opens filter selection for Excel workbooks and applies the chosen values, as a shared base for
 * ribbon menu handlers. Table, function, and widget or global filters each load their stored
 * values. If none are found, the user is offered removal of the ribbon entry. Otherwise either a
 * WinForms FilterSelector dialog or, when feature flags allow, an external pop-up collects the new
 * values. Applying then runs in a fixed order: begin a UI operation, clear analysis, update values
 * and ribbon entries, then FinalizeRefresh, which always ends the operation. Filter rename events
 * also rewrite matching filter formulas on the active sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinAPI.CommonTasks;
using AddinAPI.Functions;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Functions;
using Talvezo.DotNet.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using AddinMenu.MenuHandlers.FilterSelectors;
using AddinUI;
using ExcelApp = Microsoft.Office.Interop.Excel.Application;
using AddinInterfaces.Models.Electron;


namespace AddinMenu.MenuHandlers
{
    /// <summary>
    /// Base class for menu handlers that open and apply filters. Derived handlers call the
    /// protected Do*Filter methods and may override HideListOnlyButton, DoFilterValuesChanged and
    /// FinalizeRefresh.
    /// </summary>
    public abstract class FiltersButtonBase : MenuHandlerBase
    {
        /// <summary>
        /// Static, so it is shared by every derived handler type: the filter events are subscribed
        /// only once per process, bound to the first instance whose Init runs.
        /// </summary>
        private static bool _initialized;
        public override bool DoValidateCalculationMode
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Subscribes to the shared filter events. Later calls return at once, so repeated Init
        /// calls never add duplicate handlers.
        /// </summary>
        public override void Init()
        {
            if (_initialized)
                return;


            Ctrl.FilterEvents.FilterDisplayNameChanged += FiltersEvents_FilterDisplayNameChanged;
            Ctrl.FilterEvents.FilterRibbonAdded += FiltersEvents_FilterRibbonAdded;
            Ctrl.FilterEvents.FilterRibbonRemoved += FiltersEvents_FilterRibbonRemoved;
            Ctrl.FilterEvents.FilterValuesChanged += FiltersEvents_FilterValuesChanged;
            _initialized = true;
        }

        /// <summary>
        /// Passed to the legacy dialog as HideListOnly; derived handlers override it to hide the
        /// list-only option.
        /// </summary>
        public virtual bool HideListOnlyButton
        {
            get { return false; }
        }

        private void FiltersEvents_FilterRibbonRemoved(ICallContext args, IRibbonObject filter)
        {
        }

        /// <summary>
        /// A newly added ribbon filter goes through the rename path with no old name, so its
        /// formulas are matched on the filter's stored Name and updated to its DisplayName.
        /// </summary>
        private void FiltersEvents_FilterRibbonAdded(ICallContext args, IRibbonObject filter)
        {
            FiltersEvents_FilterDisplayNameChanged(args, filter);
        }

        private void FiltersEvents_FilterValuesChanged(ICallContext context, FilterValues filterValues)
        {
            LogHelper.Info("FiltersEvents_FilterValuesChanged");
            DoFilterValuesChanged(context, filterValues);
        }
        /// <summary>
        /// Hook for derived handlers; the base reacts to value changes only by logging in the event
        /// handler above.
        /// </summary>
        protected virtual void DoFilterValuesChanged(ICallContext context, FilterValues filterValues)
        {

        }

        /// <summary>
        /// Updates formulas and the ribbon when a ribbon filter is renamed or added. Function
        /// filters and list filters are skipped entirely.
        /// </summary>
        private void FiltersEvents_FilterDisplayNameChanged(ICallContext args, IRibbonObject ribbonFilter, string oldDisplayName = null)
        {
            LogHelper.Info(
                $"Old DisplayName={oldDisplayName} NewDisplayName={ribbonFilter.CustomName}"
            );
            if (ribbonFilter.RibbonObjectType != RibbonObjectType.FunctionFilter &&
                ribbonFilter.RibbonObjectType != RibbonObjectType.ListFilter)
            {
                // Stored filter values are looked up by file path and the ribbon object's base
                // info; a missing entry is logged and nothing else changes.
                var filterValues = Ctrl.Filters.GetFilter(args.File.FilePath, ribbonFilter.ToFilterBaseInfo(args.File.FilePath));

                if (filterValues == null)
                {
                    LogHelper.Error(string.Format("FiltersEvents_FilterDisplayNameChanged -> filterValues null for {0}", ribbonFilter.Id));
                    return;
                }
                // Formula rewriting needs an active sheet; without one only the ribbon is
                // invalidated. When no old name was passed or it is blank, the filter's stored
                // Name is taken as the text to replace.
                if (args.RunningApp.Sh != null)
                {
                    var sheet = args.RunningApp.Sh.AsWorksheet();
                    ApplyFilterNameChange(sheet, filterValues.Filter.KeyForFilterFunction, filterValues.Filter.Id.ToString(),
                        oldDisplayName.IsNullOrWhiteSpace() ? filterValues.Filter.Name : oldDisplayName, filterValues.Filter.DisplayName);
                }
                InvalidateRibbon();
            }
        }

        /// <summary>
        /// Progress text for the busy indicator: new list-only filters show the "ApplyingList"
        /// resource, all others "ApplyingFilter".
        /// </summary>
        private string ProgressString(FilterValues filter)
        {
            return !filter.Filter.IsNewListOnly ? Ctrl.RM.GetString("ApplyingFilter") : Ctrl.RM.GetString("ApplyingList");
        }

        protected void ClearIncludeNullValues(FilterValues filterValues, bool includeNullValues)
        {
            LogHelper.Info(GetType().Name + ".ClearIncludeNullValues - setting filterValues.IncludeNullValues to true");
            filterValues.IncludeNullValues = true;
        }

        /// <summary>
        /// Applies chosen filter values with the standard sequence: start a cancellable UI
        /// operation, clear analysis, then push the values with UpdateValues_Async.
        /// </summary>
        protected async Task Apply(ICallContext context, bool forceRecalculate, FilterValues values)
        {
            try
            {
                // ConfigureAwait(false) lets the continuation leave the UI thread, so each step
                // re-awaits Ctrl.UI.SynchronizationContext before the next UI or Excel work.
                await Ctrl.UI.BeginOperation(true, true, context.Cts, ProgressString(values)).ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;

                Ctrl.UI.DoEvents();

                //default logic
                LogHelper.Info("Apply -> ClearAnalysis");
                await new ClearAnalysis(Ctrl.GraphicHighlight, Ctrl.Alerts, Ctrl.AddinTasks,
                        Ctrl.NameRangesManager)
                    .Run(context);

                await Ctrl.UI.SynchronizationContext;

                LogHelper.Info("Apply -> UpdateValues");
                await Ctrl.Filters.UpdateValues_Async(context, values, forceRecalculate).ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so FinalizeRefresh below still runs and
                // ends the UI operation begun above.
                ExceptionUtils.LogExceptionError(ex, nameof(Apply));
            }
            //final step for refresh
            await FinalizeRefresh(context, values).ConfigureAwait(false);

            await Ctrl.UI.SynchronizationContext;
        }

        /// <summary>
        /// Called when no stored schema exists for a filter id. A blank key gives only an OK
        /// warning. With a key the user may choose Yes, which removes that ribbon filter from the
        /// file.
        /// </summary>
        protected void PromptFilterRemoval(ICallContext context, int filterId, string key)
        {
            LogHelper.Error(string.Format("Can not find filter schema for id={0}", filterId));
            // DoTableFilter passes "" when it has no ribbon object, which lands here and shows
            // only the warning.
            if (key.IsNullOrWhiteSpace())
            {
                MessageBox.Show(string.Format(Ctrl.RM.GetString("MissingFilterWarn"), filterId),
                    Ctrl.RM.GetString("TalveZo"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                if (MessageBox.Show(string.Format(Ctrl.RM.GetString("MissingFilterRemoveWarn"), filterId),
                        Ctrl.RM.GetString("TalveZo"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    LogHelper.Info(string.Format("User clicked yes to remove ribbon id={0}", filterId));
                    context.File.RemoveRibbonFilter(context, key);
                }
            }
        }

        /// <summary>
        /// Table filters come from TableFilterStorage by numeric id rather than from Ctrl.Filters,
        /// unlike the function and widget paths.
        /// </summary>
        protected async Task DoTableFilter(ICallContext context, int id, IRibbonObject ribbonObject)
        {
            //need to load
            var filterValues = Ctrl.WP.TableFilterStorage.For(context.FilePath).FindById(id);
            if (filterValues?.Filter == null)
            {
                PromptFilterRemoval(context, id, ribbonObject?.GetKey() ?? "");
                return;
            }

            // When every value is selected the dialog starts with no current selection (null)
            // rather than the full list. The ribbon object's custom order is carried over when one
            // exists.
            using (var dlg = new FilterSelector
            {
                CurrentFilterSelectionValues = filterValues.IsAllSelected ? null : filterValues,
                CurrentFilter = filterValues.Filter,
                FilterCustomOrder = ribbonObject?.CustomOrderOnRibbon,
                ControlObjects = Ctrl,
                IncludeNullValues = filterValues.IncludeNullValues
            })
            {
                dlg.Context = context;
                LogHelper.Info("DoWidgetFilter -> Opening dialog");
                if (dlg.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window()) == DialogResult.OK)
                {
                    // Analytics distinguish applying an existing list from applying an existing
                    // table filter, based on the stored ListOnly flag.
                    var analyticsData = new AnalyticsDataExcel(filterValues.ListOnly ? AnalyticsConstants.APPLY_EXISTING_LIST : AnalyticsConstants.APPLY_EXISTING_TABLE_FILTER, context);
                    Ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token);

                    // The dialog's returned selection, not the originally loaded values, is what
                    // gets applied, with forced recalculation.
                    ClearIncludeNullValues(dlg.CurrentFilterSelectionValues, dlg.IncludeNullValues);
                    await Apply(context, true/*forceRecalculate*/, dlg.CurrentFilterSelectionValues);
                }
            }
        }

        /// <summary>
        /// Function filters follow the table-filter flow but are loaded through Ctrl.Filters. The
        /// widget resolved by key is attached before the dialog opens, and no analytics event is
        /// sent.
        /// </summary>
        protected async Task DoFunctionFilter(ICallContext context, FilterBaseInfo filterInfo)
        {
            var filterValues = Ctrl.Filters.GetFilter(context.FilePath, filterInfo);
            if (filterValues?.Filter == null)
            {
                // The ribbon key is rebuilt from the widget schema id and field, so the removal
                // offer targets the same entry that the ribbon would hold.
                PromptFilterRemoval(context, filterInfo.Field,
                    RibbonFilter.GetKey(filterInfo.WidgetSchemaId, filterInfo.Field));
                return;
            }

            filterValues.Widget = Ctrl.WP.Widgets.For(context).GetWidgetByKey(filterInfo.WidgetKey);
            using (var dlg = new FilterSelector
            {
                CurrentFilterSelectionValues = filterValues.IsAllSelected ? null : filterValues,
                CurrentFilter = filterValues.Filter,
                ControlObjects = Ctrl,
                IncludeNullValues = filterValues.IncludeNullValues
            })
            {
                dlg.Context = context;
                LogHelper.Info("DoFunctionFilter -> Opening dialog");
                if (dlg.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window()) == DialogResult.OK)
                {
                    ClearIncludeNullValues(dlg.CurrentFilterSelectionValues, dlg.IncludeNullValues);
                    await Apply(context, true/*forceRecalculate*/, dlg.CurrentFilterSelectionValues);
                }
            }
        }

        /// <summary>
        /// Chooses the UI for widget or global filters. If either the "unified_filters_excel" or
        /// the "filters_new_ui_existing_customers" feature flag is set, the external pop-up is
        /// used; otherwise the WinForms dialog is used.
        /// </summary>
        protected async Task DoWidgetOrGlobalFilter(ICallContext context, FilterBaseInfo filterInfo)
        {
            LogHelper.Info($"DoWidgetOrGlobalFilter {context.FilePath}");

            var useUnifiedFilters = context.UI.AddinManager.HasFeatureFlag("unified_filters_excel") ||
                                    context.UI.AddinManager.HasFeatureFlag("filters_new_ui_existing_customers");
            var values = Ctrl.Filters.GetFilter(context.FilePath, filterInfo);

            if (useUnifiedFilters)
            {
                await DoWidgetOrGlobalFilterWithPopUp(context, values, filterInfo);
            }
            else
            {
                await DoWidgetOrGlobalFilter(context, values, filterInfo);
            }
        }

        /// <summary>
        /// Pop-up variant: sends every stored global filter to the external app, waits for its
        /// answer, and applies the result only when the answer refers to the same filter and asks
        /// to update values.
        /// </summary>
        protected async Task DoWidgetOrGlobalFilterWithPopUp(ICallContext context, FilterValues filterValues, FilterBaseInfo filterInfo)
        {
            RibbonFilters ribbonFilters = null;
            if (filterValues?.Filter == null)
            {
                PromptFilterRemoval(context, filterInfo.Field,
                    RibbonFilter.GetKey(filterInfo.WidgetSchemaId, filterInfo.Field));
                return;
            }

            filterValues.Widget = Ctrl.WP.Widgets.For(context).GetWidgetByKey(filterInfo.WidgetKey);

            // Whether the filter was on the ribbon before the pop-up is recorded now, so it can be
            // compared with the state after the answer to decide on recalculation.
            var prevRibbonInFilter = context.File.GetRibbonFilter(filterValues.Filter.Id);
            ribbonFilters = context.File.GetRibbonObjectsByType(RibbonObjectType.globalFilter);
            var isPrevDisplayInRibbon = prevRibbonInFilter != null;

            FilterValuesList globalFilters = Ctrl.WP.GlobalFilterStorage.For(context.FilePath);
            // Budget presence makes every filter read-only in the pop-up, along with filters
            // created from a split.
            var budgetExists = CheckBudgetExists(context);
            List<FilterForElectron> filtersForElectron;

            // If the list cannot be built the method returns before any UI operation has started,
            // so there is nothing to end.
            try
            {
                filtersForElectron = BuildFiltersForElectron(globalFilters, budgetExists);
            }
            catch (Exception exception)
            {
                LogHelper.Error($"DoWidgetOrGlobalFilterWithPopUp - Failed to build filters for Electron: {exception.Message}");
                return;
            }
            // The reference date is sent only when a date picker value exists in the context;
            // otherwise it is null. Each request carries a fresh GUID string.
            var response = await Ctrl.ExternalAppAPI.GetSpecificFilters(new GlobalFiltersElectronModel(Guid.NewGuid().ToString())
            {
                ActiveFilterId = filterValues.Filter.Id,
                Filters = filtersForElectron,
                ReferenceDate = !Ctrl.DatePickerManager.IsDatePickerValueExists(context) ? (long?)null : Ctrl.DatePickerManager.GetDatePickerValueAsUnixTimestampLong(context),
            }, context.Cts.Token);

            // A null filter id, a mismatched id or any command other than "updateFilterValues"
            // ends the method quietly; no operation has begun yet.
            if (response.FilterId == null)
            {
                return;
            }

            if (response.FilterId != filterValues.Filter.Id)
            {
                LogHelper.Error($"Filter id from server {response.FilterId} doesn't match filter {filterValues.Filter.Id}");
                return;
            }

            if (response.Command != "updateFilterValues")
            {
                return;
            }

            FilterValues updatedFilterValues = null;
            try
            {
                updatedFilterValues = BuildFilterValuesFromElectronResponse(filterValues, response);
                if (updatedFilterValues == null)
                {
                    return;
                }

                // The ribbon entry is looked up again after the pop-up, because its answer may
                // have added or removed it.
                var ribbonObject = context.File.GetRibbonFilter(updatedFilterValues.Filter.Id);
                var newDisplayInRibbon = ribbonObject != null;

                var isDisplayInRibbonChanged = newDisplayInRibbon != isPrevDisplayInRibbon;

                await Ctrl.UI.BeginOperation(true, true, context.Cts, ProgressString(updatedFilterValues)).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;

                LogHelper.Info("DoWidgetFilter -> ClearAnalysis");
                await new ClearAnalysis(Ctrl.GraphicHighlight, Ctrl.Alerts, Ctrl.AddinTasks, Ctrl.NameRangesManager).Run(context);

                LogHelper.Info("DoWidgetFilter -> UpdateValues");

                UpdateRibbonFilterState(context, updatedFilterValues, newDisplayInRibbon, isPrevDisplayInRibbon, filterInfo, ribbonObject);
                // A recalculation is forced when ribbon display changed, or for a global filter
                // while any global filters are on the ribbon.
                await Ctrl.Filters.UpdateValues_Async(context, updatedFilterValues, isDisplayInRibbonChanged || (filterInfo.IsGlobal && ribbonFilters.Count > 0));
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "DoWidgetFilter");
            }

            // final step for refresh
            if (updatedFilterValues != null)
            {
                await FinalizeRefresh(context, updatedFilterValues);
            }
        }


        /// <summary>
        /// Reports whether the workbook stores any budget metadata. A missing BudgetsManager or any
        /// exception, such as a failed workbook cast, yields false.
        /// </summary>
        private bool CheckBudgetExists(ICallContext context)
        {
            try
            {
                var model = context.RunningApp.Document.AsWorkbook();
                var budgetsManager = Ctrl.BudgetsManager;
                if (budgetsManager == null)
                {
                    return false;
                }

                var budgetsMetadata = budgetsManager.MetadataHandler.GetBudgetsMetadataFromStorage(model);
                return budgetsMetadata.Any();
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"CheckBudgetExists - Failed to check budget existence: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// CreatedFromSplit is read with a false default, so a missing value alone never marks a
        /// filter read-only.
        /// </summary>
        private bool IsFilterReadonly(FilterValues filterValues, bool budgetExists)
        {
            var isSplittedFilter = filterValues.CreatedFromSplit.ToBoolOrDefault(false);
            return budgetExists || isSplittedFilter;
        }

        /// <summary>
        /// Converts stored global filters to the pop-up model and skips entries with no filter.
        /// Missing Fields become a single field built from the filter's Id and TableId. IsExcluded
        /// defaults to false and IsRestrictValues to true when unset.
        /// </summary>
        private List<FilterForElectron> BuildFiltersForElectron(FilterValuesList globalFilters, bool budgetExists)
        {
            return globalFilters
                .Where(f => f?.Filter != null)
                .Select(f => new FilterForElectron
                {
                    Id = f.Filter.Id,
                    Fields = f.Filter.Fields?.Select(field => new FilterFieldForElectron
                    {
                        Id = field.Id,
                        TemplateId = field.TemplateId
                    }).ToList() ?? new List<FilterFieldForElectron>
                        {
                            new FilterFieldForElectron { Id = f.Filter.Id, TemplateId = f.Filter.TableId }
                        },
                    Values = GetValuesForElectron(f),
                    IsExcluded = f.IsExcluded.GetValueOrDefault(),
                    IsRestrictValues = f.IsRestrictValues.GetValueOrDefault(true),
                    Name = f.Filter?.Name,
                    Type = f.Filter?.Type,
                    IsReadonly = IsFilterReadonly(f, budgetExists),
                }).ToList();
        }

        /// <summary>
        /// Shapes values for the pop-up. Object-style values go through GetObjectFilterForApi as a
        /// dictionary; otherwise values are typed by the filter's DataType.
        /// </summary>
        public object GetValuesForElectron(FilterValues f)
        {
            if (f.IsValuesContainsJobject())
            {
                return (Dictionary<string, object>)f.GetObjectFilterForApi();
            }

            switch (f.Filter.DataType)
            {
                case DataType.DataVersion:
                case DataType.Numeric:
                case DataType.EmployeeList:
                    // The "[null]" marker stays a string while the other values are converted. For
                    // a Numeric filter, ["5", "[null]"] becomes the converted 5 followed by the
                    // unchanged "[null]". Date, TimeStamp, Text and unknown types pass through as
                    // stored strings.
                    return f.Values.Select(v => v == "[null]" ? (dynamic)v : v.ToLongOrZero()).ToList();
                case DataType.Field:
                    return f.Values.Select(v => v == "[null]" ? (dynamic)v : v.ToDoubleOrZero()).ToList();
                case DataType.Boolean:
                    return f.Values.Select(v => v == "[null]" ? (dynamic)v : v.ToBoolOrDefault()).ToList();
                case DataType.Date:
                case DataType.TimeStamp:
                case DataType.Text:
                default:
                    return f.Values;
            }
        }

        /// <summary>
        /// Builds new values from the pop-up answer. Widget, filter, list-only, null-inclusion and
        /// split settings are kept from the original; values, IsExcluded and IsRestrictValues come
        /// from the answer, and two constructor arguments are passed as null.
        /// </summary>
        private static FilterValues BuildFilterValuesFromElectronResponse(FilterValues originalFilter, UpdateFilterElectronResponse response)
        {
            return new FilterValues(
                originalFilter.Widget,
                originalFilter.Filter,
                ParseValuesFromElectronResponse(response.Values),
                null,
                null,
                originalFilter.ListOnly,
                originalFilter.IncludeNullValues,
                originalFilter.CreatedFromSplit,
                response.IsExcluded,
                response.IsRestrictValues);

        }

        /// <summary>
        /// Flattens the pop-up's values into strings that FilterValues can hold. Object tokens are
        /// kept as compact JSON text.
        /// </summary>
        public static List<string> ParseValuesFromElectronResponse(object responseValues)
        {
            try
            {
                if (responseValues is Newtonsoft.Json.Linq.JObject jObject)
                {
                    // Object filter e.g. { "values": { "from": "xxx", "to": "xxx" } }
                    return new List<string> { jObject.ToString(Newtonsoft.Json.Formatting.None) };
                }
                // An array such as ["Americas", {"from": a, "to": b}] yields two strings:
                // "Americas" and the compact JSON of the object.
                if (responseValues is Newtonsoft.Json.Linq.JArray jArray)
                {
                    // e.g. { "values": ["Americas", { "from": "2026-02-01", "to": "2026-02-10" }] }
                    return jArray.Select(t => t.Type == Newtonsoft.Json.Linq.JTokenType.Object
                        ? t.ToString(Newtonsoft.Json.Formatting.None)
                        : t.ToObject<string>()).ToList();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("ParseValuesFromElectronResponse failed to parse values: " + ex.Message + ", type: " + responseValues?.GetType().Name);
            }
            // Any other payload type, null included, or a parse failure gives an empty list.
            return new List<string>();
        }

        /// <summary>
        /// Mirrors the pop-up result on the ribbon. If the filter is still displayed it is re-added
        /// with its existing custom name and order; if it was displayed before but is not now, its
        /// entry is removed by key. Otherwise nothing changes.
        /// </summary>
        private static void UpdateRibbonFilterState(
            ICallContext context,
            FilterValues updatedFilterValues,
            bool newDisplayInRibbon,
            bool prevRibbonInFilter,
            FilterBaseInfo filterInfo,
            IRibbonObject updatedRibbonFilter)
        {
            if (newDisplayInRibbon)
            {
                // Non-global filters get the V2 ribbon object and global ones the original type,
                // the same choice the legacy dialog path makes.
                context.File.AddRibbonFilter(context, !updatedFilterValues.Filter.IsGlobal
                    ? new RibbonGlobalFilterV2(updatedFilterValues,
                        updatedRibbonFilter?.CustomName,
                        updatedRibbonFilter?.CustomOrderOnRibbon)
                    : new RibbonGlobalFilter(updatedFilterValues,
                        updatedRibbonFilter?.CustomName,
                        updatedRibbonFilter?.CustomOrderOnRibbon));
            }
            else if (prevRibbonInFilter)
            {
                context.File.RemoveRibbonFilter(context, RibbonFilter.GetKey(filterInfo.WidgetSchemaId, filterInfo.Field));
            }
        }

        /// <summary>
        /// Legacy dialog path for widget or global filters. The dialog also edits ribbon display,
        /// custom name and order, list-only and null inclusion. The selection is applied inline
        /// instead of through Apply, so ribbon entries can be updated in the same operation.
        /// </summary>
        protected async Task DoWidgetOrGlobalFilter(ICallContext context, FilterValues filterValues, FilterBaseInfo filterInfo)
        {
            RibbonFilters ribbonFilters = null;
            if (filterValues?.Filter == null)
            {
                PromptFilterRemoval(context, filterInfo.Field,
                    RibbonFilter.GetKey(filterInfo.WidgetSchemaId, filterInfo.Field));
                return;
            }

            filterValues.Widget = Ctrl.WP.Widgets.For(context).GetWidgetByKey(filterInfo.WidgetKey);
            var prevRibbonInFilter = context.File.GetRibbonFilter(filterValues.Filter.Id);
            ribbonFilters = context.File.GetRibbonObjectsByType(RibbonObjectType.globalFilter);

            var isPrevDisplayInRibbon = prevRibbonInFilter != null;
            var listOnly = filterValues.ListOnly;
            using (var dlg = new FilterSelector
            {
                CurrentFilterSelectionValues = filterValues.IsAllSelected ? null : filterValues,
                DisplayInRibbon = isPrevDisplayInRibbon,
                CurrentFilter = filterValues.Filter,
                FilterCustomOrder = prevRibbonInFilter?.CustomOrderOnRibbon,
                ListOnly = listOnly
            })
            {
                dlg.Context = context;
                dlg.IncludeNullValues = filterValues.IncludeNullValues;
                dlg.CreatedFromSplit = filterValues.CreatedFromSplit;
                dlg.ControlObjects = Ctrl;
                dlg.HideListOnly = HideListOnlyButton;
                // The dialog receives stored values only for global filters currently on the
                // ribbon, found by their ids.
                dlg.GlobalFilters = Ctrl.WP.GlobalFilterStorage.For(context.FilePath).FindByIds(ribbonFilters.AllIds);
                LogHelper.Info("DoWidgetFilter -> Opening dialog");

                if (dlg.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window()) == DialogResult.OK)
                {
                    FilterValues values = null;
                    var analyticsData = new AnalyticsDataExcel(dlg.ListOnly ? AnalyticsConstants.APPLY_EXISTING_LIST : AnalyticsConstants.APPLY_EXISTING_GLOBAL_FILTER, context);
                    Ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token);

                    //need to load
                    values = dlg.CurrentFilterSelectionValues;
                    ClearIncludeNullValues(values, dlg.IncludeNullValues);
                    try
                    {
                        await Ctrl.UI.BeginOperation(true, true, context.Cts, ProgressString(values)).ConfigureAwait(false);
                        await Ctrl.UI.SynchronizationContext;

                        //default logic
                        LogHelper.Info("DoWidgetFilter -> ClearAnalysis");
                        await new ClearAnalysis(Ctrl.GraphicHighlight, Ctrl.Alerts, Ctrl.AddinTasks, Ctrl.NameRangesManager).Run(context);

                        LogHelper.Info("DoWidgetFilter -> UpdateValues");

                        // Ribbon state follows the dialog's checkbox: checked adds or replaces the
                        // entry with the chosen name and order, unchecked removes it by the
                        // schema-and-field key even if it was never present.
                        if (dlg.DisplayInRibbon)
                        {
                            context.File.AddRibbonFilter(context, !values.Filter.IsGlobal
                                ? new RibbonGlobalFilterV2(values, dlg.FilterCustomName,
                                        dlg.FilterCustomOrder)
                                : new RibbonGlobalFilter(values, dlg.FilterCustomName,
                                        dlg.FilterCustomOrder));
                        }
                        else
                        {
                            context.File.RemoveRibbonFilter(context, RibbonFilter.GetKey(filterInfo.WidgetSchemaId, filterInfo.Field));
                        }

                        await Ctrl.Filters.UpdateValues_Async(context, values,
                            dlg.DisplayInRibbon != isPrevDisplayInRibbon ||
                            (filterInfo.IsGlobal && ribbonFilters.Count > 0)); //display may change if was removed
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, "DoWidgetFilter");
                    }
                    //final step for refresh
                    await FinalizeRefresh(context, values);
                }
            }
        }

        /// <summary>
        /// Ends a filter apply: stops the message filter and, for new list-only filters, clears
        /// list data errors and refreshes function data, returning that refresh's result. All other
        /// cases return false. The finally block ends the UI operation even on cancellation or
        /// error.
        /// </summary>
        protected virtual async Task<bool> FinalizeRefresh(ICallContext context, FilterValues values)
        {
            try
            {
                // A cancelled context returns false before the message filter is stopped, yet the
                // finally block still calls EndOperation.
                if (context.Cts.IsCancellationRequested) return false;
                AddinManager.StopAndProcessAfterMessageFilter(context, true);

                if (values.Filter.IsNewListOnly)
                {
                    Ctrl.DataErrorsAPI.ClearAllForSource(context.FilePath, DataErrorSource.List);
                    return await Ctrl.FunctionsData.RefreshData(context, false, false);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(FinalizeRefresh));
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }

            return false;
        }

        /// <summary>
        /// Walks every formula cell in the sheet's used range and rewrites filter-name references.
        /// Each cell's failure is logged and the loop continues.
        /// </summary>
        protected void ApplyFilterNameChange(_Worksheet sheet, string filterKey, string fieldId, string oldName, string newName)
        {
            LogHelper.Info(
                $"ApplyFilterNameChange old={oldName} newName={newName}, fieldKey={filterKey} fieldId={fieldId}");

            try
            {
                foreach (Range cell in sheet.UsedRange.SpecialCells(XlCellType.xlCellTypeFormulas))
                {
                    try
                    {
                        ReplaceFilterName(cell, filterKey, fieldId, oldName, newName);
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, $"ApplyFilterNameChange loop error. {cell.TryGetAddress()}");
                    }
                }
            }
            catch (Exception ex)
            {
                // SpecialCells throws when the used range has no formula cells, which lands here
                // and only logs.
                ExceptionUtils.LogExceptionError(ex, nameof(ApplyFilterNameChange));
            }
        }

        /// <summary>
        /// Rewrites one formula, and only when it calls one of the four global filter functions,
        /// current or old.
        /// </summary>
        private void ReplaceFilterName(Range cell, string filterKey, string fieldId, string oldName, string newName)
        {
            var formula = cell.TryGetFormula();
            if (formula.Contains(Ctrl.Functions.GlobalFilterFunction) || formula.Contains(Ctrl.Functions.GlobalFilterNameFunction) || formula.Contains(Ctrl.Functions.GlobalFilterFunctionOLD) || formula.Contains(Ctrl.Functions.GlobalFilterNameFunctionOLD))
            {
                // The formula must hold the filter key, the field id and the AddQuotes form of the
                // old name; requiring all three keeps other filters' formulas untouched.
                if (formula.Contains(filterKey) && formula.Contains(fieldId) && formula.Contains(oldName.AddQuotes()))
                {
                    // Matching is case-insensitive, so a different casing of the quoted old name
                    // is still replaced by the quoted new name.
                    var newFormula = formula.ReplaceCaseInsensitive(oldName.AddQuotes(), newName.AddQuotes());
                    LogHelper.Info($"Replace formula from old={formula} to={newFormula}");
                    cell.TrySetFormula(newFormula);
                }
            }
        }
    }
}
