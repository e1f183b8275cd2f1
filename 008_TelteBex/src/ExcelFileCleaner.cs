/*
 * Removes report widgets that have gone from the server or are no longer used from an Excel
 * workbook, along with their workbook names, tables, ribbon filters and stored configs. Clean
 * drives the whole pass. It reads widgets from workbook names and checks each schema with the
 * server, deletes the names and tables of the widgets that failed, then recalculates the remaining
 * widgets to drop any that nothing uses. Last, it rewrites the stored ribbon filters, widget
 * filters and widget configs. Excel interop work runs after returning to the UI synchronization
 * context, and the caller's summary set collects the names of removed widgets.
 */
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using ExcelExtensions;
using DotNetUtils;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Talvezo.DotNet.WinUtils;
using Application = Microsoft.Office.Interop.Excel.Application;
using Convert = System.Convert;
using Filter = AddinInterfaces.Models.Filters.Filter;
using Microsoft.Extensions.Logging;

// ReSharper disable RedundantIfElseBlock

namespace TelteBex
{
    public class ExcelFileCleaner : IFileCleaner
    {
        /// <summary>
        /// Shared services used by every method here, so it must be set before Clean is called.
        /// </summary>
        public ControlObjects ControlObjects { get; set; }

        /// <summary>
        /// Returns false only when cancellation is seen after the schema check or after the name
        /// cleanup, and true otherwise. Exceptions from the storage loads and saves are not caught
        /// here.
        /// </summary>
        public async Task<bool> Clean(ICallContext context, HashSet<string> summary)
        {
            bool res = false;

            LogHelper.Info("ExcelFileCleaner->CleanReports -> " + context.FilePath);

            // clear
            summary.Clear();

            // load ribbon filters
            RibbonFilters ribbonFilters = ControlObjects.DataStorage.LoadRibbonFilters(context.RunningApp.Document);

            // remove invalid widgets
            List<WidgetBaseInfo> widgetsToDeleteCandidates = await RemoveInvalidSchemas(context, summary).ConfigureAwait(false);

            // The awaited schema pass ended with ConfigureAwait(false), so this returns to the UI
            // context before any further Excel calls. The null list that the schema pass returns
            // on cancellation is never used, because the check just below returns first.
            await ControlObjects.UI.SynchronizationContext;

            if (context.Cts.IsCancellationRequested)
                return false;

            // Runs before DeleteUnusedWidgets, so names and tables of widgets with missing schemas
            // are gone before the remaining widgets are recalculated.
            RemoveByInvalidNamedRanges(context, widgetsToDeleteCandidates);

            if (context.Cts.IsCancellationRequested)
                return false;

            DeleteUnusedWidgets(context, summary);

            // load widgets conf files.
            WidgetConfigs allWidgetsConfigs = ControlObjects.DataStorage.LoadWidgetConfigs(context.RunningApp.Document);

            //Remove from ribbon filters
            foreach (WidgetBaseInfo deletedWidget in widgetsToDeleteCandidates)
            {
                LogHelper.Info($"Removing from ribbon -> {deletedWidget.Key}");

                // LoadRibbonFilters may yield null, so each step is null-conditional and the
                // filters are saved only when they were loaded.
                ribbonFilters?.DeleteByWidgetKey(deletedWidget.Key);

                // Besides the stored ribbon filter object, the file's own ribbon filters for this
                // widget key are removed too.
                context.File.RemoveRibbonFilters(context, deletedWidget.Key);

                // remove widget configs.
                allWidgetsConfigs?.RemoveAll(arg => arg.IsSameWidget(deletedWidget.Key, deletedWidget.Kind));
            }

            if (ribbonFilters != null)
            {
                ControlObjects.DataStorage.SaveRibbonFilters(context.RunningApp.Document, ribbonFilters);
            }


            //Save Widget filters (Metadata) property.
            var validWidgets = ControlObjects.WP.Widgets.For(context).GetWidgetsByFileName(context.FilePath);
            // Read after DeleteUnusedWidgets, so only widgets that survived both passes are saved
            // as the widget filters.
            ControlObjects.DataStorage.SaveWidgetFilters(context.RunningApp.Document, validWidgets);

            // save all widget configs
            LogHelper.Info($"Removing old widgets conf files -> before={allWidgetsConfigs?.Count}");
            // Keeps metric configs and configs whose key matches a surviving widget, compared
            // without case. For example, with configs A (metric), B (widget B still present) and C
            // (no widget), only C is removed.
            allWidgetsConfigs?.RemoveAll(a => !a.IsMetric() && !validWidgets.Values.Any(w => w.Key.CmpNoCase(a.Key)));
            LogHelper.Info($"After removing old widgets conf files -> before={allWidgetsConfigs?.Count}");
            ControlObjects.DataStorage.SaveWidgetConfigs(context.RunningApp.Document, allWidgetsConfigs, false);

            LogHelper.Info("After save widget configs");

            // Records the schema name of each removed widget, or its control named range when the
            // schema name is blank.
            widgetsToDeleteCandidates.ForEach(w => summary.AddIfNotExists((!string.IsNullOrWhiteSpace(w.SchemaName)? w.SchemaName: w.WidgetControlNamedRange)));

            res = true;

            return res;
        }


