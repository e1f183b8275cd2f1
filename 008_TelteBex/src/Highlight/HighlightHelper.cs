/*
 * Draws, moves, deletes and bulk-clears rectangle outline shapes over Excel worksheet ranges,
 * keyed by shape name. Highlight, RemoveHighlight and RefreshHighlight each unprotect the sheet,
 * change one shape, then call HandleSheetProtection in a finally block. That step protects drawing
 * objects only when every drawing object on the sheet is a highlight shape, counted against the
 * name prefixes from the shared HighlightObjectsManager; otherwise it leaves the sheet
 * unprotected. Results come back as already completed tasks, and exceptions caught inside the try
 * blocks are logged and turned into false.
 */
using AddinInterfaces.Interfaces.Highlight;
using AddinInterfaces.Models;
using DotNetUtils;
using ExcelExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;

namespace TelteBex.Highlight
{
    public class HighlightHelper : AddinInterfaces.Interfaces.IHighlightHelper
    {
        /// <summary>
        /// Supplies the HighlightObjectsManager whose name prefixes decide which shapes count as
        /// highlights in the protection and drawing-object checks.
        /// </summary>
        private readonly ControlObjects _ctrl;

        public HighlightHelper(ControlObjects ctrl)
        {
            _ctrl = ctrl;
        }

