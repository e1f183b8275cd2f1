/*
 * Each forecast-module name ends in the range id. GetForecastModuleInfo sends the stored function
 * and apply-to texts through ForecastModuleFunctionParser, then adds the split column list.
 * UpdateForecastModuleNameRanges writes the column, function and apply-to values and a name over
 * the formula range. When there is nothing to store, it deletes all four names instead. Both
 * methods log and swallow any exception, so a failed update leaves the names written before it in
 * place.
 */
using System;
using System.Linq;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.ForecastModule;
using DotNetUtils;
using ExcelExtensions;
using Excel = Microsoft.Office.Interop.Excel;

namespace TelteBex.DynamicTables
{
    /// <summary>
    /// Keeps a dynamic range's forecast module in workbook names keyed by the range id: its
    /// columns, its function, what the function applies to, and the formula area it writes into.
    /// A range without a forecast module has none of these names.
    /// </summary>
    public class ForecastModuleDesignHandler : IForecastModuleDesignHandler
    {
        /// <summary>
        /// The range id is appended, e.g. DR_FM_COLS_7 for range 7.
        /// </summary>
        private const string ColumnsNamePrefix = "DR_FM_COLS_";
        private const string FunctionNamePrefix = "DR_FM_FUNC_";
        private const string ApplyToNamePrefix = "DR_FM_APPLY_";
        private const string RangeNamePrefix = "DR_FM_RANGE_";

        private readonly ForecastModuleFunctionParser _parser;
        private readonly ControlObjects _ctrl;

        public ForecastModuleDesignHandler(ForecastModuleFunctionParser parser, ControlObjects ctrl)
        {
            _parser = parser;
            _ctrl = ctrl;
        }

        public ForecastModuleSchema GetForecastModuleInfo(ICallContext context, int dynamicRangeId)
        {
            try
            {
                var workbook = context.RunningApp.Document.AsWorkbook();
                var names = _ctrl.NameRangesManager;
                // When the stored function text is blank, Parse gives null and no schema is
                // returned, whatever the column name holds.
                var metadata = _parser.Parse(names.TryGetNamedValueAsString(workbook, FunctionNamePrefix + dynamicRangeId),
                    names.TryGetNamedValueAsString(workbook, ApplyToNamePrefix + dynamicRangeId));
                if (metadata == null)
                    return null;

                // Columns are split on commas without trimming, so "A,B" gives ["A","B"]. An empty
                // value gives an empty list, because splitting "" would yield one empty entry.
                var columns = names.TryGetNamedValueAsString(workbook, ColumnsNamePrefix + dynamicRangeId);
                return new ForecastModuleSchema
                {
                    Metadata = metadata,
                    Columns = string.IsNullOrEmpty(columns) ? new System.Collections.Generic.List<string>() : columns.Split(',').ToList()
                };
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(GetForecastModuleInfo));
                // Any failure is logged and reported to the caller as no forecast module.
                return null;
            }
        }

        public void UpdateForecastModuleNameRanges(ICallContext context, DynamicRangeSchema drSchema, Excel.Range formulaRange)
        {
            if (drSchema == null)
                return;

            try
            {
                var workbook = context.RunningApp.Document.AsWorkbook();
                var names = _ctrl.NameRangesManager;
                var id = drSchema.Id;
                var forecast = drSchema.ForecastModuleSchema;

                // A schema without metadata, or no formula range, deletes all four names so no
                // stale entries from an earlier module remain.
                if (forecast?.Metadata == null || formulaRange == null)
                {
                    foreach (var prefix in new[] { ColumnsNamePrefix, FunctionNamePrefix, ApplyToNamePrefix, RangeNamePrefix })
                        names.TryDeleteName(workbook, prefix + id);
                    return;
                }

                // A null column list is stored as an empty string, which GetForecastModuleInfo
                // reads back as an empty list.
                names.AddOrUpdateNamedValue(workbook, ColumnsNamePrefix + id, string.Join(",", forecast.Columns ?? new System.Collections.Generic.List<string>()));
                names.AddOrUpdateNamedValue(workbook, FunctionNamePrefix + id, forecast.Metadata.RawFunction ?? string.Empty);
                names.AddOrUpdateNamedValue(workbook, ApplyToNamePrefix + id, forecast.Metadata.ApplyTo ?? string.Empty);
                // Written last: if an earlier write throws, this name keeps its previous target.
                names.SetCellByNamedRange(workbook, formulaRange.Worksheet, RangeNamePrefix + id, formulaRange);
            }
            catch (Exception ex)
            {
                // Swallowed after logging: the caller gets no signal, and names already written
                // stay written.
                ex.LogExceptionError(nameof(UpdateForecastModuleNameRanges));
            }
        }
    }
}