        /// <summary>
        /// Returns the widgets whose schema could not be reloaded and that are not in the file's
        /// widget collection; those are left for name and table cleanup. Widgets that are in the
        /// collection are removed from it here and added to the summary. Returns null if
        /// cancellation is seen.
        /// </summary>
        async Task<List<WidgetBaseInfo>> RemoveInvalidSchemas(ICallContext context, HashSet<string> summary)
        {

            List<WidgetBaseInfo> validWidget = new List<WidgetBaseInfo>();
            List<WidgetBaseInfo> widgetsAsNamedRanges = new List<WidgetBaseInfo>();
            List<FilterBaseInfo> globalFilters = new List<FilterBaseInfo>();

            // load all widgets -> (WidgetControlNamedRang , WidgetKey and etc)
            LoadExistingObjectFromNamedRange(context, widgetsAsNamedRanges, globalFilters);

            // Take all objects and check with server if they need to be deleted
            foreach (var widget in widgetsAsNamedRanges)
            {
                LogHelper.Info($"Checking { widget.Key}");

                WidgetSchema widgetSchema = await ControlObjects.WP.TryReloadSchema(context, widget, widget.Kind).ConfigureAwait(false);

                // Resumes on the UI context after each server call, because the widget collection
                // and summary are touched next.
                await ControlObjects.UI.SynchronizationContext;

                if (widgetSchema == null)
                {
                    if (context.Cts.IsCancellationRequested)
                        return null;

                    LogHelper.Warn($"Widget {widget.Key} not found on server. Added for removal.");

                    var kvp = ControlObjects.WP.Widgets.For(context).GetWidgetByKey(widget.Key, widget.Kind);

                    // No registered widget means nothing can be removed from the collection, so
                    // only its workbook leftovers are cleaned later.
                    if (kvp == null)
                        validWidget.Add(widget);
                    else
                    {
                        summary.AddIfNotExists(widget.SchemaName);
                        ControlObjects.WP.Widgets.For(context).RemoveWidget(context, kvp.Key);
                    }
                }

                widgetSchema = null;
            }

            return validWidget;
        }


        /// <summary>
        /// Treats a widget as used when its key appears in ActiveWidgetKeys after its forced
        /// recalculation with widget logging on. Unused widgets that no table or formula references
        /// are removed. Errors are logged and not rethrown, so Clean goes on either way.
        /// </summary>
        void DeleteUnusedWidgets(ICallContext context, HashSet<string> summary)
        {
            try
            {
                var deletedWidgetsCandidates = new List<Widget>();

                // Starts from an empty set so that keys left from an earlier run cannot mark a
                // widget as used.
                ControlObjects.Functions.ActiveWidgetKeys.Clear();
                ControlObjects.Functions.EnableWidgetLogging(true);

                // ControlObjects is a singleton object , clean all caches that responsible on callers.
                ControlObjects.CallerInfoProvider?.ClearCache();

                foreach (var widget in (ControlObjects.WP.Widgets.For(context).GetWidgetsByFileName(context.FilePath)))
                {
                    widget.Value.ForceFunctionRecals(context.RunningApp, ControlObjects.NameRangesManager, false);

                    if (!ControlObjects.Functions.ActiveWidgetKeys.Contains(widget.Value.Key))
                    {
                        deletedWidgetsCandidates.Add(widget.Value);
                    }
                }
                // Spares candidates that still have a table on some sheet or are named in a cell
                // formula.
                FilterOutFormulaWidgets(context.RunningApp, deletedWidgetsCandidates);

                deletedWidgetsCandidates.ForEach(a => summary.AddIfNotExists(a.SchemaName));

                LogHelper.Info($"Deleting {deletedWidgetsCandidates.Count} widgets");

                var fileWidgets = ControlObjects.WP.Widgets.For(context);
                deletedWidgetsCandidates.ForEach(w => fileWidgets.RemoveWidget(context, w.Key));
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "DeleteUnusedWidgets");
            }
            finally
            {
                // Runs even on failure, so logging is switched off and the key set is emptied for
                // the next caller.
                ControlObjects.Functions.EnableWidgetLogging(false);
                ControlObjects.Functions.ActiveWidgetKeys.Clear();
            }
        }


