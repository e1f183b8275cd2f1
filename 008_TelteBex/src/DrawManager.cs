/*
 * Routes all drawing for the add-in: it draws one widget at a given address, redraws a batch of
 * widgets after table or function-report refreshes, and passes dynamic-range and publish-item
 * calls on to DynamicRangeDraw and PublishObjectDraw. ControlObjects must be assigned before Init
 * or any draw, because the draw paths read the UI, storage, performance and calculation objects
 * from it. For each widget in a batch, RedrawObjects clears the old output, unprotects the sheet,
 * may promote a legacy-stamped table to the newImpl version, builds a WidgetDraw through
 * WidgetDraw.Create and draws it. It then reprotects the sheet and raises the after-draw event.
 * The calculation-mode switch is made once for the whole batch and reverted in a finally block.
 */
using AddinInterfaces.Draw;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Performance;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using System;
using System.Collections.Generic;
using AddinInterfaces.Models.ForecastModule;
using System.Linq;
using ExcelExtensions;
using ExcelExtensions.FeatureFlags;
using Excel = Microsoft.Office.Interop.Excel;

namespace TelteBex
{
    /// <summary>
    /// This class should contain all Draw relting interface methods.
    /// </summary>
    public partial class DrawManager : IDrawManager
    {
        /// <summary>
        /// Every dynamic-range operation below is handed to this instance; it is set once in the
        /// constructor.
        /// </summary>
        private readonly DynamicRangeDraw _dynamicRangeDraw;
        /// <summary>
        /// Assigned after construction; Init, CreateTable and RedrawObjects dereference it without
        /// a null check, so it has to be set first.
        /// </summary>
        public ControlObjects ControlObjects { get; set; }

        public DrawManager(DynamicRangeDraw dynamicRangeDraw)
        {
            _dynamicRangeDraw = dynamicRangeDraw;
        }

        /// <summary>
        /// Each call adds the handlers again, so calling Init twice would make every refresh redraw
        /// the widgets twice.
        /// </summary>
        public void Init()
        {
            ControlObjects.WidgetEvents.AfterTablesDataRefresh += WidgetEventsSubscriber_AfterTablesDataRefresh;
            ControlObjects.WidgetEvents.AfterFunctionsReportsDataRefresh += WidgetEvents_AfterFunctionsReportsDataRefresh; 
        }

        /// <summary>
        /// Both refresh events lead to the same batch redraw; the returned list of drawn widgets is
        /// discarded here.
        /// </summary>
        private void WidgetEvents_AfterFunctionsReportsDataRefresh(ICallContext context, Widgets widgets)
        {
            RedrawObjects(context, widgets);
        }

        private void WidgetEventsSubscriber_AfterTablesDataRefresh(ICallContext context, Widgets tables)
        {
            RedrawObjects(context, tables);
        }

        /// <summary>
        /// Return widget draw (table or dynamic range or visaulization)
        /// </summary>
        /// <param name="widget"></param>
        /// <param name="sheet"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        public WidgetDraw Draw(ICallContext context, Widget widget, string sheet, string address)
        {
            // Widgets whose config reports IsNewFormula are skipped and the caller gets null,
            // matching the skip inside RedrawObjects.
            if (widget.Config.IsNewFormula())
            {
                LogHelper.Info($"DrawManager -> Draw -> Skip DR Functions that do not exist in this file version. Objectname: {widget.ListName}, WorkbookName: {sheet}, key: {address}");
                return null;
            }

            return CreateTable(context, widget, sheet, address);
        }

        public void CreateDynamicRange(ICallContext context, DynamicRangeSchema schema, SelectedRange listRange, SelectedRange formulaRange)
        {
            _dynamicRangeDraw.CreateDynamicRange(context, schema, listRange, formulaRange);
        }

        public bool GetDynamicRangeInfo(ICallContext context, int id, ref SelectedRange listRange, ref SelectedRange formulaRange)
        {
            return _dynamicRangeDraw.GetDynamicRangeInfo(context, id, ref listRange, ref formulaRange);
        }