        /// <summary>
        /// Creates a new outline named obj.Name. Returns false when the worksheet is missing, when
        /// the sheet holds non-highlight drawing objects, when a shape with that name already
        /// exists, or when adding fails.
        /// </summary>
        public Task<bool> Highlight(IHighlightObject obj)
        {
            if (obj.RangeToHighlight?.Worksheet == null)
            {
                LogHelper.Error($"{GetType().Name}.Highlight - Worksheet is null!");
                return Task.FromResult(false);
            }

            var rangeToHighlight = obj.RangeToHighlight;
            Excel.Worksheet wsToHighlight = rangeToHighlight.Worksheet;

            // If other drawing objects are present, protecting drawing objects afterwards would
            // also lock them, so the sheet is left untouched.
            if (AnyNonDrHighlightShapes(wsToHighlight))
            {
                LogHelper.Info($"{GetType().Name}.Highlight - cannot highlight in worksheet = {wsToHighlight?.Name} since there are other drawing objects");
                return Task.FromResult(false);
            }

            // The helper is created before the try block so that the finally block can restore
            // protection even after an early return or an exception.
            var protectionHelper = new ProtectionHelper(wsToHighlight);
            try
            {
                protectionHelper.TryUnprotect();

                // An existing shape with the same name makes this call return false without
                // changes. RefreshHighlight is the path that moves an existing outline.
                var originalShape = wsToHighlight.TryGetShape(obj.Name);
                if (originalShape != null)
                {
                    return Task.FromResult(false);
                }

                // The rectangle starts exactly on the range bounds, in points.
                // ApplyShapeWithHighlightFeatures then widens it by the line offset.
                Excel.Shape addedShape = wsToHighlight.Shapes.AddShape(Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle, (float)rangeToHighlight.Left, (float)rangeToHighlight.Top, (float)rangeToHighlight.Width, (float)rangeToHighlight.Height);
                if (addedShape == null)
                {
                    LogHelper.Error($"{GetType().Name}.Highlight - Failed adding shape under worksheet = {wsToHighlight.Name}");
                    return Task.FromResult(false);
                }
                // The name is the only key that TryGetShape uses later in RemoveHighlight and
                // RefreshHighlight.
                addedShape.Name = obj.Name;

                var highlightFeatures = obj.ShapeFeatures;
                if (highlightFeatures != null)
                {
                    ApplyShapeWithHighlightFeatures(addedShape, highlightFeatures);
                }

                // xlMoveAndSize keeps the outline following its cells when rows or columns are
                // resized. Locked keeps it from being edited once drawing objects are protected.
                addedShape.Placement = Excel.XlPlacement.xlMoveAndSize;
                addedShape.Locked = true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.RemoveHighlight");
                return Task.FromResult(false);
            }
            finally
            {
                // This runs on every exit from the try block, including the early false returns,
                // so protection is always re-evaluated for the sheet's current shapes.
                HandleSheetProtection(protectionHelper, wsToHighlight);
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Deletes the named shape if it exists. A missing shape still counts as success and
        /// returns true.
        /// </summary>
        public Task<bool> RemoveHighlight(IHighlightObject obj)
        {
            Excel.Worksheet ws = obj.RangeToHighlight.Worksheet;
            var protectionHelper = new ProtectionHelper(ws);

            try
            {
                protectionHelper.TryUnprotect();

                var originalShape = ws.TryGetShape(obj.Name);
                originalShape?.Delete();

                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.RemoveHighlight");
                return Task.FromResult(false);
            }
            finally
            {
                HandleSheetProtection(protectionHelper, ws);
            }
        }

        /// <summary>
        /// Moves an existing outline to the range's current bounds and reapplies its features.
        /// Returns false when no shape has that name. It does not run the drawing-object check that
        /// Highlight runs.
        /// </summary>
        public Task<bool> RefreshHighlight(IHighlightObject obj)
        {
            if (obj.RangeToHighlight?.Worksheet == null)
            {
                LogHelper.Error($"{GetType().Name}.Highlight - Worksheet is null!");
                return Task.FromResult(false);
            }

            var rangeToHighlight = obj.RangeToHighlight;
            Excel.Worksheet wsToHighlight = rangeToHighlight.Worksheet;
            var protectionHelper = new ProtectionHelper(wsToHighlight);

            try
            {
                protectionHelper.TryUnprotect();

                var originalShape = wsToHighlight.TryGetShape(obj.Name);
                if (originalShape == null)
                {
                    return Task.FromResult(false);
                }

                // Resetting to the raw range bounds before ApplyShapeWithHighlightFeatures means
                // the line offset is applied once, not added again on each refresh.
                originalShape.Left = (float)rangeToHighlight.Left;
                originalShape.Top = (float)rangeToHighlight.Top;
                originalShape.Width = (float)rangeToHighlight.Width;
                originalShape.Height = (float)rangeToHighlight.Height;

                var highlightFeatures = obj.ShapeFeatures;
                if (highlightFeatures != null)
                {
                    ApplyShapeWithHighlightFeatures(originalShape, highlightFeatures);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.RefreshHighlight");
                return Task.FromResult(false);
            }
            finally
            {
                HandleSheetProtection(protectionHelper, wsToHighlight);
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Deletes shapes matching nameContains on every sheet, or only on the sheet named
        /// worksheetName. Hidden and password-protected sheets are skipped. A failure on one sheet
        /// returns false at once, leaving later sheets unprocessed.
        /// </summary>
        public Task<bool> ClearHighlights(Excel.Workbook wb, string nameContains, string worksheetName = null)
        {
            try
            {
                foreach (Excel.Worksheet ws in wb.Worksheets)
                {
                    if (worksheetName != null && ws.Name != worksheetName)
                    {
                        continue;
                    }

                    if (ws.IsHidden() || ws.IsPasswordProtected())
                    {
                        continue;
                    }

                    var protectionHelper = new ProtectionHelper(ws);
                    bool isSheetUnprotected = false;
                    try
                    {
                        isSheetUnprotected = ws.TryDeleteShapes(new List<string> { nameContains }, protectionHelper, true);
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.ClearHighlights - failed for worksheet = {ws?.Name}");
                        return Task.FromResult(false);
                    }
                    finally
                    {
                        // A sheet is protected again, with its own settings, only when
                        // TryDeleteShapes reports it was unprotected.
                        if (isSheetUnprotected)
                        {
                            protectionHelper.TryProtect();
                        }
                    }
                }

                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.ClearHighlights");
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Styles the outline and grows it outward by LineOffset. Example with offset 2: Left 50
        /// and Width 100 become Left 48 and Width 104. With Left 0, Left stays 0 and Width becomes
        /// 102, because only the right edge can grow.
        /// </summary>
        private void ApplyShapeWithHighlightFeatures(Excel.Shape shape, HighlightFeatures highlightFeatures)
        {
            shape.Line.ForeColor.RGB = ColorTranslator.ToOle(highlightFeatures.LineColor);
            shape.Line.Weight = highlightFeatures.LineThickness;

            // With no fill, the cell contents under the rectangle stay visible and only the border
            // shows.
            shape.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;

            shape.Line.DashStyle = highlightFeatures.LineDashStyle;

            shape.Left = shape.Left == 0 ? 0 : shape.Left - highlightFeatures.LineOffset;
            shape.Top = shape.Top == 0 ? 0 : shape.Top - highlightFeatures.LineOffset;

            // The width check reads the already adjusted Left. For example, an original Left of 2
            // with offset 2 becomes 0, so the width grows by the offset only once.
            shape.Width = (shape.Left == 0) ? shape.Width + highlightFeatures.LineOffset : shape.Width + (2 * highlightFeatures.LineOffset);
            shape.Height = (shape.Top == 0) ? shape.Height + highlightFeatures.LineOffset : shape.Height + (2 * highlightFeatures.LineOffset);
        }

        /// <summary>
        /// Chooses between protecting drawing objects and leaving the sheet unprotected. If the
        /// check throws, for example on duplicated shape names, the error is logged and the sheet
        /// is unprotected.
        /// </summary>
        private void HandleSheetProtection(ProtectionHelper helper, Excel.Worksheet worksheet)
        {
            try
            {
                if (ShouldProtectSheetDrawingObjects(worksheet))
                {
                    helper.TryProtectDrawingObjects();
                }
                else
                {
                    helper.TryUnprotect();
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.HandleSheetProtection - failed for worksheet = {worksheet?.Name}");
                helper.TryUnprotect();
            }
        }

        // Condition: If the sheet has shapes, all shape must be highlight shapes
        private bool ShouldProtectSheetDrawingObjects(Excel.Worksheet worksheet)
        {
            var highlightNames = _ctrl.HighlightObjectsManager.GetAllHighlightNamesPrefixes().ToList();
            // Passing throwExceptionOnDuplicatedNames as true means duplicated names throw here;
            // HandleSheetProtection catches that and unprotects the sheet.
            var relevantObjectsCount = worksheet.TryGetShapesCount(highlightNames, false, throwExceptionOnDuplicatedNames: true);
            Excel.DrawingObjects drawingObjects = worksheet.DrawingObjects(System.Type.Missing);
            // Example: 3 drawing objects, all 3 highlights, gives true; 3 objects with 2
            // highlights gives false; 0 and 0 gives false, so a sheet with no shapes is not
            // protected.
            bool shouldProtect = relevantObjectsCount > 0 && drawingObjects.Count == relevantObjectsCount;

            return shouldProtect;
        }

        // Condition: if the sheet has highlight shapes, there should be no other drawing objects
        private bool AnyNonDrHighlightShapes(Excel.Worksheet worksheet)
        {
            var highlightNames = _ctrl.HighlightObjectsManager.GetAllHighlightNamesPrefixes().ToList();
            var relevantObjectsCount = worksheet.TryGetShapesCount(highlightNames, false, throwExceptionOnDuplicatedNames: true);
            Excel.DrawingObjects drawingObjects = worksheet.DrawingObjects(System.Type.Missing);
            // Example: 4 drawing objects with 3 highlight shapes gives true and blocks Highlight;
            // 3 and 3, or 0 and 0, give false.
            bool any = drawingObjects.Count > relevantObjectsCount;

            return any;
        }
    }
}