        /// <summary>
        /// Works through the worksheets one at a time and stops as soon as no candidates remain.
        /// Each failure is logged at its own level (per cell, per sheet scan, or for the whole
        /// walk), so one bad cell or sheet does not stop the rest.
        /// </summary>
        protected void FilterOutFormulaWidgets(IRunningAppContextArgs args, List<Widget> widgetsToDeleteCandidates)
        {
            if (widgetsToDeleteCandidates.Count == 0)
                return;
            var wb = args.Document.AsWorkbook();
            try
            {
                foreach (_Worksheet sh in wb.Worksheets)
                {
                    widgetsToDeleteCandidates.RemoveAll(a =>
                    {
                        try
                        {
                            // A lookup that throws counts as no table, so the widget stays a
                            // candidate.
                            return sh.ListObjects.GetListObjectByName(a.ListName) != null;
                        }
                        catch { }
                        return false;
                    });
                    if (widgetsToDeleteCandidates.Count == 0)
                        return;

                    try
                    {
                        // SpecialCells throws when a sheet has no formula cells; the surrounding
                        // catch logs it and moves on to the next sheet.
                        foreach (Range formulas in sh.UsedRange.SpecialCells(XlCellType.xlCellTypeFormulas).Cells)
                        {
                            try
                            {
                                var formula = formulas.Formula;
                                string str = formula.ToString();
                                // Each formula cell is tested against every remaining candidate,
                                // and any widget it references is dropped from the deletion list.
                                widgetsToDeleteCandidates.RemoveAll(a => IsReferencedBy(str, a, ControlObjects.Functions.DrGetNewFunctionRecognizer));
                            }
                            catch (Exception ex)
                            {
                                ExceptionUtils.LogExceptionError(ex, "formulas.Cells");
                            }

                            if (widgetsToDeleteCandidates.Count == 0)
                                return;
                        }
                     
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, "FilterOutFormulaWidgets->xlCellTypeFormulas");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "FilterOutFormulaWidgets");
            }
        }

        public static bool IsReferencedBy(string formula, Widget widget, string[] recognizers)
        {
            // The formula must first contain one of the recognizer strings, all compared without
            // case. Text that merely contains a widget key in a formula without a recognizer does
            // not count as a reference.
            if (string.IsNullOrEmpty(formula) || widget == null || !formula.ContainsAnyNoCase(recognizers))
                return false;

            // 1. Check if the widget key is referenced in the formula
            // 2. Check if the widget schema id is referenced (can be null)
            // 3. For metric widgets, check if the control cell is referenced
            return formula.ContainsNoCase(widget.Key)
                || formula.ContainsNoCase(widget.SchemaName)
                || (widget.Config.IsMetric() && formula.ContainsNoCase(widget.WidgetControlNamedRange));
        }