        public ForecastModuleSchema GetForecastModuleInfo(ICallContext context, int dynamicRangeId)
        {
            return _dynamicRangeDraw.GetForecastModuleInfo(context, dynamicRangeId);
        }

        public void UpdateForecastModuleNameRanges(ICallContext context, DynamicRangeSchema drSchema, Excel.Range formulaRange)
        {
            _dynamicRangeDraw.UpdateForecastModuleNameRanges(context, drSchema, formulaRange);
        }

        public DynamicRangeData GetExistingDynamicRangeData(ICallContext context, int id)
        {
            return _dynamicRangeDraw.GetExistingDynamicRangeData(context, id);
        }

        public bool RemoveDynamicRange(ICallContext context, int id)
        {
            return _dynamicRangeDraw.RemoveDynamicRange(context, id);
        }

        public bool RemoveDetachedDynamicRange(ICallContext context, DynamicRangeSchema schema)
        {
            return _dynamicRangeDraw.RemoveDetachedDynamicRange(context, schema);
        }

        public DynamicRangesSchemas GetLocalSheetDynamicRanges(ICallContext context, string sheetName = null)
        {
            return _dynamicRangeDraw.GetLocalSheetDynamicRanges(context, sheetName);
        }

        public void RemoveLocalSheetDynamicRangesNames(ICallContext context, string sheetName)
        {
            _dynamicRangeDraw.RemoveLocalSheetDynamicRangesNames(context, sheetName);
        }

        public bool IsDynamicRangeExists(ICallContext context, int id)
        {
            return _dynamicRangeDraw.IsDynamicRangeExists(context, id);
        }

        public void RedrawDynamicRanges(ICallContext context, DynamicRangesSchemas schemas)
        {
            _dynamicRangeDraw.RedrawAllDynamicRanges(context, schemas);
        }

        public void RedrawDynamicRangesV2(ICallContext context, DynamicRangesSchemas schemas)
        {
            _dynamicRangeDraw.RedrawAllDynamicRangesV2(context, schemas);
        }

        /// <summary>
        /// Publish items go through the PublishObjectDraw type directly rather than an injected
        /// instance.
        /// </summary>
        public void RedrawPublishedItems(ICallContext context)
        {
            PublishObjectDraw.Redraw(context);
        }

        public PublishItems GetPublishItems(ICallContext context)
        {
            return PublishObjectDraw.GetObjects(context);
        }

        public string CreatePublishItem(ICallContext context, ISelectedObject selectedObject)
        {
            return PublishObjectDraw.Create(context, selectedObject);
        }

        public bool UpdatePublishItem(ICallContext context, PublishItem publishItem, ISelectedObject selectedObject)
        {
            return PublishObjectDraw.Update(context, publishItem, selectedObject);
        }

        public bool DeletePublishItem(ICallContext context, PublishItem publishItem)
        {
            return PublishObjectDraw.Delete(context, publishItem);
        }


        public void RealignFormulaRangeNames(ICallContext context, string sheetName)
        {
            _dynamicRangeDraw.RealignFormulaRangeNames(context, sheetName);
        }

        public void RedrawDynamicRangesForecastMode(ICallContext context, DynamicRangesSchemas schemas)
        {
            _dynamicRangeDraw.RedrawAllDynamicRangesForecastMode(context, schemas);
        }

        public bool RemoveDynamicRangeAbsoluteRows(ICallContext context, DynamicRangesSchemas schemas, Dictionary<int, HashSet<int>> idToRowsToDeleteMap, IReadOnlyDictionary<int, HashSet<int>> idToDrawnRowsMap)
        {
            return _dynamicRangeDraw.RemoveDynamicRangeAbsoluteRows(context, schemas, idToRowsToDeleteMap, idToDrawnRowsMap);
        }

        public void UnhideDynamicRangeRows(ICallContext context, DynamicRangesSchemas schemas)
        {
            _dynamicRangeDraw.UnhideDynamicRangeRows(context, schemas);
        }

