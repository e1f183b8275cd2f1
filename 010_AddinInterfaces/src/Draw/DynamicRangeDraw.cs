/*
 * Maps schema data onto Excel areas tracked by workbook names, each built from a fixed prefix plus
 * the range id: one name for the list area and an optional one for the formula area.
 * CreateDynamicRange attaches those names. The redraw methods look the areas up by name, write the
 * schema's rows into the list area and keep the formula area's rows in step. RedrawDynamicRangeV2
 * reads the current cells, deletes rows absent from the new data, then inserts or moves rows until
 * the order matches, re-reading the named ranges after structural changes. Other methods find,
 * delete and realign sheet-scoped copies of these names, delete or unhide rows, and pass
 * forecast-module work to an optional handler.
 */
using AddinInterfaces.Models;
using AddinInterfaces.Models.Comparer;
using AddinInterfaces.Models.DynamicRanges;
using DotNetUtils;
using ExcelExtensions;
using System;
using Microsoft.Office.Interop.Excel;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Performance;
using SyncInterfaces;

namespace AddinInterfaces.Draw
{
    public class DynamicRangeDraw
    {
        /// <summary>
        /// Optional; when null, CreateDynamicRange skips the name-range update through its
        /// null-conditional call.
        /// </summary>
        private IDynamicRangeNameRangesService _dynamicRangeNameRangesService;
        /// <summary>
        /// Supplies the PerformanceManager; only RedrawDynamicRangeV2 reads it, for per-range
        /// timing summaries.
        /// </summary>
        private ControlObjects _ctrl;
        /// <summary>
        /// Prefix of the list area's workbook name; the range id is appended, so id 7 gives
        /// DR_DYNT_LIST_7. IsDynamicRangeExists tests only this name.
        /// </summary>
        private const string DynamicRangeListNameRange = "DR_DYNT_LIST_";
        /// <summary>
        /// Prefix of the optional formula area's name, suffixed with the same id as the list name.
        /// </summary>
        private const string DynamicRangeFormulaNameRange = "DR_DYNT_RANGE_";

        /// <summary>
        /// Builds a drawer without a forecast handler, so the forecast pass-through methods then
        /// return null or do nothing.
        /// </summary>
        public DynamicRangeDraw(IDynamicRangeNameRangesService dynamicRangeNameRangesService, ControlObjects ctrl)
        {
            _dynamicRangeNameRangesService = dynamicRangeNameRangesService;
            _ctrl = ctrl;
        }

        /// <summary>
        /// Set only by the three-argument constructor; null otherwise.
        /// </summary>
        private IForecastModuleDesignHandler _forecastModuleDesignHandler;

        public DynamicRangeDraw(IDynamicRangeNameRangesService dynamicRangeNameRangesService, IForecastModuleDesignHandler forecastModuleDesignHandler, ControlObjects ctrl)
            : this(dynamicRangeNameRangesService, ctrl)
        {
            _forecastModuleDesignHandler = forecastModuleDesignHandler;
        }

        /// <summary>
        /// Returns null when no forecast handler was supplied.
        /// </summary>
        public AddinInterfaces.Models.ForecastModule.ForecastModuleSchema GetForecastModuleInfo(ICallContext context, int dynamicRangeId)
            => _forecastModuleDesignHandler?.GetForecastModuleInfo(context, dynamicRangeId);

        public void UpdateForecastModuleNameRanges(ICallContext context, DynamicRangeSchema drSchema, Range formulaRange)
            => _forecastModuleDesignHandler?.UpdateForecastModuleNameRanges(context, drSchema, formulaRange);

        /// <summary>
        /// Names the selected areas after the schema id, then lets the name-range service record
        /// them. If any step throws, it logs and returns false; the list area may already carry its
        /// new name by then.
        /// </summary>
        public bool CreateDynamicRange(ICallContext context, 
            DynamicRangeSchema dynamicRangeSchema, 
            SelectedRange listRange,
            SelectedRange formulaRange)
        {
            try
            {
              
                listRange.Rename($"{DynamicRangeListNameRange}{dynamicRangeSchema.Id}");


                // A null formula range is allowed; the range then has only a list area.
                formulaRange?.Rename($"{DynamicRangeFormulaNameRange}{dynamicRangeSchema.Id}");


                _dynamicRangeNameRangesService?.UpdateDynamicRangeNameRanges(context, dynamicRangeSchema);


                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("CreateDynamicRange");
                
            }
    
            return false;
        }

