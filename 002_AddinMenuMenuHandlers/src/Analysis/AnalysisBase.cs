/*
 * Shared base for the analysis menu handlers. It enables an entry only for a valid, non-loading,
 * unprotected, non-CSV workbook, and gives subclasses helpers for a filtered run.
 * GetValuesForFilter resolves the ribbon's filters and asks the user for values in a
 * FilterSelector dialog. GetWidgetsForFilter maps the chosen filter to the widgets it covers.
 * RemoveDynamicRanges deletes dynamic ranges, and ReplaceAsValues turns add-in formulas into
 * static values one sheet at a time. Workbook access goes through the shared Ctrl object and Excel
 * interop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinAPI;
using AddinAPI.CommonTasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using AddinManagers;
using AddinMenu.MenuHandlers.FilterSelectors;
using AddinUI;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace AddinMenu.MenuHandlers.Analysis
{
    public abstract class AnalysisBase : MenuHandlerBase
    {
        protected Random _random;

        protected AnalysisBase()
        {
            // Seeded with the current UTC Unix timestamp, so instances created within the same
            // second produce the same sequence.
            _random = new Random(DateUtils.UnixTimestamp(DateTime.UtcNow));
        }

        /// <summary>
        /// Deletes every dynamic range through a new call context built for this file, with its own
        /// cancellation source that is disposed when the call ends. A failed result is only logged
        /// as a warning and an exception only as an error, so the caller never sees a failure.
        /// </summary>
        protected async Task RemoveDynamicRanges(Workbook wb, string file)
        {
            using (var cts = new CancellationTokenSource())
            {
                var context = new CallContext(Ctrl.WP.GetOrCreateServerData(file), Ctrl.UI)
                {
                    Cts = cts, RunningApp = AddinManager.CurrentContext(wb, file)
                };

                try
                {
                    var (success, _) = await Ctrl.DynamicRangesData.DeleteAll(context);
                    if (!success)
                        LogHelper.Warn("Failed to remove dynamic range before split/save as values");
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("RemoveDynamicRanges: failed to remove dynamic range");
                }
            }
        }

        /// <summary>
        /// Returns the values the user picked for one filter, or null when the ribbon holds no
        /// filters, none can be resolved, or the dialog is not closed with OK. saveAsValues and
        /// keepDynamicRanges seed the dialog, while saveToPDF is output only. All three are
        /// overwritten only on OK and keep their incoming values on every null return.
        /// </summary>
        protected FilterValues GetValuesForFilter(ICallContext context, RibbonFilters ribbonFilters, bool filterGlobals,
            ref bool saveAsValues, ref bool saveToPDF, ref bool keepDynamicRanges)
        {
            if (!ribbonFilters.Any())
                return null;

            var filters = new List<FilterBase>();
            foreach (var ribbonFilter in ribbonFilters)
                try
                {
                    // Global and table filters come from their file-level storage and are dropped
                    // when missing or marked ListOnly. Ribbon objects of any type other than the
                    // four handled here are ignored without a log entry.
                    if (ribbonFilter.RibbonObjectType == RibbonObjectType.globalFilter)
                    {
                        var filterValues = Ctrl.WP.GlobalFilterStorage.FindById(context.FilePath, ribbonFilter.Id);
                        if (filterValues?.Filter != null && !filterValues.ListOnly)
                        {
                            LogHelper.Info($"Adding global filter {filterValues.Filter.Id} to list.");
                            filters.Add(filterValues.Filter);
                        }
                    }
                    else if (ribbonFilter.RibbonObjectType == RibbonObjectType.tableFilter)
                    {
                        var filterValues = Ctrl.WP.TableFilterStorage.FindById(context.FilePath, ribbonFilter.Id);
                        if (filterValues?.Filter != null && !filterValues.ListOnly)
                        {
                            LogHelper.Info($"Adding table filter {filterValues.Filter.Id} to list.");
                            filters.Add(filterValues.Filter);
                        }
                    }
                    else if (ribbonFilter.RibbonObjectType == RibbonObjectType.Horizontal ||
                             ribbonFilter.RibbonObjectType == RibbonObjectType.Vertical)
                    {
                        // Horizontal and vertical entries need both the widget and the filter in
                        // its schema; if either is missing, the entry is logged and skipped.
                        var widget = Ctrl.WP.Widgets.For(context).GetWidgetByKey(ribbonFilter.WidgetKey);
                        if (widget == null)
                        {
                            LogHelper.Warn(
                                $"GetValuesForFilter -> Horizontal -> Widget {ribbonFilter.WidgetKey} not found ");
                            continue;
                        }

                        var filter = widget.Schema.GetFilterById(ribbonFilter.Id);
                        if (filter == null)
                        {
                            LogHelper.Warn(
                                $"GetFilterById {ribbonFilter.Id} -> can't find for widget: {ribbonFilter.WidgetKey} not found.");
                            continue;
                        }

                        // Skip unchecked widget filters
                        var customWidgetFilterValues = widget.CustomWidgetFilters.FindById(ribbonFilter.Id);
                        // Unlike global and table filters, a widget filter with no custom values
                        // entry is still kept; only an entry marked ListOnly drops it.
                        if (customWidgetFilterValues != null && customWidgetFilterValues.ListOnly)
                        {
                            LogHelper.Info($"Skipping {ribbonFilter.Id} since it's listonly");
                            continue;
                        }

                        filters.Add(filter);
                    }
                }
                catch (Exception ex)
                {
                    // An exception on one entry is logged as a warning and only that entry is
                    // skipped, so one broken filter does not abort the rest.
                    ex.LogExceptionWarn(
                        $"GetValuesForFilter - skip ribbon filter id={ribbonFilter?.Id} type={ribbonFilter?.RibbonObjectType}");
                }

            if (filters.Count == 0)
            {
                LogHelper.Warn(
                    "GetValuesForFilter - no filters could be resolved (e.g. filter named ranges missing/#REF! or schema not loaded). Cannot open filter selector.");
                // The fallback text is shown when the localized string lookup returns null.
                Ctrl.Alerts.InfoMessage(
                    Ctrl.RM.GetString("NoFiltersFoundRibbon") ??
                    "No filters could be resolved. Check that filter cells are not broken (#REF!) and refresh the workbook.");
                return null;
            }

            FilterValuesList globalFilterValuesList = null;
            // When requested, the stored values of every global filter registered on the file go
            // to the dialog, not only the filters resolved above.
            if (filterGlobals)
            {
                var globalFiltersIds = context.File.GetRibbonObjectsByType(RibbonObjectType.globalFilter);
                if (globalFiltersIds != null)
                    globalFilterValuesList = Ctrl.WP.GlobalFilterStorage.For(context.FilePath)
                        .FindByIds(globalFiltersIds.AllIds);
            }

            // ref parameters can't be read inside the lambdas; their values are copied first.
            bool saveAsValuesIn = saveAsValues, keepDynamicRangesIn = keepDynamicRanges;
            // The dialog starts on the first resolved filter, which the count check above
            // guarantees exists.
            var ctrl = new FilterSelector
                {ExtendedMode = true, AllFilters = filters, CurrentFilter = filters.FirstOrDefault(), ControlObjects = Ctrl}
                .Assign(fsForm => fsForm.Context = context)
                .Assign(fsForm => fsForm.SaveAsValues = saveAsValuesIn)
                .Assign(fsForm => fsForm.GlobalFilters = globalFilterValuesList)
                .Assign(fsForm => fsForm.KeepDynamicRange = keepDynamicRangesIn);

            // The using block disposes the dialog on both the OK and the cancel path, after its
            // results have been read.
            using (ctrl)
            {
                LogHelper.Info($"GetValuesForFilter -> Opening dialog");
                if (ctrl.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window()) == DialogResult.OK)
                {
                    saveAsValues = ctrl.SaveAsValues;
                    saveToPDF = ctrl.SaveToPdf;
                    keepDynamicRanges = ctrl.KeepDynamicRange;
                    return ctrl.CurrentFilterSelectionValues;
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the widgets a filter applies to and wraps them in a one-element Tuple. Branch
        /// order matters. A global filter matches on all its unique template ids. A GlobalFilterV2
        /// reaches its own branch, keyed by the selected widget's template id or zero, only when
        /// IsGlobal is false. Table filters use their table id, and any other filter yields the
        /// single widget found by its function key.
        /// </summary>
        protected Tuple<Widgets> GetWidgetsForFilter(ICallContext context, FilterValues valuesForFilter)
        {
            Widgets widgets;
            var filter = valuesForFilter.Filter;
            if (filter.IsGlobal)
                widgets = Ctrl.WP.Widgets.For(context).GetWidgetsForTemplateIds(context.FilePath,
                    filter.GetUniqueTemplateIds());
            else if (filter is GlobalFilterV2)
                widgets = Ctrl.WP.Widgets.For(context)
                    .GetWidgetsForTemplateId(context.FilePath, valuesForFilter.Widget.TemplateIdOrZero);
            else if (filter is TableFilter)
                widgets = Ctrl.WP.Widgets.For(context).GetWidgetsForTemplateId(context.FilePath, valuesForFilter.Filter.TableId);
            else
                widgets = new Widgets(Ctrl.WP.Widgets.For(context).GetWidgetByKey(filter.KeyForFilterFunction));

            return new Tuple<Widgets>(widgets);
        }

        /// <summary>
        /// Turns add-in formulas on one sheet into their current values and returns how many cells
        /// were changed, not how many were visited. Formula cells of every result type are gathered
        /// in one SpecialCells call, and formulas without an add-in function are left untouched.
        /// </summary>
        protected int ReplaceAsValues(CancellationToken cts, _Worksheet sh)
        {
            var cells = 0;
            var replaced = 0;
            LogHelper.Info($"Used range count is {sh.UsedRange.Count} on {sh.Name} sheet.");
            var cellHashset = new HashSet<string>(5000);
            Range formulaCells;
            try
            {
                formulaCells = sh.UsedRange.SpecialCells(XlCellType.xlCellTypeFormulas,
                    XlSpecialCellsValue.xlNumbers | XlSpecialCellsValue.xlTextValues | XlSpecialCellsValue.xlLogical |
                    XlSpecialCellsValue.xlErrors);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // The sheet has no formula cells, so there is nothing to replace.
                return 0;
            }
            foreach (Range range in formulaCells)
            {
                var rangeAddress = range.TryGetAddress();
                // The address set ends the whole loop, rather than skipping the cell, as soon as
                // an address comes round a second time.
                if (cellHashset.Contains(rangeAddress))
                    break;
                cellHashset.Add(rangeAddress);

                if (IsTalveZoFormula(range))
                {
                    // The value is read before the formula is cleared so the computed result
                    // survives the clearing.
                    var val = range.Value;
                    range.Formula = null;
                    range.TrySetValue((object)val);
                    replaced++;
                }

                // Cancellation is checked only after the current cell has been fully converted, so
                // no cell is left with its formula cleared but no value.
                if (cts.IsCancellationRequested)
                    break;
                cells++;
                // The UI gets to process messages every 100 visited cells; for 250 cells that
                // happens after cells 100 and 200.
                if (cells % 100 == 0)
                    // ReSharper disable once LocalizableElement
                    Ctrl.UI.DoEvents();
            }

            return replaced;
        }

        /// <summary>
        /// True when the cell has a formula whose text contains any registered add-in function
        /// name, compared without regard to case.
        /// </summary>
        protected bool IsTalveZoFormula(Range range)
        {
            return range.HasFormulaValue() && ((string)range.Formula.ToString()).ContainsAnyNoCase(Ctrl.Functions.AllFunctionNames.ToArray());
        }

        /// <summary>
        /// Waits synchronously on the async file check through Result. The conditions short-circuit
        /// left to right, so protection and CSV are tested only for a valid, non-loading file.
        /// </summary>
        public override bool IsEnabled(ICallContext context)
        {
            return IsValidFileAndNotLoading(context).Result && !IsCurrentSheetProtected(context) &&
                   !ExcelUtils.IsCsvFile(context.FilePath);
        }

        /// <summary>
        /// The base tooltip depends only on sheet protection; AnalysisAdvancedMenu checks CSV and
        /// other disabled reasons before falling back to it.
        /// </summary>
        public override string GetToolTip(ICallContext context)
        {
            if (!IsCurrentSheetProtected(context))
                return Ctrl.RM.GetString("AnalysisTooltip");

            return Ctrl.RM.GetString("AnalysisDisabledTooltip");
        }
    }
}