        /// <summary>
        /// Public form of the event-driven redraw that also returns the WidgetDraw objects created
        /// for the batch.
        /// </summary>
        public List<WidgetDraw> Redraw(ICallContext context, Widgets widgets)
        {
            return RedrawObjects(context, widgets);
        }

        /// <summary>
        /// Unlike RedrawObjects, this path does not switch calculation mode, unprotect the sheet,
        /// raise draw events or try legacy promotion. The sheet is fetched or created and selected,
        /// and drawing starts at the given address.
        /// </summary>
        public WidgetDraw CreateTable(ICallContext context, Widget table, string sheet, string address)
        {
            var app = context.RunningApp.App;
            var wb = context.RunningApp.Document.AsWorkbook();
            var ws = wb.GetOrCreateAndSelectSheet(sheet);
            var cell = ws.GetCell(address);
            LogHelper.Info($"Draw widget at {cell.TryGetAddress()}");
            
            // Check if the table should be cleared
            var exTable = new WidgetClear() { Widget = table, Workbook = ws.Parent, App = app.AsExcelApp() };
            // Init returning true is the signal that there is earlier output for this widget to
            // clear; here Clear runs with its default arguments.
            if (exTable.Init())
            {
                exTable.Clear();
            }

            var isNewFormula = table.Config.IsNewFormula();
            var isNewTable = table.Config.IsNewTable();
            // The context handed to the drawer is derived from the target cell and the widget's
            // file path, not taken from the caller's context.
            var exTableFactory = WidgetDraw.Create(ControlObjects.UI, ControlObjects.Functions, ControlObjects.AddinManager.CurrentContextFromRange(cell, table.FilePath), ControlObjects.AddinTasks, ControlObjects.DataStorage, ControlObjects.NameRangesManager, isNewFormula, isNewTable, table.Config.TableVersion);
            exTableFactory.Widget = table;

            // Ribbon filters and the cancellation token must be set on the drawer before Draw
            // runs.
            exTableFactory.RibbonFilters = context.File.GetRibbonObjects();
            exTableFactory.Cts = context.Cts;
            exTableFactory.Draw();
            return exTableFactory;
        }