        /// <summary>
        /// Both outputs are reset to null first, so a caller sees nulls when the method returns
        /// false for a missing list name or an empty list area.
        /// </summary>
        public bool GetDynamicRangeInfo(ICallContext context, int id, ref SelectedRange selectedListRange,
            ref SelectedRange selectedFormulaRange)
        {
            try
            {
                selectedListRange = null;
                selectedFormulaRange = null;
                if (!IsDynamicRangeExists(context, id))
                {
                    return false;
                }

                var app = context.RunningApp.App.AsExcelApp();
              
                  
                var cell = app.GetCellByNamedRange($"{DynamicRangeListNameRange}{id}");
                // Looked up even when no formula name exists; the result is wrapped into
                // selectedFormulaRange as it is.
                var formulaCell = app.GetCellByNamedRange($"{DynamicRangeFormulaNameRange}{id}");
   

                if (cell.IsNullOrEmpty())
                {
                    return false;
                }


                selectedListRange = new SelectedRange(cell);
                selectedFormulaRange = new SelectedRange(formulaCell);


              
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("GetDynamicRangeInfo");

            }

            return true;
        }


        /// <summary>
        /// Reads the list area into rows of cell values, row by row and column by column, using
        /// Excel's 1-based indexes. When the name is missing or the area is empty, it returns an
        /// object with only Id set, so callers get an empty list rather than null. When a read
        /// throws, the rows read so far are kept.
        /// </summary>
        public DynamicRangeData GetExistingDynamicRangeData(ICallContext context, int id)
        {
            var dynamicRangeDataExisting = new DynamicRangeData();
            try
            {
                dynamicRangeDataExisting.Id = id;
                if (!IsDynamicRangeExists(context, id))
                {
                    return dynamicRangeDataExisting;
                }

                var app = context.RunningApp.App.AsExcelApp();
               
                var cell =app.GetCellByNamedRange($"{DynamicRangeListNameRange}{id}");
          
                if (cell.IsNullOrEmpty())
                {
                    return dynamicRangeDataExisting;
                }

             
                for (int i = 1; i <= cell.Rows.Count; i++)
                {
                    var row = new DataObjectList();
                    for (int col = 1; col <= cell.Columns.Count; col++)
                    {
                        var c = (Range) cell[i, col];
                        // An empty cell has a null Value, which becomes "", so each row keeps one
                        // entry per column.
                        row.Add(c?.Value ?? "");
                    }
                    dynamicRangeDataExisting.Add(row);
                   
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("GetExistingDynamicRangeData");
                
            }

            return dynamicRangeDataExisting;


        }

       
        /// <summary>
        /// Full redraw: resizes both named areas to the data's row count and overwrites the list
        /// area cell by cell. Returns false without touching the sheet when the schema has no data
        /// or the list name is missing.
        /// </summary>
        public bool RedrawDynamicRange(ICallContext context, DynamicRangeSchema dynamicRangeSchema)
        {
           
            var sw = new Stopwatch();
            sw.Start();



            var app = context.RunningApp.App.AsExcelApp();




            var dynamicRangeData = dynamicRangeSchema.Data;
            if (dynamicRangeData == null)
            {
                return false;
            }
          
            if (!IsDynamicRangeExists(context, dynamicRangeSchema.Id))
            {
                return false;
            }
            var formulaNameRange = $"{DynamicRangeFormulaNameRange}{dynamicRangeSchema.Id}";
            var listNameRange = $"{DynamicRangeListNameRange}{dynamicRangeSchema.Id}";
            var dynTableListRange = app.GetCellByNamedRange(listNameRange);
            var formulaRange = app.GetCellByNamedRange(formulaNameRange);








            var rowsExists = dynTableListRange.Rows.Count;
            // Null when there is no formula name, which skips the formula resize below.
            var rowsExistsFormula = formulaRange?.Rows.Count;

         

            // With 3 existing rows and 5 data rows, AdjustRangeRows is called with 5, and the
            // range it returns replaces the local one so later steps use the resized area.
            if (dynamicRangeData.Count!=rowsExists)
            {
                dynTableListRange = dynTableListRange.AdjustRangeRows(listNameRange, dynamicRangeData.Count);
            }


            if (rowsExistsFormula.HasValue && dynamicRangeData.Count!= rowsExistsFormula)
            {
                formulaRange = formulaRange.AdjustRangeRows(formulaNameRange, dynamicRangeData.Count);
            }



            // Chosen from the formula row count read before resizing: a formula area that had one
            // row gets last-row formatting, and any other existing formula area gets first-row
            // formatting.
            if (rowsExistsFormula == 1)
            {
                formulaRange.ApplyLastRowFormattingToRange();
            }
            else if (formulaRange != null)
            {
                formulaRange.ApplyFirstRowFormattingToRange();
            }
           
            // Writes from the list area's top-left cell onward; cells beyond the data are not
            // cleared here.
            FillDynamicListData(dynamicRangeData, dynTableListRange);

            // Stores the final areas back on the schema for the caller.
            dynamicRangeSchema.FormulaRange = new SelectedRange(formulaRange);
            dynamicRangeSchema.ListRange = new SelectedRange(dynTableListRange);
        
            sw.Stop();
            LogHelper.Info($"RedrawDynamicRange ended Elapsed-{sw.ElapsedMilliseconds}");
       

            return true;
        }
        /// <summary>
        /// Incremental redraw: rather than rewriting every cell, it deletes rows whose content is
        /// gone and inserts or moves rows so the list area ends up in the data's order, carrying
        /// the matching formula rows along. Returns false before any sheet change when data is
        /// null, the name is missing, the list area is empty, or the first rows differ in column
        /// count.
        /// </summary>
        public bool RedrawDynamicRangeV2(ICallContext context, DynamicRangeSchema dynamicRangeSchema)
        {
            // Performance tracking is optional; every later use is null-conditional, so a missing
            // summary only skips the timing.
            var drSummaryAgg =
                _ctrl
                    .PerformanceManager
                    .GetLastSummary(context)?.Refresh?.DynamicRangesRefreshSummary;

            if (drSummaryAgg != null)
            {
                drSummaryAgg
                    .AddOrUpdate(new DynamicRangePerformanceSummary()
                    {
                        Name = dynamicRangeSchema.Name,
                        Id = dynamicRangeSchema.Id,
                        NumOfColumns = dynamicRangeSchema?.Fields?.Count ?? 0,
                        NumOfRows = dynamicRangeSchema?.Data?.Count ?? 0
                    });
            }

            // Timing for this id; it is stopped after a successful redraw at the end.
            drSummaryAgg?.GetById(dynamicRangeSchema.Id)?.StartRedrawPerformance();






            var sw = new Stopwatch();
            sw.Start();

            LogHelper.Info(
                $"RedrawDynamicRangeV2 entered id={dynamicRangeSchema?.Id} name={dynamicRangeSchema?.Name}");

            var app = context.RunningApp.App.AsExcelApp();




            var newDynamicRangeData = dynamicRangeSchema.Data;
            if (newDynamicRangeData == null)
            {
                LogHelper.Debug("RedrawDynamicRangeV2 no data");
                return false;
            }

            if (!IsDynamicRangeExists(context, dynamicRangeSchema.Id))
            {
                LogHelper.Debug("RedrawDynamicRangeV2 dynamic range does not exists");
                return false;
            }
            var formulaNameRange = $"{DynamicRangeFormulaNameRange}{dynamicRangeSchema.Id}";
            var listNameRange = $"{DynamicRangeListNameRange}{dynamicRangeSchema.Id}";
            var dynTableListRange = app.GetCellByNamedRange(listNameRange);
            var formulaRange = app.GetCellByNamedRange(formulaNameRange);

   
            if (dynTableListRange.IsNullOrEmpty())
            {
                LogHelper.Warn(
                    $"RedrawDynamicRangeV2 no list range for id={dynamicRangeSchema?.Id} name={dynamicRangeSchema?.Name} ");
                return false;
            }


            var existingDynamicRangeData = GetExistingDynamicRangeData(context, dynamicRangeSchema.Id);

            if (existingDynamicRangeData == null)
            {
                LogHelper.Warn(
                    $"RedrawDynamicRangeV2 failed to read existing data for id={dynamicRangeSchema?.Id} name={dynamicRangeSchema?.Name} ");
                return false;
            }

          
            // Only the column counts of the first rows are compared. With empty new data the check
            // is skipped, and every existing row then counts as absent in the removal pass.
            if (newDynamicRangeData.Count > 0
                &&  existingDynamicRangeData[0]?.Count != newDynamicRangeData[0]?.Count)
            {
                LogHelper.Warn(
                    $"RedrawDynamicRangeV2 number of filed is not identical server={newDynamicRangeData[0].Count} local={existingDynamicRangeData[0].Count} id={dynamicRangeSchema?.Id} name={dynamicRangeSchema?.Name} ");
                return false;
            }



            // Removal runs first, so AddNewItems starts from a list that holds only rows present
            // in the new data.
            RemoveNonExistingItems(existingDynamicRangeData, newDynamicRangeData, dynTableListRange, formulaRange);
            AddNewItems(context, newDynamicRangeData, dynTableListRange, formulaRange, listNameRange, formulaNameRange);

            // AddNewItems reassigns its own copies of the ranges, not these variables, so the data
            // and both named areas are read again here.
            existingDynamicRangeData = GetExistingDynamicRangeData(context, dynamicRangeSchema.Id);
            dynTableListRange = app.GetCellByNamedRange(listNameRange);
            formulaRange = app.GetCellByNamedRange(formulaNameRange);



            // The second removal pass deletes rows left by AddNewItems whose content is not in the
            // new data, such as the "Fictive item" rows written when the list had to grow.
            RemoveNonExistingItems(existingDynamicRangeData, newDynamicRangeData, dynTableListRange, formulaRange);
            // Read again because the second pass may have deleted formula rows.
            formulaRange = app.GetCellByNamedRange(formulaNameRange);
           
            formulaRange?.ApplyFirstRowFormulasOnlyFormattingToRange();


            dynamicRangeSchema.FormulaRange = new SelectedRange(formulaRange);
            dynamicRangeSchema.ListRange = new SelectedRange(dynTableListRange);


            sw.Stop();
            LogHelper.Info($"RedrawDynamicRangeV2 ended Elapsed-{sw.ElapsedMilliseconds}");


            drSummaryAgg?.GetById(dynamicRangeSchema.Id)?.StopRedrawPerformance();
            return true;
        }

        /// <summary>
        /// Walks the existing rows in order and deletes each one whose content, compared as
        /// strings, is not in the new data, deleting the formula row at the same position.
        /// removedParamsCount keeps sheet positions aligned with the unchanged existingData
        /// indexes. With rows A,B,C,D and new data A,D: B at i=1 deletes sheet row 2, then C at i=2
        /// deletes row 2+1-1=2, where C now sits.
        /// </summary>
        private static void RemoveNonExistingItems(DynamicRangeData existingData,DynamicRangeData dynamicRangeData,Range listRange,Range formulaRange)
        {
            var sw = new Stopwatch();
            sw.Start();

            var comparer = new DataObjectContentAsStringTypeComparer();

            int removedParamsCount = 0;
            for (int i = 0; i < existingData.Count; i++)
            {

              
                var existingItem = existingData[i];
                if (!dynamicRangeData.Contains(
                    existingItem
                    , comparer))
                {
                  

                    // A one-row list area is cleared rather than its last row deleted. The formula
                    // area goes through ClearNonFormulaContentFormRange, and the loop ends.
                    if (listRange.Rows.Count == 1)
                    {
                        listRange.ClearContents();
                        if (formulaRange == null)
                        {
                            break;
                        }

                        formulaRange.ClearNonFormulaContentFormRange();
                        break;
                    }


                    LogHelper.Debug($"RemoveNonExistingItems {existingItem}" );
                    listRange.TryRemoveRow(i+1 -removedParamsCount);
                    if (formulaRange != null)
                    {
                        formulaRange.TryRemoveRow(i + 1 -removedParamsCount);
                    }
                    removedParamsCount++;
                }

               

            }
            sw.Stop();
            LogHelper.Info($"RemoveNonExistingItems ended Elapsed-{sw.ElapsedMilliseconds}");
       


        }
        /// <summary>
        /// Walks the new data by index so that row i+1 of the list area comes to hold item i,
        /// re-reading the sheet rows on each pass because every branch can insert, move or delete
        /// rows. Cases: the sheet ran out of rows (grow by one and revisit i), the row already
        /// matches (skip), the list has a single row (overwrite it), the item sits elsewhere (copy
        /// it to a new row and delete the original), or the item is new (insert and fill a row).
        /// </summary>
        private void AddNewItems(ICallContext context, DynamicRangeData dynamicRangeData, Range listRange, Range formulaRange, string listNameRange, string formulaNameRange)
        {
            var sw = new Stopwatch();
            sw.Start();

            // The first comparer tests one row against another for the in-place case; the second
            // finds a row inside a list for the move case.
            var comparer = new ObjectContentAsStringTypeComparer();
            var compareItemsByItems = new DataObjectContentAsStringTypeComparer();
           
            
            
            // Captured once before any insertion; used only when an item is inserted at index 0,
            // to move the original first formula row's content.
            var formulaFirstRow = formulaRange.TryGetFirstRowAsRange();
           

            for (int i = 0; i < dynamicRangeData.Count; i++)
            {

               var eachAddSw= new Stopwatch();
               eachAddSw.Start();

               // Reads the current sheet contents by dynamicRangeData.Id; the rows held in
               // dynamicRangeData are never compared by position with themselves.
               var drData = GetExistingDynamicRangeData(context,dynamicRangeData.Id);


              
               var objectData = dynamicRangeData[i];

               // drData.Count == i means sheet rows 1..i are settled and no row i+1 exists to
               // compare with.
               if (drData.Count == i)
               {
                   //reached end of list
                   //copy formatting from previous row and add it
                     
                   var lastRow = listRange.TryGetLastRowAsRange();
                   // The list name is widened by one row, lastRow is copied onto the row above it,
                   // and lastRow is then cleared before the values below are written into it.
                   lastRow?.TryInsertRow();
                   var prevRow = lastRow.PrevRow();
                   listRange = listRange.ExpendSingleRowNameRangeWithPreviousRow(listNameRange, false);

                   lastRow?.Copy(prevRow);
                   lastRow?.ClearContents();

                   // Every column of the grown row gets the text "Fictive item". The revisit
                   // triggered by i-- compares that row with item i, so it goes to the single-row,
                   // move or insert branch.
                   var sr = new DataObjectList();
                   foreach (var dummy in objectData)
                   {
                       sr.Add("Fictive item");
                   }


                   FillDynamicListDataToSingleRow(sr,lastRow);

                   var formulaLastRow = formulaRange?.TryGetLastRowAsRange();
                   // The formula area grows only when it exists and its insert succeeds.
                   if (formulaLastRow != null && formulaLastRow.TryInsertRow())
                   {
                       var prevFormulaRow = formulaLastRow.PrevRow();
                       formulaRange = formulaRange.ExpendSingleRowNameRangeWithPreviousRow(formulaNameRange, false);
                       formulaLastRow.Copy(prevFormulaRow);
                       formulaLastRow.ClearContents();
                   }



                   eachAddSw.Stop();
                   LogHelper.Info($"AddNewItem, item added to the end of list ({sr}) index={i} Elapsed={eachAddSw.ElapsedMilliseconds}");
                   i--; //as we added last item we need to check this item again as it might be non existing
                   continue;
               }


               var existingItem = drData[i];

               // Item i already sits at row i+1, so nothing changes.
               if (objectData.Equals(existingItem, comparer))
               {
                   //in place , do nothing
                   LogHelper.Info($"AddNewItem ({objectData}) exits, in place");
                   continue;
               }

                 // A one-row list whose only row differs is overwritten in place. At i = 1 a
                 // one-row list is caught by the end-of-list case instead.
                 var existingEmptyItemExists = drData.Count == 1 ;

                 if (existingEmptyItemExists)
                 {
                     //No need to add new row its already there
                     LogHelper.Info($"AddNewItem ({objectData}) added, single row");
                     FillDynamicListDataToSingleRow(objectData, listRange);
                     continue;
                 }
                 
                 // For an item found at or below row i+1: index is its 0-based position, so it
                 // sits on sheet row index+1, and after a row is inserted before row i+1 it moves
                 // to index+2. Example: an item at index 3 (row 4) moved for i=1 gets a new row
                 // before row 2, now sits on row 5 = 3+2, is copied into the new row, then is
                 // deleted with shift up.
                 if (drData.Contains(
                     objectData
                     , compareItemsByItems))
                 {
                     //need to move exiting value to proper location
                     LogHelper.Info($"AddNewItem ({objectData}) exits, not in place - move it");
                     //add row
                  
                     var index = drData.IndexOf(objectData);
                  
                   
                     var targetAddingCopyToRow = AddNewRowBeforeIndex(listRange, i+1);
                     listRange = listRange.ExpendSingleRowNameRangeWithPreviousRow(listNameRange, false);
                     var sourceRow =  listRange.TryGetRowAsRange(index+2);

     
                     sourceRow.Copy(targetAddingCopyToRow); 
                 

                     if (formulaRange != null)
                     {
       

                         // The formula area mirrors the same insert, copy and delete at identical
                         // positions, so its rows stay paired with the list rows.
                         var targetAddingCopyToRowFormula = AddNewRowBeforeIndex(formulaRange, i + 1);
                         formulaRange = formulaRange.ExpendSingleRowNameRangeWithPreviousRow(formulaNameRange, false);
                         var sourceRowFormula = formulaRange.TryGetRowAsRange(index + 2);
                         sourceRowFormula?.Copy(targetAddingCopyToRowFormula);
                         sourceRowFormula?.TryDeleteRange(XlDeleteShiftDirection.xlShiftUp);
                     }

                   
                      // The list's source row is deleted last, so both areas lose the same row.
                      sourceRow.TryDeleteRange(XlDeleteShiftDirection.xlShiftUp);
                   
                   
                 }
                 else
                 {
                     LogHelper.Info($"AddNewItem ({objectData}) does not exits, add it");
                     // For i = 0 the new row is inserted before sheet row 2, not row 1. Row 1's
                     // content is then copied into the inserted row, and row 1 is cleared and
                     // refilled with the item. Example: i=0 gives index 2, while i=3 gives index
                     // 4.
                     var needToAddAfter = i == 0;
                     var index = needToAddAfter ? i + 2 : i + 1;
                     var targetAddingRowList = AddNewRowBeforeIndex(listRange, index);

                     listRange = listRange.ExpendSingleRowNameRangeWithPreviousRow(listNameRange, false);
                     if (needToAddAfter)
                     {
                       
                         var fiirstRowView = listRange.TryGetRowAsRange(1);
                         fiirstRowView.Copy(targetAddingRowList);
                         fiirstRowView.ClearContents();
                         targetAddingRowList = fiirstRowView;

                     }

                     FillDynamicListDataToSingleRow(objectData, targetAddingRowList);
                   
                    

                     // Inserts a formula row at the same index. With no formula area or a failed
                     // insert, the formula side is skipped for this item, and its timing log is
                     // skipped too.
                     var targetAddingRowFormula = formulaRange != null
                         ? formulaRange.TryGetRowAsRange(index)
                         : null;

                     if (targetAddingRowFormula == null || !targetAddingRowFormula.TryInsertRow())
                     {
                         continue;
                     }

                     formulaRange = formulaRange.ExpendSingleRowNameRangeWithPreviousRow(formulaNameRange, false);

                     // For i = 0 the first formula row captured before the loop is copied into the
                     // row above targetAddingRowFormula, cleared, and given that row's formatting.
                     if (needToAddAfter)
                     {
                         var prevRowAfterInsert = targetAddingRowFormula.PrevRow();
                         formulaFirstRow.Copy(prevRowAfterInsert);
                         formulaFirstRow.ClearContents();
                         prevRowAfterInsert.CopyRowFormattingToRange(formulaFirstRow);
                     }


                    
                 }

                 eachAddSw.Stop();
                 LogHelper.Info($"AddNewItem item added ({objectData}) index={i} Elapsed={eachAddSw.ElapsedMilliseconds}");
                
              

            }

            sw.Stop();
            LogHelper.Info($"AddNewItems ended Elapsed-{sw.ElapsedMilliseconds}");

        }


        /// <summary>
        /// True when the list-area name exists and refers to a range; the formula name is not
        /// checked.
        /// </summary>
        public bool IsDynamicRangeExists(ICallContext context, int id)
        {
            var app = context.RunningApp.App.AsExcelApp();
            return  app.IsNamedRangeRefersToRangeExists($"{DynamicRangeListNameRange}{id}");
        }

        /// <summary>
        /// Checks cancellation before each schema and ignores each redraw's result, so true only
        /// means the loop was not cancelled. An exception from one redraw ends the loop and
        /// propagates.
        /// </summary>
        public bool RedrawAllDynamicRanges(ICallContext context, DynamicRangesSchemas dynamicRangesSchemas)
        {


            foreach (var drs in dynamicRangesSchemas)
            {

                if (context.Cts.IsCancellationRequested)
                {
                    return false;
                }

                RedrawDynamicRange(context, drs);
            }

            return true;
        }
        /// <summary>
        /// Same loop for the incremental redraw, except that each failure is logged and the loop
        /// continues with the next schema.
        /// </summary>
        public bool RedrawAllDynamicRangesV2(ICallContext context, DynamicRangesSchemas dynamicRangesSchemas)
        {


            foreach (var drs in dynamicRangesSchemas)
            {

                if (context.Cts.IsCancellationRequested)
                {
                    return false;
                }


                try
                {
                    RedrawDynamicRangeV2(context, drs);
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError($"RedrawDynamicRangeV2 failed  id={drs?.Id} name={drs?.Name}");
                   
                }
               

            }

            return true;
        }


        /// <summary>
        /// Writes item c of row r into Cells[r, c] relative to the area's top-left cell. Strings
        /// are HTML-decoded first; other types are written as they are.
        /// </summary>
        private void FillDynamicListData(DynamicRangeData dynamicRangeData, Range dynTableListRange)
        {
            int rowIndex = 1;
            foreach (var r in dynamicRangeData)
            {
                int colIndex = 1;
                foreach (var c in r)
                {
                    var value = c;
                    if (value is string sValue)
                    {
                        value = sValue.HtmlDecode();
                    }

                    dynTableListRange.Cells[rowIndex, colIndex] = value;

                    colIndex++;
                }

                rowIndex++;
            }
        }
        /// <summary>
        /// Writes one row's values into the first row of the given range, HTML-decoding strings as
        /// FillDynamicListData does.
        /// </summary>
        private static void FillDynamicListDataToSingleRow(DataObjectList items, Range row)
        {
            int colIndex = 1;
            foreach (var c in items)
            {
                var value = c;
                if (value is string sValue)
                {
                    value = sValue.HtmlDecode();
                }

                row.Cells[1, colIndex] = value;

                colIndex++;
            }
        }
        /// <summary>
        /// Inserts a row at the given 1-based row of the range and returns row.PrevRow(), which the
        /// callers treat as the newly inserted row.
        /// </summary>
        private static Range AddNewRowBeforeIndex(Range range, int index)
        {
            var row = range.TryGetRowAsRange(index);
            row.TryInsertRow();
            return row.PrevRow();
        }

        /// <summary>
        /// Deletes both names of an id. status starts true, so a missing name counts as success; it
        /// turns false when either existing name's SafeDelete returns false.
        /// </summary>
        public bool RemoveDynamicRange(ICallContext context, int id)
        {

            var app = context.RunningApp.App.AsExcelApp();
            var status = true;
            var cell = app.GetNamedRange($"{DynamicRangeListNameRange}{id}");
            if (cell != null)
            {
                status = cell.SafeDelete();
            }


            var formulaCell = app.GetNamedRange($"{DynamicRangeFormulaNameRange}{id}");
            if (formulaCell != null)
            {
                status &= formulaCell.SafeDelete();
            }


            return status;
        }


    
        /// <summary>
        /// Drops a sheet qualifier: "Sheet1!DR_DYNT_LIST_5" gives "DR_DYNT_LIST_5". A name without
        /// '!', or null, is returned unchanged.
        /// </summary>
        private static string LocalName(string name)
        {
            var bang = name?.LastIndexOf('!') ?? -1;
            return bang >= 0 ? name.Substring(bang + 1) : name;
        }

        /// <summary>
        /// Matches the prefix case-insensitively and converts the rest with ToIntOrZero; a
        /// non-matching or null name gives 0. Callers treat only ids above 0 as dynamic-range
        /// names.
        /// </summary>
        private static int IdOf(string localName, string prefix) =>
            localName != null && localName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? localName.Substring(prefix.Length).ToIntOrZero() : 0;

        /// <summary>
        /// The sheet-scoped names of dynamic ranges (a copied sheet brings its own copies of a
        /// range's names): on the given sheet, or on every sheet.
        /// </summary>
        private System.Collections.Generic.List<Name> LocalDynamicRangeNames(Workbook workbook, string sheetName, string prefix)
        {
            var result = new System.Collections.Generic.List<Name>();
            foreach (Name name in workbook.Names)
            {
                try
                {
                    // Only names whose Parent is a worksheet qualify, which leaves out
                    // workbook-scoped names; a null sheetName accepts every sheet. A name that
                    // throws is logged and skipped.
                    if (name?.Parent is _Worksheet sheet && (sheetName == null || sheet.Name == sheetName) && IdOf(LocalName(name.Name), prefix) > 0)
                    {
                        result.Add(name);
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionWarn("LocalDynamicRangeNames");
                }
            }
            return result;
        }

        /// <summary>
        /// The dynamic ranges drawn on copied sheets: each sheet-scoped list name gives a schema
        /// with its id, its list area and (when named on the same sheet) its formula area.
        /// </summary>
        public DynamicRangesSchemas GetLocalSheetDynamicRanges(ICallContext context, string sheetName = null)
        {
            var result = new DynamicRangesSchemas();
            try
            {
                var workbook = context.RunningApp.Document.AsWorkbook();
                var formulaNames = LocalDynamicRangeNames(workbook, sheetName, DynamicRangeFormulaNameRange);
                foreach (var listName in LocalDynamicRangeNames(workbook, sheetName, DynamicRangeListNameRange))
                {
                    // Safe cast: LocalDynamicRangeNames kept only names whose Parent is a
                    // worksheet.
                    var sheet = (_Worksheet)listName.Parent;
                    var id = IdOf(LocalName(listName.Name), DynamicRangeListNameRange);
                    // The formula name is paired by id and by sheet name, since copies on
                    // different sheets can share an id.
                    var formulaName = formulaNames.FirstOrDefault(n => IdOf(LocalName(n.Name), DynamicRangeFormulaNameRange) == id && ((_Worksheet)n.Parent).Name == sheet.Name);
                    result.Add(new DynamicRangeSchema
                    {
                        Id = id,
                        Name = $"{DynamicRangeListNameRange}{id}",
                        ListRange = new SelectedRange(listName.RefersToRange),
                        FormulaRange = formulaName != null ? new SelectedRange(formulaName.RefersToRange) : null
                    });
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("GetLocalSheetDynamicRanges");
            }
            return result;
        }

        /// <summary>Deletes the sheet-scoped dynamic-range names of one sheet.</summary>
        public void RemoveLocalSheetDynamicRangesNames(ICallContext context, string sheetName)
        {
            var workbook = context.RunningApp.Document.AsWorkbook();
            // List and formula names are collected before any deletion, so deleting does not
            // disturb the enumeration of workbook.Names.
            foreach (var name in LocalDynamicRangeNames(workbook, sheetName, DynamicRangeListNameRange)
                         .Concat(LocalDynamicRangeNames(workbook, sheetName, DynamicRangeFormulaNameRange)))
            {
                name.SafeDelete();
            }
        }

        /// <summary>
        /// Deletes the sheet-scoped names of a detached range, on the sheet of its list area;
        /// true when every such name was deleted.
        /// </summary>
        public bool RemoveDetachedDynamicRange(ICallContext context, DynamicRangeSchema schema)
        {
            // Without a sheet under the list area there is nothing to match against, so the method
            // returns false.
            var sheetName = schema?.ListRange?.Range?.Worksheet?.Name;
            if (sheetName == null)
            {
                return false;
            }
            var workbook = context.RunningApp.Document.AsWorkbook();
            var status = true;
            foreach (var name in LocalDynamicRangeNames(workbook, sheetName, DynamicRangeListNameRange)
                         .Where(n => IdOf(LocalName(n.Name), DynamicRangeListNameRange) == schema.Id)
                         .Concat(LocalDynamicRangeNames(workbook, sheetName, DynamicRangeFormulaNameRange)
                             .Where(n => IdOf(LocalName(n.Name), DynamicRangeFormulaNameRange) == schema.Id)))
            {
                // ANDed, so a single failed delete yields false.
                status &= name.SafeDelete();
            }
            return status;
        }

        /// <summary>
        /// Stretches each formula area over the rows of its list area (the list grew or shrank
        /// while the formula name kept its old rows), keeping its columns.
        /// </summary>
        public void RealignFormulaRangeNames(ICallContext context, string sheetName = null)
        {
            var app = context.RunningApp.App.AsExcelApp();
            var workbook = context.RunningApp.Document.AsWorkbook();
            foreach (Name name in workbook.Names)
            {
                try
                {
                    // Sheet-scoped copies are skipped, and only workbook-level list names are
                    // realigned; these carry no sheet prefix, so IdOf reads name.Name directly.
                    if (name?.Parent is _Worksheet)
                        continue;
                    var id = IdOf(name.Name, DynamicRangeListNameRange);
                    if (id <= 0)
                        continue;
                    var list = name.RefersToRange;
                    var formula = app.GetCellByNamedRange($"{DynamicRangeFormulaNameRange}{id}");
                    if (list == null || formula.IsNullOrEmpty() || (sheetName != null && list.Worksheet.Name != sheetName))
                        continue;
                    // Example: with the list at rows 10-14 and the formula at F10:H12, the formula
                    // name moves to F10:H14. An area that already starts on the same row with the
                    // same row count is left alone.
                    var firstRow = list.Row;
                    var lastRow = list.Row + list.Rows.Count - 1;
                    if (formula.Row == firstRow && formula.Rows.Count == list.Rows.Count)
                        continue;
                    var sheet = list.Worksheet;
                    var realigned = sheet.Range[sheet.Cells[firstRow, formula.Column], sheet.Cells[lastRow, formula.Column + formula.Columns.Count - 1]];
                    new SelectedRange(realigned).Rename($"{DynamicRangeFormulaNameRange}{id}");
                }
                catch (Exception ex)
                {
                    ex.LogExceptionWarn("RealignFormulaRangeNames");
                }
            }
        }

        /// <summary>
        /// Forecast mode: each range is redrawn and its forecast module's names follow its formula area.
        /// </summary>
        public bool RedrawAllDynamicRangesForecastMode(ICallContext context, DynamicRangesSchemas dynamicRangesSchemas)
        {
            foreach (var drs in dynamicRangesSchemas)
            {
                if (context.Cts.IsCancellationRequested)
                {
                    return false;
                }
                RedrawDynamicRangeV2(context, drs);
                // Forecast names are updated only when the range can be read back after the
                // redraw, so they follow the formula area's new position.
                SelectedRange listRange = null, formulaRange = null;
                if (GetDynamicRangeInfo(context, drs.Id, ref listRange, ref formulaRange))
                {
                    UpdateForecastModuleNameRanges(context, drs, formulaRange?.Range);
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes, per range, the given sheet rows that lie among the rows it drew, bottom row
        /// first so the row numbers still to delete stay valid.
        /// </summary>
        public bool RemoveDynamicRangeAbsoluteRows(ICallContext context, DynamicRangesSchemas schemas,
            System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<int>> idToRowsToDeleteMap,
            System.Collections.Generic.IReadOnlyDictionary<int, System.Collections.Generic.HashSet<int>> idToDrawnRowsMap)
        {
            // status turns false when handling any schema throws. Schemas with no rows to delete,
            // or without a readable list area, are skipped.
            var status = true;
            foreach (var schema in schemas)
            {
                try
                {
                    if (!idToRowsToDeleteMap.TryGetValue(schema.Id, out var rows) || rows == null)
                        continue;
                    SelectedRange listRange = null, formulaRange = null;
                    if (!GetDynamicRangeInfo(context, schema.Id, ref listRange, ref formulaRange) || listRange?.Range == null)
                        continue;
                    var sheet = listRange.Range.Worksheet;
                    idToDrawnRowsMap.TryGetValue(schema.Id, out var drawn);
                    // Rows are sheet row numbers. Only rows in the range's drawn set are deleted,
                    // or every given row when the map has no drawn set for the id. Example: rows
                    // {5, 9} delete row 9, then row 5.
                    foreach (var row in rows.Where(r => drawn == null || drawn.Contains(r)).OrderByDescending(r => r))
                    {
                        ((Range)sheet.Rows[row]).EntireRow.Delete();
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("RemoveDynamicRangeAbsoluteRows");
                    status = false;
                }
            }
            return status;
        }

        /// <summary>Shows again every row of each range's list area.</summary>
        public void UnhideDynamicRangeRows(ICallContext context, DynamicRangesSchemas schemas)
        {
            foreach (var schema in schemas)
            {
                try
                {
                    SelectedRange listRange = null, formulaRange = null;
                    if (GetDynamicRangeInfo(context, schema.Id, ref listRange, ref formulaRange) && listRange?.Range != null)
                    {
                        // Unhides the entire sheet rows spanned by the list area, including cells
                        // outside it.
                        listRange.Range.EntireRow.Hidden = false;
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionWarn("UnhideDynamicRangeRows");
                }
            }
        }
    }
}