        /// <summary>
        /// Deletes workbook names that belong to the given widgets, plus stale control and filter
        /// names of any widget, and then deletes each given widget's table.
        /// </summary>
        void RemoveByInvalidNamedRanges(ICallContext context, List<WidgetBaseInfo> deleteWidgets)
        {
            var wb = context.RunningApp.Document.AsWorkbook();
            var app = context.RunningApp.App.AsExcelApp();
            INameRangesManager nameMgr = ControlObjects.NameRangesManager;

            foreach (var n in nameMgr.GetAllWorkbookNameValues(wb))
            {
                // Marks names already deleted by prefix or exact match, so the stale-name checks
                // below are skipped for them.
                bool shouldDelete = false;
                foreach (var w in deleteWidgets)
                {
                    // Filter, value, column and row names are matched by prefix, while start, end
                    // and control names must match exactly.
                    if (n.StartsWith(Filter.GenerateNameNamedRange(w.Key))
                        || n.StartsWith(Filter.GenerateValueNamedRange(w.Key))
                        || n.StartsWith(ColAxis.ColNamedRange(w.Key))
                        || n.StartsWith(RowAxis.RowNamedRange(w.Key))
                        || n.Equals(w.StartWidgetNamedRange)
                        || n.Equals(w.EndWidgetNamedRange)
                        || n.Equals(w.WidgetControlNamedRange)
                        )
                    {
                        shouldDelete = true;
                        nameMgr.SafeDeleteName(wb, n);
                    }
                }

                if (!shouldDelete)
                {
                    if ((WidgetBaseInfo.IsControlNamedRange(n)) ||
                        (GlobalFilter.IsGlobalFilterControlRange(n)) ||
                        (TableFilter.IsTableFilterControlRange(n)))
                    {
                        // A control name is dropped when Excel reports that its named range does
                        // not exist.
                        if (!app.IsNamedRangeExists(n))
                            nameMgr.SafeDeleteName(wb, n);
                    }
                    else if (FilterHelpers.IsFilterNamedRange(n))
                    {
                        // drivers and reportFilterControlRg (filter control range - must Refer to a cell)
                        // handle old named ranges with #REF -> refers to invalid range.
                        if (!nameMgr.DoesNameRefersToRange(wb, n))
                        {
                            nameMgr.SafeDeleteName(wb, n);
                        }
                    }
                }
            }

            // Tables are found by the name derived from each widget key, so this runs whether or
            // not any of its names matched.
            foreach (var w in deleteWidgets)
            {
                // remove list object
                var lo = wb.GetListObjectByName(Widget.ListNameFromKey(w.Key));
                if (lo != null)
                {
                    LogHelper.Info("Deleting list " + Widget.ListNameFromKey(w.Key));
                    lo.SafeDeleteListObject();
                }
            }
        }


        /// <summary>
        /// Builds the widget list from workbook names, with each widget added once per KeyAndType.
        /// Names that yield no widget are tried as filters and go to globalFilters. Returns false
        /// only if reading the workbook names fails; a failure on one name is logged and skipped.
        /// </summary>
        bool LoadExistingObjectFromNamedRange(ICallContext context, List<WidgetBaseInfo> widgets, List<FilterBaseInfo> globalFilters)
        {
            try
            {
                LogHelper.Info("LoadExistingObjectFromNamedRange");
                var wb = context.RunningApp.Document.AsWorkbook();
                INameRangesManager nameMgr = ControlObjects.NameRangesManager;
                var ranges = nameMgr.GetAllWorkbookNameValues(wb);

                string workbookFn = wb.FullName;
                foreach (var n in ranges)
                {
                    try
                    {
                        var w = WidgetBaseInfo.TryCreateInfoFromNamedRange(workbookFn, n);
                        if (w == null)
                        {
                            // regular widgets that dosen't have controlCell
                            var rfrsToKey = nameMgr.TryGetNamedValueAsString(wb, n);
                            if (!rfrsToKey.IsNullOrWhiteSpace())
                            {
                                string key = WidgetBaseInfo.GetWidgetKeyFromNameRangeFunctionValue(rfrsToKey);

                                if (!key.IsNullOrWhiteSpace())
                                {
                                    // The two constructor flags differ between the widget-key case
                                    // here and the table-key case below.
                                    w = new WidgetBaseInfo(workbookFn, key, true, false);
                                }
                                else
                                {
                                    key = WidgetBaseInfo.GetWidgetTableKeyFromNameRangeFunctionValue(rfrsToKey);

                                    if (!key.IsNullOrWhiteSpace())
                                    {
                                        w = new WidgetBaseInfo(workbookFn, key, false, true);
                                    }
                                }
                            }
                        }

                        if (w == null)
                        {
                            var globalFilterKey = FilterHelpers.FilterFromNamedRange(n);
                            if (globalFilterKey != null)
                            {
                                globalFilters.Add(globalFilterKey);
                            }
                        }
                        else if (widgets.All(a => a.KeyAndType != w.KeyAndType))
                        {
                            widgets.Add(w);
                        }
                    }
                    catch (Exception ex1)
                    {
                        ExceptionUtils.LogExceptionError(ex1, "LoadExistingWidgets");
                    }
                }

                return true;
            }

            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "LoadExistingWidgets");
            }

            return false;
        }
    }
}