        /// <summary>
        /// Redraw objects according to the current selection for report/tables
        /// </summary>
        /// <param name="tables"></param>
        /// <returns></returns>
        public List<WidgetDraw> RedrawObjects(ICallContext context, Widgets tables)
        {
            var app = context.RunningApp.App;
            // Draw has to take into consideration the pivot cell because after new start point has been chosen
            // there is going to be an offset in the draw location, this is regarding new widgets only. 
            LogHelper.Info($"DrawManager -> {context.RunningApp.File} -> iterate over keys count={tables.Keys.Count}");

            var returnValue = new List<WidgetDraw>();

            // consumeCount is false here, and the matching SwitchToPreviousMode call in the outer
            // finally undoes the switch even when the loop exits early or throws.
            ControlObjects.CalculationModeSwitcher.SwitchToManualMode(context, ControlObjects.PerformanceManager?.GetLastSummary(context)?.Refresh, nameof(DrawManager) + "." + nameof(RedrawObjects), consumeCount: false);
            bool forgetInputsReset_ = true;
            try
            {
                foreach (var key in tables.Keys)
                {
                    ExTablePerformanceSummary redrawPerformance = null;
                    try
                    {
                        // Cancellation is checked before each widget. Returning inside the try
                        // still runs the inner finally and the outer finally, so the calculation
                        // mode is restored and the widgets drawn so far are returned.
                        if (context.Cts.IsCancellationRequested)
                        {
                            // Return tables that were refreshed so far
                            return returnValue;
                        }
                        var table = tables[key];
                        // The summary is matched by SchemaId and is null when there is no
                        // performance manager, no last summary or no entry for this widget; timing
                        // is then skipped.
                        redrawPerformance = ControlObjects.PerformanceManager?.GetLastSummary(context)?.Refresh?.ExTablesRefreshSummary?.GetById(table.SchemaId);
                        if (redrawPerformance != null)
                        {
                            redrawPerformance.StartRedrawPerformance();
                            // A widget without table data records 0 rows and 0 columns instead of
                            // failing.
                            redrawPerformance.NumOfRows = table?.WidgetDataForTable?.Data?.Count ?? 0;
                            redrawPerformance.NumOfColumns = table?.WidgetDataForTable?.Fields?.Count ?? 0;
                        }
                        // Skip Dr-Functions that do not exist in this file version
                        if (table.Config.IsNewFormula())
                        {
                            // Skipped widgets may already have started their redraw timer; the
                            // inner finally still stops it.
                            continue;
                        }
                        LogHelper.Info($"DrawManager -> RedrawObjects -> Loading key {key}");
                        // check if table has to be cleared
                        var exTable = new WidgetClear() { Widget = table, Workbook = context.RunningApp.Document.AsWorkbook(), App = app.AsExcelApp() };
                        // Only widgets for which Init returns true are redrawn; any other widget
                        // is passed over without a log entry.
                        if (exTable.Init())
                        {
                            // Before the widget is redrawn, publish the event
                            ControlObjects.WidgetEventsPublisher.RaiseBeforeWidgetDraw(context, table);
                            ProtectionHelper p = null;
                            try
                            {
                                // The first argument is true only for widgets that carry no table
                                // version; validations are always cleared.
                                exTable.Clear(!table.Config.IsAnyTableVersion(), clearValidations: true);
                                // The drawing location comes from the widget's start named range,
                                // adjusted by GetPivotCell.
                                var cell = WidgetDraw.GetPivotCell(table, app.AsExcelApp().GetCellByNamedRange(table.StartWidgetNamedRange));
                                var wb = cell.TryGetParentSheet();
                                p = new ProtectionHelper(wb);
                                // The sheet is unprotected before promotion and drawing, and
                                // reprotected in the finally whether or not drawing succeeds.
                                p.TryUnprotect();
                                // Promotion can change TableVersion to NewImpl, and the next line
                                // reads TableVersion, so a promoted table is drawn by the newImpl
                                // drawer in this same pass.
                                PromoteAnchoredLegacyStamp(context, table, wb, cell);
                                var exTableFactory = WidgetDraw.Create(ControlObjects.UI, ControlObjects.Functions, ControlObjects.AddinManager.CurrentContextFromRange(cell, table.FilePath), ControlObjects.AddinTasks, ControlObjects.DataStorage, ControlObjects.NameRangesManager, table.Config.IsNewFormula(), table.Config.IsNewTable(), table.Config.TableVersion);
                                // The drawer is added to the result before Draw runs, so a widget
                                // whose Draw throws still appears in the returned list.
                                returnValue.Add(exTableFactory);
                                exTableFactory.Widget = table;
                                exTableFactory.RibbonFilters = context.File.GetRibbonObjects();
                                exTableFactory.Cts = context.Cts;
                                exTableFactory.Draw();

                                // table->list: we need to apply the table quick filters (jason filters which is in memory) to the newly drawn table
                                context.RunningApp.Document.AsWorkbook().GetListObjectByName(table.ListName, wb)?.ReApplyTableFilter();
                            }
                            finally
                            {
                                p?.TryProtect();
                                // ALWAYS publish the event, even when protecting or cancelling fails.
                                ControlObjects.WidgetEventsPublisher.RaiseAfterWidgetDraw(context, table);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are caught per widget, so one failing widget is logged and the
                        // loop moves on to the next key.
                        ex.LogExceptionError($"Error refreshing widget. {key}");
                    }
                    finally
                    {
                        redrawPerformance?.StopRedrawPerformance();
                    }
                }
            }
            finally
            {
                if (forgetInputsReset_)
                {
                    // Reverts the manual-mode switch made before the loop, using the same refresh
                    // summary source.
                    ControlObjects.CalculationModeSwitcher.SwitchToPreviousMode(context, ControlObjects?.PerformanceManager?.GetLastSummary(context)?.Refresh, nameof(DrawManager) + "." + nameof(RedrawObjects));
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Promotes a legacy table whose start cell is the header of its list object
        /// to the newImpl table version, when the legacy stamp fallback feature flag is enabled.
        /// </summary>
        private void PromoteAnchoredLegacyStamp(ICallContext context, Widget widget, Excel._Worksheet sheet, Excel.Range startCell)
        {
            // Only widgets marked as new tables and still stamped Legacy are candidates; every
            // other widget leaves this method unchanged.
            if (!widget.Config.IsNewTable() || widget.Config.TableVersion != TableVersion.Legacy)
            {
                return;
            }
            if (!ExTableFeatureFlags.IsLegacyStampNewImplFallbackEnabled)
            {
                return;
            }
            try
            {
                var wb = context.RunningApp.Document.AsWorkbook();
                var listObject = wb.GetListObjectByName(widget.ListName, sheet);
                if (listObject == null)
                {
                    LogHelper.Warn($"Legacy-stamped table not promoted. key={widget.Key} reason=list_not_found");
                    return;
                }
                // The header row first cell must be the start cell
                var headerFirst = listObject.HeaderRowRange.Cells[1, 1] as Excel.Range;
                if (startCell == null || headerFirst == null || startCell.TryGetAddress() != headerFirst.TryGetAddress())
                {
                    LogHelper.Warn($"Legacy-stamped table not promoted. key={widget.Key} reason=start_anchor_off_header");
                    return;
                }
                var colNames = LegacyTableHeaderNames.Collect(wb, listObject);
                if (colNames == null)
                {
                    LogHelper.Warn($"Legacy-stamped table not promoted. key={widget.Key} reason=header_scan_failed");
                    return;
                }
                // The gate decides from the schema id, the list column count and the collected
                // header names; any verdict other than Promoted is logged as the reason and the
                // table stays Legacy.
                var verdict = LegacyStampNewImplGate.Evaluate(widget.SchemaId,
                    listObject.ListColumns.Count, colNames);
                if (verdict != LegacyStampNewImplGate.Verdict.Promoted)
                {
                    LogHelper.Warn($"Legacy-stamped table not promoted. key={widget.Key} reason={verdict}");
                    return;
                }
                // The version is changed in memory first. PersistPromotion catches its own errors,
                // so a failed save keeps the promotion for this draw only.
                widget.Config.TableVersion = TableVersion.NewImpl;
                // Persist the promotion so the next refresh takes the modern path directly.
                PersistPromotion(context, widget);
            }
            catch (Exception ex)
            {
                // Any exception during the checks or the promotion puts the widget back on Legacy,
                // so a partial failure is drawn on the legacy path.
                widget.Config.TableVersion = TableVersion.Legacy;
                ex.LogExceptionWarn($"PromoteAnchoredLegacyStamp key={widget.Key}");
            }
        }

        private void PersistPromotion(ICallContext context, Widget widget)
        {
            try
            {
                var document = context.RunningApp.Document;
                var configs = ControlObjects.DataStorage.LoadWidgetConfigs(document);
                // If the stored configs are missing or do not contain this widget's key, nothing
                // is saved and the newImpl version lasts only for the current draw.
                if (configs == null || !configs.TryMarkTableNewImpl(widget.Key))
                {
                    LogHelper.Warn($"Legacy-stamped table promoted for this draw only. key={widget.Key} reason=registry_entry_missing");
                    return;
                }
                // Only configs that were loaded and had this single entry marked are written back,
                // with mergeWithExisting set to false.
                ControlObjects.DataStorage.SaveWidgetConfigs(document, configs, mergeWithExisting: false);
                LogHelper.Info($"Legacy-stamped table promoted to newImpl. key={widget.Key}");
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn($"PersistPromotion key={widget.Key}");
            }
        }
    }
}
