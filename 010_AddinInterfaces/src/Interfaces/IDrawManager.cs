/*
 * Declares drawing of add-in objects into worksheets. Widgets are drawn at a sheet and address or
 * redrawn as a set. Dynamic ranges are created, redrawn, queried and removed by int id, and
 * forecast module data is read for a dynamic range. Publish items are listed, created, updated and
 * deleted. Init takes no arguments, and every other member takes an ICallContext.
 */
using AddinInterfaces.Draw;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.ForecastModule;
using AddinInterfaces.Models.Widgets;
using ExcelExtensions;
using System.Collections.Generic;

namespace AddinInterfaces.Interfaces
{
    public interface IDrawManager
    {
        void Init();
        void CreateDynamicRange(ICallContext context, DynamicRangeSchema schema, SelectedRange listRange, SelectedRange formulaRange);
        WidgetDraw Draw(ICallContext context, Widget widget, string sheet,  string address);

        List<WidgetDraw> Redraw(ICallContext context, Widgets widgets);

       void RedrawDynamicRanges(ICallContext context, DynamicRangesSchemas schemas);
       /// <summary>
       /// Has the same signature as RedrawDynamicRanges; the two are separate entry points for the
       /// same schemas.
       /// </summary>
       void RedrawDynamicRangesV2(ICallContext context, DynamicRangesSchemas schemas);
        bool IsDynamicRangeExists(ICallContext context, int id);
        bool RemoveDynamicRange(ICallContext context, int id);

        DynamicRangeData GetExistingDynamicRangeData(ICallContext context, int id);

        /// <summary>
        /// listRange and formulaRange are ref parameters, so the method can write both ranges back
        /// to the caller beside its bool result.
        /// </summary>
        bool GetDynamicRangeInfo(ICallContext context, int id, ref SelectedRange listRange, ref SelectedRange formulaRange);

        ForecastModuleSchema GetForecastModuleInfo(ICallContext context, int dynamicRangeId);

        void UpdateForecastModuleNameRanges(ICallContext context, DynamicRangeSchema drSchema, Microsoft.Office.Interop.Excel.Range formulaRange);

        void RedrawPublishedItems(ICallContext context);

        PublishItems GetPublishItems(ICallContext context);

        /// <summary>
        /// Returns a string for the new item, while update and delete return bool.
        /// </summary>
        string CreatePublishItem(ICallContext context, ISelectedObject selectedObject);

        bool UpdatePublishItem(ICallContext context, PublishItem publishItem, ISelectedObject selectedObject);

        bool DeletePublishItem(ICallContext context, PublishItem publishItem);
        bool RemoveDetachedDynamicRange(ICallContext context, DynamicRangeSchema schema);
        /// <summary>
        /// sheetName defaults to null, as it does in RealignFormulaRangeNames below.
        /// </summary>
        DynamicRangesSchemas GetLocalSheetDynamicRanges(ICallContext context, string sheetName = null);
        void RealignFormulaRangeNames(ICallContext context, string sheetName = null);
        void RedrawDynamicRangesForecastMode(ICallContext context, DynamicRangesSchemas schemas);
        /// <summary>
        /// Both maps are keyed by dynamic range id. The rows-to-delete map is mutable, while the
        /// drawn-rows map is read-only, so through this interface only the first can be changed.
        /// </summary>
        bool RemoveDynamicRangeAbsoluteRows(ICallContext context, DynamicRangesSchemas schemas, Dictionary<int, HashSet<int>> idToRowsToDeleteMap, IReadOnlyDictionary<int, HashSet<int>> idToDrawnRowsMap);
        void UnhideDynamicRangeRows(ICallContext context, DynamicRangesSchemas schemas);
    }
}
