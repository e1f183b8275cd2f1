/*
 * Keeps the dynamic range schemas of each open workbook in step across the server reached through
 * DynamicRangesAPI, the workbook's stored metadata in DataStorage, the drawn ranges handled by
 * Draw, and an in-memory per-file cache that For reads. Add, Clone, Update, Rename and Delete
 * change these together. GetSchemas rebuilds the cache from the server, and RefreshData fetches
 * every schema's data in parallel before redrawing each one. Zero suppression spans several calls:
 * after a refresh, PrepareDataForZeroSuppression records rows and DR get-function cells,
 * UpdateDrFunctionCellsData marks each cell as values are reported, and SuppressZeros removes
 * fully missing rows and then clears the recorded state. Once Init registers it, the class also
 * acts as a repair handler that rebuilds or removes detached dynamic ranges.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Data;
using AddinInterfaces.Interfaces.Repair;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.ForecastModule;
using AddinInterfaces.Models.Functions;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using WELRAREX.FeatureFlags;
using Talvezo.DotNet.Models.Functions;

namespace TelteBex.DynamicTables;

public partial class DynamicRangesDataManager : IServerDynamicRangesDataProvider, IRepairObjectsHandler
{
    private readonly IForecastModuleDesignHandler _forecastModuleDesignHandler;
    private readonly ControlObjects _ctrl;
    private readonly IDynamicRangeNameRangesService _dynamicRangeNameRangesService;
    /// <summary>
    /// Zero suppression state keyed by worksheet and row. Each entry holds the owning SchemaId and,
    /// for each cell address, a CellDrFunctionsStatus whose nullable flag records what was reported
    /// for that cell's DR functions.
    /// </summary>
    private readonly Dictionary<(string worksheet, int row), DynamicRangeFunctionStatusData> _rangeCellsDrFunctionStatusMap;

    // schemaId -> rows of the formula range that were prepared for zero suppression.
    private readonly Dictionary<int, HashSet<int>> _drawnRowsBySchemaId;
    private readonly ICalculationModeSwitcher _calculationModeSwitcher;

    /// <summary>
    /// Per-file schema cache keyed by context.FilePath. GetSchemas replaces a path's entry, while
    /// Add, Delete, Rename and HandleNewSchema edit the collection that For returns.
    /// </summary>
    private readonly ConcurrentDictionary<string, DynamicRangesSchemas> _dynamicRangesForFile = new();

    /// <summary>
    /// Determines whether a formula holds a DR get-function lookup that zero suppression must track.
    /// </summary>
    public static bool TracksFormulaForZeroSuppression(string formula)
    {
        // True when the formula has at least one match of the DR get-function pattern.
        // PrepareDataForZeroSuppression uses it to decide which formula cells get a status entry;
        // every non-empty formula row is recorded as drawn regardless.
        return MetricFunctions
            .FunctionLookupMatches(formula, NewCustomFunctions.DrGetFunctionRecognizeRegEx)
            .Any();
    }

    /// <summary>
    /// Both zero suppression dictionaries start empty and are filled only by
    /// PrepareDataForZeroSuppression. The calculation mode switcher is read from the control
    /// objects once, here.
    /// </summary>
    public DynamicRangesDataManager(ControlObjects ctrl, IDynamicRangeNameRangesService dynamicRangeNameRangesService, IForecastModuleDesignHandler forecastModuleDesignHandler)
    {
        _rangeCellsDrFunctionStatusMap = new();
        _drawnRowsBySchemaId = new();
        _ctrl = ctrl;
        _dynamicRangeNameRangesService = dynamicRangeNameRangesService;
        _forecastModuleDesignHandler = forecastModuleDesignHandler;
        _calculationModeSwitcher = _ctrl.CalculationModeSwitcher;
    }

    public void Init()
    {
        // Registers this instance as a handler with the detached objects manager; the constructor
        // registers nothing by itself.
        _ctrl.DetachedObjectsManager.RegisterHandler(this);
    }

    private void DrFunctionEventsSubscriber_AfterCalculate(DrFunctionCallStatus statusData)
    {
        // Passes the reporting call's cell and its missing-value outcome to
        // UpdateDrFunctionCellsData, which ignores cells that PrepareDataForZeroSuppression did
        // not record.
        string address = statusData.FuncCallParams.Cell;
        UpdateDrFunctionCellsData(address, statusData.IsDrFuncMissingValue);
    }

    /// <summary>
    /// Doubles each single quote, so "Plan's!B4" becomes "Plan''s!B4"; a null name stays null.
    /// </summary>
    private string EscapeForFormula(string name) => name?.Replace("'", "''");

    /// <summary>
    /// Folds one report into the cell's tri-state flag: null means no report yet, true means every
    /// report so far was missing, and false means at least one real value arrived. For the reports
    /// missing, missing, value, the flag goes null, true, true, false, and once false it stays
    /// false. SuppressZeros later treats both null and true as missing.
    /// </summary>
    public void UpdateDrFunctionCellsData(string cell, bool isMissingValue)
    {
        cell = EscapeForFormula(cell);
        // Nothing has been prepared since the last SuppressZeros, or before any refresh, so there
        // is nothing to mark.
        if (_rangeCellsDrFunctionStatusMap.IsNullOrEmpty())
        {
            return;
        }

        (string worksheet, int row) = GetWorksheetAndRow(cell);
        // A null or blank address comes back as (null, -1), and a cell part without digits gives
        // row -1; both are ignored.
        if (worksheet.IsNullOrWhiteSpace() || row < 1)
        {
            return;
        }

        // Rows outside any prepared formula range have no entry and are skipped.
        if (!_rangeCellsDrFunctionStatusMap.TryGetValue((worksheet, row), out DynamicRangeFunctionStatusData drFunctionStatusesList))
        {
            return;
        }

        // Cells on a prepared row that hold no DR get function have no status entry, so reports
        // for them change nothing.
        if (drFunctionStatusesList.TryGetValue(cell, out CellDrFunctionsStatus cellDrFunctionsStatus))
        {
            if (!isMissingValue)
            {
                // A real value overrides earlier missing reports, turning null or true into false.
                if (!cellDrFunctionsStatus.AreAllDrFunctionsMissingValues.HasValue ||
                    cellDrFunctionsStatus.AreAllDrFunctionsMissingValues == true)
                {
                    cellDrFunctionsStatus.AreAllDrFunctionsMissingValues = false;
                }
            }
            else
            {
                // A missing report sets the flag only when no report came before. It never turns
                // false back into true, so one real value keeps the row.
                if (!cellDrFunctionsStatus.AreAllDrFunctionsMissingValues.HasValue)
                {
                    cellDrFunctionsStatus.AreAllDrFunctionsMissingValues = true;
                }
            }
        }
    }

    private void ClearSuppressZerosData()
    {
        // Wipes every recorded cell and drawn row, so the next SuppressZeros sees nothing until
        // PrepareDataForZeroSuppression runs again.
        _rangeCellsDrFunctionStatusMap.Clear();
        _drawnRowsBySchemaId.Clear();
    }

    /// <summary>
    /// Forgets the zero suppression state of the given schemas only, meaning their row entries in
    /// the status map and their drawn-row sets; other schemas keep theirs. RefreshData calls it for
    /// schemas whose data fetch failed.
    /// </summary>
    private void DropZeroSuppressionData(ICollection<int> schemaIds)
    {
        // Keys are gathered into a list first and removed afterwards, so the map is not changed
        // while the query enumerates it.
        var keysToDrop = _rangeCellsDrFunctionStatusMap
            .Where(p => schemaIds.Contains(p.Value.SchemaId))
            .Select(p => p.Key)
            .ToList();
        foreach (var key in keysToDrop)
        {
            _rangeCellsDrFunctionStatusMap.Remove(key);
        }

        foreach (var schemaId in schemaIds)
        {
            _drawnRowsBySchemaId.Remove(schemaId);
        }
    }

    /// <summary>
    /// The "repair" is so the user can still edit/add values that appear in the graphic section.
    /// </summary>
    public async Task<bool> Repair(ICallContext context, IDetachedObject obj)
    {
        try
        {
            // Objects of any other type are not handled here and report false.
            if (obj is not DynamicRangeSchema schema)
            {
                return false;
            }

            // Repair uses Clone API to keep the formulas. If something fails, we just don't delete the existing named ranges (Fallback).
            var (dynamicRangeSchema, res) = await Clone(context, schema, schema.ListRange, schema.FormulaRange).ConfigureAwait(false);

            await _ctrl.UI.SynchronizationContext;

            if (dynamicRangeSchema == null || !res.Success)
            {
                DotNetUtils.LogHelper.Warn($"DynamicRangesDataManager --> Repair dynamic range fail to clone for id {schema.Id}, " +
                                                              "keeping named ranges. " + DescribeCloneFailure(res));
                return false;
            }

            // The detached drawing is removed before the cloned schema is drawn into the list and
            // formula ranges that Clone assigned from the old schema.
            _ctrl.Draw.RemoveDetachedDynamicRange(context, schema);
            // shouldRefresh false skips the RefreshTablesAndFunctions call inside
            // CreateDynamicRange.
            await CreateDynamicRange(context, dynamicRangeSchema, dynamicRangeSchema.ListRange, dynamicRangeSchema.FormulaRange, false).ConfigureAwait(false);

            await _ctrl.UI.SynchronizationContext;
            // Points the forecast module name ranges at the clone's formula range address.
            _forecastModuleDesignHandler.UpdateForecastModuleNameRanges(context, dynamicRangeSchema,
                dynamicRangeSchema.FormulaRange.Range);

        }
        catch (Exception ex)
        {
            // Any exception from cloning, drawing or the name range update is logged and ends the
            // repair with false.
            ExceptionUtils.LogExceptionError(ex, "DynamicRangesDataManager -> Repair");
            return false;
        }

        return true;
    }

    /// <summary>
    /// A non-schema object yields false. For a schema the result is true even when removing the
    /// drawing threw, because that exception is only logged.
    /// </summary>
    public Task<bool> Remove(ICallContext context, IDetachedObject obj)
    {
        try
        {
            if (obj is not DynamicRangeSchema schema)
            {
                return Task.FromResult(false);
            }

            _ctrl.Draw.RemoveDetachedDynamicRange(context, schema);
        }
        catch (Exception ex)
        {
            ExceptionUtils.LogExceptionError(ex, "DynamicRangesDataManager -> Repair");
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Gets all the detached objects from the Dynamic Ranges handler.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="worksheet"></param>
    /// <returns>All detached objects</returns>
    public List<IDetachedObject> GetDetachedObjects(ICallContext context, string worksheet = null)
    {
        // The lambda with an explicit IDetachedObject return type converts each DynamicRangeSchema
        // to the interface type for the list. A null worksheet is passed straight to Draw.
        return _ctrl.Draw.GetLocalSheetDynamicRanges(context, worksheet)
            .Select(IDetachedObject (schema) => schema)
            .ToList();
    }

    /// <summary>
    /// Returns Dynamic Range handled type
    /// </summary>
    public Type GetDetachObjectType()
    {
        return typeof(DynamicRangeSchema);
    }


    public string AnalyticsStr => "dynamic_range";


    /// <summary>
    /// Draws a schema into the workbook only when the list range has a non-empty address; the
    /// formula range may be null. Exceptions are logged and not rethrown, so callers get a
    /// completed task either way.
    /// </summary>
    public async Task CreateDynamicRange(ICallContext context, DynamicRangeSchema schema, SelectedRange listRange, SelectedRange formulaRange, bool shouldRefresh = true)
    {
        DotNetUtils.LogHelper.Info($"DynamicRange Create -> Start drawing range id={schema.Id}, name={schema.Name}, listRange={listRange?.Range}, formulaRange={formulaRange?.Range}");

        try
        {
            if (listRange != null && !listRange.Range.IsNullOrEmpty())
            {
                _ctrl.Draw.CreateDynamicRange(context, schema, listRange, formulaRange);
                DotNetUtils.LogHelper.Info($"DynamicRange Create -> Done drawing range id={schema.Id}");

                // With the default shouldRefresh true, tables and functions are refreshed after
                // drawing.
                if (shouldRefresh)
                {
                    await _ctrl.WP.RefreshTablesAndFunctions(context).ConfigureAwait(false);
                }

                await _ctrl.UI.SynchronizationContext;
            }
            else
            {
                DotNetUtils.LogHelper.Warn($"CreateDynamicRange cannot create dynamic range");
            }
        }
        catch (Exception ex)
        {
            ExceptionUtils.LogExceptionError(ex, nameof(CreateDynamicRange));
        }
    }

    /// <summary>
    /// Returns an empty collection when the workbook stores no dynamic ranges. With goToServer, the
    /// stored ids go to the id-based overload, which also replaces this file's cache entry.
    /// Otherwise the API's cached schemas are returned as they are, without the workbook-existence
    /// filter and without touching the file cache.
    /// </summary>
    public async Task<DynamicRangesSchemas> GetSchemas(ICallContext context, bool useCache = true, bool goToServer = true)
    {
        var metadata = _ctrl.DataStorage.GetDynamicRanges(context.RunningApp.Document);
        if (!metadata.Any())
        {
            return new DynamicRangesSchemas();
        }

        if (goToServer)
        {
            return await GetSchemas(context, metadata.AllIds, useCache);
        }

        return _ctrl.DynamicRangesAPI.GetSchemasFromCache();
    }

    /// <summary>
    /// Fetches the given ids from the server and keeps only those whose dynamic range exists in the
    /// workbook. With useCache false, the API cache entries for these ids are deleted first.
    /// </summary>
    public async Task<DynamicRangesSchemas> GetSchemas(ICallContext context, List<int> ids, bool useCache = true)
    {
        if (!useCache)
        {
            _ctrl.DynamicRangesAPI.DeleteCache(ids);
        }

        var schemas = new DynamicRangesSchemas();

        // The performance summary is optional, and timing of the schema call is skipped when any
        // link in the chain is null. NumOfIdsSent is 0 for a null id list.
        var performanceSummary = _ctrl.PerformanceManager?
            .GetLastSummary(context)?
            .Refresh?
            .DynamicRangesRefreshSummary;

        if (performanceSummary != null)
        {
            performanceSummary.GetSchemasApi = new()
            {
                IdsSent = string.Join(",", ids),
                NumOfIdsSent = ids?.Count ?? 0
            };
            performanceSummary.GetSchemasApi.Start();
        }

        var (schemasFromServer, multiResult) =
            await _ctrl.DynamicRangesAPI.GetSchemas(context, ids, new AnalyticsDataExcel(AnalyticsConstants.DYNAMIC_RANGE_SCHEMA_LOAD, context)).ConfigureAwait(false);
        await context.UI.SynchronizationContext;
        performanceSummary?.GetSchemasApi?.Stop();
        // The file's cache entry is replaced by the new, still empty collection before filtering.
        // The AddRange below fills that same instance, so For sees the kept schemas, and an empty
        // server answer leaves the file with an empty cache entry.
        _dynamicRangesForFile.AddOrUpdate(context.FilePath, schemas, (oldkey, oldvalue) => schemas);
        if (schemasFromServer.IsNullOrEmpty())
        {
            LogHelper.Info($"GetSchemas: ids=[{string.Join(",", ids)}] returned={schemasFromServer?.Count.ToString() ?? "null"} kept=0");
            return schemas;
        }

        // Keep only the server schemas whose dynamic range exists in this workbook.
        var keptSchemas = schemasFromServer
            .Where(a => _ctrl.Draw.IsDynamicRangeExists(context, a.Id))
            .ToList();
        // Example: ids 4, 5 and 6 are sent, the server returns 4 and 6, and only 6 is drawn in the
        // workbook. The cache then holds just schema 6, and the log shows returned=2 kept=1.
        schemas.AddRange(keptSchemas);
        LogHelper.Info($"GetSchemas: ids=[{string.Join(",", ids)}] returned={schemasFromServer.Count} kept={keptSchemas.Count}");
        return schemas;
    }

    /// <summary>
    /// Removes the rows of each zero-suppressing schema in which every DR get-function cell
    /// reported only missing values or nothing at all, then clears all recorded suppression state.
    /// Returns false when the feature flag is off or anything throws. Otherwise it returns the draw
    /// layer's result, or true when nothing needs removing.
    /// </summary>
    public async Task<bool> SuppressZeros(ICallContext context)
    {
        //We want to remove lines where the page and all the dr functions have missing values
        if (!_ctrl.AddinManager.HasFeatureFlag("dynamic_range_suppress_zeros"))
        {
            return false;
        }

        LogHelper.Info($"{GetType().Name}.{nameof(SuppressZeros)}");

        // useCache false refetches the schemas, which also replaces this file's cache entry.
        var schemas = await GetSchemas(context, useCache: false).ConfigureAwait(false);

        await _ctrl.UI.SynchronizationContext;

        // Maps each stored id to its SuppressZeros setting. A fetched schema with no stored entry
        // is skipped by the TryGetValue below.
        var zeroSuppressDictionary = _ctrl.DataStorage.GetDynamicRanges(context.RunningApp.Document)
            .ToDictionary(d => d.Id, d => d.SuppressZeros);

        var dynamicIdToRowsToDeleteMap = new Dictionary<int, HashSet<int>>();

        try
        {
            // When this flag is on, the rows of all fetched schemas are unhidden before any
            // removal. With no schemas, the call is skipped.
            var unhideBandRowsBeforeSuppress = ExcelExtensions.FeatureFlags.DynamicRangeFeatureFlags.IsUnhideBandRowsBeforeSuppressEnabled;
            if (unhideBandRowsBeforeSuppress && schemas.Any())
            {
                _ctrl.Draw.UnhideDynamicRangeRows(context, schemas);
            }

            foreach (var schema in schemas)
            {
                if (zeroSuppressDictionary.TryGetValue(schema.Id, out var suppressZeros) && suppressZeros)
                {
                    LogHelper.Info($"Suppressing Zeros for dynamic range with id = {schema.Id}");

                    // Collects this schema's recorded rows by row number and keeps those where no
                    // cell has the flag false. Example: if row 10 holds cells {true, null} and row
                    // 11 holds {true, false}, only row 10 is chosen. Because keys are row numbers
                    // alone, the same row number on two worksheets under one schema would throw in
                    // ToDictionary and end in the catch below.
                    var rowsToDelete = _rangeCellsDrFunctionStatusMap
                        .Where(pair => pair.Value.SchemaId == schema.Id)
                        .ToDictionary(pair => pair.Key.Item2,
                            pair => pair.Value.Values.All(m => m.AreAllDrFunctionsMissingValues != false))
                        .Where(p => p.Value)
                        .Select(p => p.Key)
                        .ToHashSet();

                    // Schemas with nothing to remove stay out of the map and are not passed to the
                    // draw layer.
                    if (rowsToDelete.Any())
                    {
                        dynamicIdToRowsToDeleteMap[schema.Id] = rowsToDelete;
                    }
                }
            }

            // Copies the drawn-row map before ClearSuppressZerosData. Clearing empties only the
            // dictionary, so the copied entries still point at intact row sets.
            var drawnRowsBySchemaId = _drawnRowsBySchemaId.ToDictionary(p => p.Key, p => p.Value);

            // State is cleared before removal, so the recorded reports are used by this call only.
            // An exception earlier in the try leaves the state in place.
            ClearSuppressZerosData();

            // Keeps only fetched schemas that have rows to remove.
            var schemasToSuppress = new DynamicRangesSchemas(schemas.Where(s => dynamicIdToRowsToDeleteMap.Keys.Contains(s.Id)));
            if (schemasToSuppress.Any())
            {
                return _ctrl.Draw.RemoveDynamicRangeAbsoluteRows(context, schemasToSuppress, dynamicIdToRowsToDeleteMap, drawnRowsBySchemaId);
            }

            return true;
        }
        catch (Exception ex)
        {
            // The log lists every stored id with SuppressZeros on, not only those being processed.
            var suppressedIds = zeroSuppressDictionary.Where(p => p.Value).Select(p => p.Key);
            ExceptionUtils.LogExceptionError(ex, $"Suppressing Zeros for dynamic range with ids = {string.Join(",", suppressedIds)} Failed!");
            return false;
        }
    }

    public DynamicRangesSchemas For(ICallContext context) => For(context.FilePath);

    /// <summary>
    /// Returns the cached collection for the path, or a fresh empty one that is not stored when the
    /// path has no entry.
    /// </summary>
    public DynamicRangesSchemas For(string filePath) => _dynamicRangesForFile.ContainsKey(filePath)
        ? _dynamicRangesForFile[filePath]
        : new DynamicRangesSchemas();

    /// <summary>
    /// Does nothing and returns true when workbook storage disables dynamic range refresh.
    /// Otherwise it runs the preserve-static-values migration first, then refetches schemas without
    /// the cache and hands them to the schema-based overload.
    /// </summary>
    public async Task<bool> RefreshData(ICallContext context, AnalyticsData analytics = null)
    {
        if (!_ctrl.DataStorage.IsEnableDynamicRangeRefresh(context.RunningApp.Document))
        {
            LogHelper.Info("RefreshData for dynamic ranges is disabled");
            return true;
        }

        MigratePreserveStaticValues(context);

        var schemas = await GetSchemas(context, useCache: false).ConfigureAwait(false);
        await _ctrl.UI.SynchronizationContext;
        // With no schemas kept there is nothing to draw, so true is returned.
        if (!schemas.Any())
        {
            return true;
        }

        return await RefreshData(context, schemas, analytics);
    }

    /// <summary>
    /// When planning mode v2 is enabled and the workbook is flagged as forecast mode, marks every
    /// stored dynamic range to preserve static values and clears the workbook flag.
    /// </summary>
    public void MigratePreserveStaticValues(ICallContext context)
    {
        if (!IsPlanningModeV2Enabled()) return;

        var doc = context.RunningApp.Document;
        // The workbook's forecast mode flag acts as the migration marker. It is cleared at the
        // end, so later calls return here.
        if (!_ctrl.DataStorage.IsDynamicRangeForecastMode(doc)) return;

        var metadata = _ctrl.DataStorage.GetDynamicRanges(doc);
        // With no stored ranges, only the flag is cleared.
        if (metadata == null || metadata.Count == 0)
        {
            _ctrl.DataStorage.SetDynamicRangeForecastMode(doc, false);
            return;
        }

        foreach (var meta in metadata)
        {
            meta.PreserveStaticValues = true;
        }

        // The marked metadata is saved before the flag is cleared.
        _ctrl.DataStorage.SaveDynamicRanges(doc, metadata);
        _ctrl.DataStorage.SetDynamicRangeForecastMode(doc, false);

        LogHelper.Info($"DR-45468 migration: set PreserveStaticValues=true on {metadata.Count} schema(s) and cleared B303");
    }

    /// <summary>
    /// Describes a failed clone result: HTTP code, error and the response body cut to the first 255 chars.
    /// </summary>
    private static string DescribeCloneFailure(MultiParamResultHttp res)
    {
        if (res == null)
        {
            return "err=(no result)";
        }

        return $"httpCode={res.HttpCode} err={res.ErrorMsgHttp} body={StringUtils.CutStringAndTrimIfNeeded(res.Content, 255)}";
    }

    /// <summary>
    /// Reads the planning mode v2 flag for the configured organization, user and environment;
    /// missing config values fall back to 0 and an empty string. Any exception is logged as a
    /// warning and counts as disabled.
    /// </summary>
    private bool IsPlanningModeV2Enabled()
    {
        try
        {
            var cfg = _ctrl?.AppContext?.ConfigSettings;
            var context = new FeatureFlagsContext(
                cfg?.OrganizationId ?? 0,
                cfg?.UserId         ?? 0,
                cfg?.GetEnvironment() ?? string.Empty);
            return WELRAREX.FeatureFlags.UnleashFeatureFlagsProvider.IsEnabled(
                "dynamic_range__planning_mode_v2", context);
        }
        catch (Exception ex)
        {
            ExceptionUtils.LogExceptionWarn(ex, "IsPlanningModeV2Enabled — fail-closed to false");
            return false;
        }
    }

    /// <summary>
    /// Removes a schema from storage, the server, the drawing, its named ranges and finally the
    /// file cache. An id missing from the cache fails unless forceDelete is set. With force, the
    /// steps still run with a null schema, so the server call is skipped and DynamicRangeDeleted
    /// fires with null.
    /// </summary>
    public async Task<(bool success, MultiParamResultHttp httpResult)> Delete(ICallContext context, int schemaId, bool forceDelete = false, AnalyticsData analytics = null, bool deleteFromServer = true, bool deleteSchemaNamedRanges = true, bool isDeletedOnCreation = false)
    {
        LogHelper.Info($"DynamicRange Delete -> Start deleting range id={schemaId}, deleteFromServer={deleteFromServer}, isDeletedOnCreation={isDeletedOnCreation}");

        var schemaToDelete = For(context).GetById(schemaId);

        //We want to delete also a case of schema that not in the WP
        if (schemaToDelete == null)
        {
            var msg = $"Delete Dynamic Range -> id {schemaId} not found.";
            DotNetUtils.LogHelper.Error(msg);
            if (!forceDelete)
            {
                return MultiParamResultExtensions.FailResult<bool>(msg);
            }
        }

        var multiParamResult = MultiParamResultExtensions.SuccessResult<bool>(true);

        try
        {
            _ctrl.DataStorage.RemoveDynamicRange(context.RunningApp.Document, schemaId);

            // Only positive ids are deleted on the server; Rename likewise renames ids of 0 or
            // below only locally.
            if (schemaToDelete?.Id > 0 && deleteFromServer)
            {
                multiParamResult = await _ctrl.DynamicRangesAPI.Delete(context, schemaToDelete, analytics).ConfigureAwait(false);
            }

            await _ctrl.UI.SynchronizationContext;

            _ctrl.Draw.RemoveDynamicRange(context, schemaId);
            if (deleteSchemaNamedRanges)
            {
                _dynamicRangeNameRangesService.RemoveDynamicSchemaNameRanges(context, schemaId);
            }

            // The event fires only when every earlier step finished without throwing.
            DynamicRangeDeleted?.Invoke(context, schemaToDelete);
        }
        catch (Exception ex)
        {
            // A failure is written into the result's error message, while the result's first item
            // is left as it was.
            multiParamResult.Item2.ErrorMsgHttp = ExceptionUtils.LogExceptionError(ex,
                "_ctrl.DynamicRangesAPI.Delete->Server");
        }

        // The cache entry is removed even after an exception, using the schema found at the start,
        // which is null when forced.
        For(context).Remove(schemaToDelete);

        LogHelper.Info($"DynamicRange Delete -> Done deleting range id={schemaId}");
        return multiParamResult;
    }

    /// <summary>
    /// Deletes every stored id one after another, each with forceDelete true, so ids absent from
    /// the cache are still removed from storage and the drawing. Results of the single deletes are
    /// discarded; the returned result only records an exception that escapes Delete. Server
    /// deletion and named range removal are off by default here.
    /// </summary>
    public async Task<(bool success, MultiParamResultHttp httpResult)> DeleteAll(ICallContext context, bool forceDelete = false, AnalyticsData analytics = null, bool deleteFromServer = false, bool deleteSchemaNamedRanges = false)
    {
        var metadata = _ctrl.DataStorage.GetDynamicRanges(context.RunningApp.Document);
        var res = MultiParamResultExtensions.SuccessResult<bool>(true);

        try
        {
            foreach (var dynamicRangeStorage in metadata)
            {
                await Delete(context, dynamicRangeStorage.Id, true, null, deleteFromServer: deleteFromServer, deleteSchemaNamedRanges);
            }
        }
        catch (Exception ex)
        {
            res.Item2.ErrorMsgHttp = ExceptionUtils.LogExceptionError(ex, "_ctrl.DynamicRangesAPI.Delete->Server");
        }

        return res;
    }


    /// <summary>
    /// Fetches data for all given schemas in parallel, then redraws each fetched schema one at a
    /// time in normal or forecast mode. It finishes by rebuilding zero suppression state and
    /// realigning formula range names. Calculation is switched to manual around the fetch and again
    /// around the redraws, and each switch is paired with a return to the previous mode. Returns
    /// true whenever it completes.
    /// </summary>
    public async Task<bool> RefreshData(ICallContext context, DynamicRangesSchemas schemas, AnalyticsData analytics = null)
    {
        var switcherCaller = $"{nameof(DynamicRangesDataManager)}.{nameof(RefreshData)}";

        // variable for performance test
        List<Task> initializationTasks = new();
        Stopwatch stopwatch = new();

        stopwatch.Start();

        /// There is small GetData performance improvement when we call List<T>.Add here compared to concurrent collection due to contention.
        /// but we wanted to scale well with high number of dynamic ranges so we trade performance for scalability.
        var schemaMapping = new ConcurrentDictionary<int, DynamicRangeSchema>();
        // Starts from the keep-rows flag and is also set to true by any failed fetch; it is only
        // ever assigned true.
        var keepUndrawnRows = ExcelExtensions.FeatureFlags.DynamicRangeFeatureFlags.IsKeepRowsOnFetchFailureEnabled;

        // Runs once per schema. A failed request with no data records an info-level data error and
        // returns before the schema is added to schemaMapping, so that schema is neither redrawn
        // nor checked for zero suppression. Null data from a successful request is logged as an
        // error, but the schema is still mapped and redrawn.
        async Task GetDataAsync(DynamicRangeSchema schema)
        {
            try
            {
                var filters = _ctrl.WP.GetMergedGlobalFilters(context.FilePath, schema.TemplateId, null);
                var (dynameRangeData, requestResult) = await _ctrl.DynamicRangesAPI.GetData(context, schema, filters, null, analytics).ConfigureAwait(false);

                await _ctrl.UI.SynchronizationContext;

                if (dynameRangeData == null)
                {
                    if (!requestResult.Success)
                    {
                        keepUndrawnRows = true;
                        _ctrl.DataErrorsAPI.Add(new DynamicRangeDataError(DataErrorType.DynamicRangeFetchFailed, context.FilePath,
                            schema.Id.ToStringOrEmpty())
                        {
                            Name = schema.Name.ToStringOrEmpty(),
                            Resolver = _ctrl.DataErrorsTester.GetByName("DynamicRangeFetchFailedInfo"),
                            Severity = DataErrorSeverity.Info
                        });
                        return;
                    }

                    LogHelper.Error($"Error refreshing DynamicRangesAPI schema={schema.Id} {requestResult.UserErrorMessage}");
                }

                if (dynameRangeData != null)
                {
                    // Tags the returned data object with the schema's id.
                    dynameRangeData.Id = schema.Id;
                }

                // TryAdd ignores a second entry for the same id, so a duplicated schema id is
                // redrawn only once.
                schemaMapping.TryAdd(schema.Id, schema);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"Failed to get data for schema={schema.Id}");
            }
        }

        _calculationModeSwitcher.SwitchToManualMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, switcherCaller);

        // changed to async run and not the method itself since it doesn't continue when awaiting 
        foreach (var schema in schemas)
        {
            // Task.Run starts each fetch on the thread pool, so the fetches overlap.
            var refreshTask = Task.Run(() => GetDataAsync(schema));
            initializationTasks.Add(refreshTask);
        }

        // Awaited without ConfigureAwait(false), unlike the calls inside GetDataAsync, so the rest
        // of the method resumes on the captured context.
        await Task.WhenAll(initializationTasks.ToArray());

        // The count is taken before Clear empties the list.
        int count = initializationTasks.Count;  // to measure performance

        initializationTasks.Clear();

        stopwatch.Stop();
        LogHelper.Info($"RefreshData for dynamic range elapsed-{stopwatch.ElapsedMilliseconds}");

        var performanceSummary = _ctrl?.PerformanceManager?
            .GetLastSummary(context)?.Refresh?.DynamicRangesRefreshSummary;

        if (performanceSummary != null)
        {
            performanceSummary.DynamicApiSummary = new()
            {
                TotalApiTime = stopwatch.Elapsed.TotalSeconds,
                NumberOfCalls = count
            };
        }

        // Restores the calculation mode after fetching; the redraw phase switches to manual again
        // below.
        _calculationModeSwitcher.SwitchToPreviousMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, switcherCaller);

        var eventArgs = new DynamicRangeArgs();

        var dynamicRangesData = new DynamicRangesData();
        dynamicRangesData.AddRange(schemaMapping.Values.Select(schema => schema.Data));

        _calculationModeSwitcher.SwitchToManualMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, switcherCaller);

        // Ids of every schema passed in, fetched or not. They are compared with the schemaMapping
        // keys below to find failed fetches.
        var fetchedSchemaIds = schemas.Select(s => s.Id).ToList();

        if (!eventArgs.Cancel)
        {
            foreach (var schemaSnapshot in schemaMapping.Values)
            {
                // Each mapped schema is looked up again in the passed collection, and its Data is
                // copied onto that entry before drawing. Ids not in the collection are skipped.
                var liveSchema = schemas.GetById(schemaSnapshot.Id);
                if (liveSchema == null)
                {
                    continue;
                }

                try
                {
                    // Switched to manual inside each iteration and restored in finally, so a
                    // failing redraw still restores the mode and the next schema is still
                    // attempted.
                    _calculationModeSwitcher.SwitchToManualMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, switcherCaller);

                    liveSchema.Data = schemaSnapshot.Data;
                    var isForecastMode = _ctrl.DataStorage.IsDynamicRangeForecastMode(context.RunningApp.Document);

                    bool renderAsForecastMode;
                    if (IsPlanningModeV2Enabled())
                    {
                        var storedMeta = _ctrl.DataStorage.GetDynamicRange(
                            AppExtensions.AsWorkbook(context.RunningApp.Document),
                            liveSchema.Id);
                        var preserveStaticOverride = storedMeta?.PreserveStaticValues ?? false;
                        var userDisabled = storedMeta?.DisablePlanningMode ?? false;

                        // With planning mode v2, a stored PreserveStaticValues forces forecast
                        // mode; otherwise the workbook forecast flag applies unless planning mode
                        // is disabled for this range. Example: preserve false, workbook flag true
                        // and DisablePlanningMode null gives forecast mode, while
                        // DisablePlanningMode true gives normal mode.
                        renderAsForecastMode = preserveStaticOverride || (isForecastMode && !userDisabled);
                    }
                    else
                    {
                        renderAsForecastMode = isForecastMode;
                    }

                    if (renderAsForecastMode)
                    {
                        // Each schema is drawn alone, wrapped in a one-item collection.
                        _ctrl.Draw.RedrawDynamicRangesForecastMode(context,
                            new DynamicRangesSchemas(liveSchema));
                    }
                    else
                    {
                        _ctrl.Draw.RedrawDynamicRanges(context, new DynamicRangesSchemas(liveSchema));
                    }

                    _ctrl.UI.DoEvents();
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, "Failed to redraw dynamic ranges");
                }
                finally
                {
                    _calculationModeSwitcher.SwitchToPreviousMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, switcherCaller);
                }
            }
        }

        _calculationModeSwitcher.SwitchToPreviousMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, switcherCaller);

        var rangeIdsToCheckForSuppress = fetchedSchemaIds;

        // Example: schemas 1, 2 and 3 are refreshed and the fetch of 2 fails. Its suppression
        // state is dropped, and only 1 and 3 are prepared again. With the flag on and no failure,
        // the counts match and all ids are checked.
        if (keepUndrawnRows)
        {
            var fetchedRangeIds = fetchedSchemaIds.Where(schemaMapping.ContainsKey).ToList();
            if (fetchedRangeIds.Count < fetchedSchemaIds.Count)
            {
                // Drop suppress state for schemas whose data fetch failed.
                DropZeroSuppressionData(fetchedSchemaIds.Except(fetchedRangeIds).ToList());
                rangeIdsToCheckForSuppress = fetchedRangeIds;
            }
        }

        if (!eventArgs.Cancel)
        {
            // Records fresh rows and DR function cells for the refreshed schemas, so that
            // UpdateDrFunctionCellsData has cells to mark; cells already present are reset to no
            // report.
            PrepareDataForZeroSuppression(context, rangeIdsToCheckForSuppress);
        }

        if (!eventArgs.Cancel)
        {
            // Formula range names are realigned last, after all redraws and suppression
            // preparation.
            _ctrl.Draw.RealignFormulaRangeNames(context);
        }

        return true;
    }

    /// <summary>
    /// Prepares suppression state for each refreshed id whose stored metadata has SuppressZeros on;
    /// ids without stored metadata are skipped. Example: ids {1, 2} against stored 1 (on), 2 (off)
    /// and 3 (on) prepare only 1. Exceptions are logged and swallowed, so a failure here does not
    /// fail the refresh.
    /// </summary>
    private void PrepareDataForZeroSuppression(ICallContext context, List<int> schemaIds)
    {
        try
        {
            if (!_ctrl.AddinManager.HasFeatureFlag("dynamic_range_suppress_zeros"))
            {
                return;
            }

            var refreshedIds = new HashSet<int>(schemaIds);
            var zeroSuppressSchemaIds = _ctrl.DataStorage.GetDynamicRanges(context.RunningApp.Document)
                .Where(d => d.SuppressZeros && refreshedIds.Contains(d.Id))
                .ToList();

            foreach (var dynamicRangeStorage in zeroSuppressSchemaIds)
            {
                PrepareDataForZeroSuppression(context, dynamicRangeStorage.Id);
            }
        }
        catch (Exception ex)
        {
            ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(PrepareDataForZeroSuppression)}");
        }
    }

    /// <summary>
    /// Adds a schema to this file's cache only, rejecting a name that is already cached; neither
    /// the server nor workbook storage is touched. DynamicRangeAdded fires on success.
    /// </summary>
    public async Task<(DynamicRangeSchema dynamicRangeSchema, MultiParamResultHttp httpResult)> Add(ICallContext context, DynamicRangeSchema dynamicRangeSchema, AnalyticsData analytics = null)
    {
        DotNetUtils.LogHelper.Info($"DynamicRange Add -> Start adding range id={dynamicRangeSchema.Id}, name={dynamicRangeSchema.Name}");

        if (For(context).GetByName(dynamicRangeSchema.Name) != null)
        {
            return MultiParamResultExtensions.FailResult<DynamicRangeSchema>($"Already exists {dynamicRangeSchema.Name}");
        }

        await _ctrl.UI.SynchronizationContext;
        For(context).Add(dynamicRangeSchema);
        DynamicRangeAdded?.Invoke(context, dynamicRangeSchema);
        DotNetUtils.LogHelper.Info($"DynamicRange Add -> Done adding range id={dynamicRangeSchema.Id}");
        return MultiParamResultExtensions.SuccessResult<DynamicRangeSchema>(dynamicRangeSchema);
    }

    /// <summary>
    /// Asks the server to clone one schema and registers the first returned clone with the given
    /// list and formula ranges. The clone carries over the source's stored settings and forecast
    /// module schema. It is marked as a new server schema, so a failed storage write deletes it
    /// again on the server.
    /// </summary>
    public async Task<(DynamicRangeSchema dynamicRangeSchema, MultiParamResultHttp httpResult)> Clone(ICallContext context,
                                                                                                      DynamicRangeSchema dynamicRangeSchema,
                                                                                                      SelectedRange listRange,
                                                                                                      SelectedRange formulaRange)
    {
        DotNetUtils.LogHelper.Info($"DynamicRange Clone -> Start cloning range id={dynamicRangeSchema.Id}");

        var schemaIdsToClone = new List<int>() { dynamicRangeSchema.Id };
        var (schemasFromClone, res) = await _ctrl.DynamicRangesAPI.CloneSchemas(context, schemaIdsToClone,
            new AnalyticsDataExcel(AnalyticsConstants.DYNAMIC_RANGE_CLONE_SCHEMA, context)).ConfigureAwait(false);

        await context.UI.SynchronizationContext;

        // When no clone is returned, the server's error message becomes the failure text.
        if (schemasFromClone.IsNullOrEmpty())
        {
            return MultiParamResultExtensions.FailResult<DynamicRangeSchema>(res.ErrorMsgHttp);
        }

        var oldMetadata = _ctrl.DataStorage.GetDynamicRange(context.RunningApp.Document, dynamicRangeSchema.Id);

        var res1 = await HandleNewSchema(context, schemasFromClone[0], listRange, formulaRange, oldMetadata, dynamicRangeSchema.ForecastModuleSchema, true);

        DotNetUtils.LogHelper.Info($"DynamicRange Clone -> Done cloning range sourceId={dynamicRangeSchema.Id}, newId={res1.dynamicRangeSchema?.Id}");

        return res1;
    }


    /// <summary>
    /// Attaches the ranges and forecast module schema to the new schema, puts it in the file cache
    /// and writes its storage entry. SuppressZeros, DisableCategoryUpdate, PreserveStaticValues and
    /// AdditionalData are copied from the old metadata, defaulting to false or null without it. If
    /// the storage write returns false, the cache entry is removed, the server copy of a new server
    /// schema is deleted, and a failure is returned.
    /// </summary>
    private async Task<(DynamicRangeSchema dynamicRangeSchema, MultiParamResultHttp httpResult)> HandleNewSchema(ICallContext context,
                                                                                                                 DynamicRangeSchema newSchema,
                                                                                                                 SelectedRange listRange,
                                                                                                                 SelectedRange formulaRange,
                                                                                                                 DynamicRangeStorage oldMetadata,
                                                                                                                 ForecastModuleSchema oldFmSchema,
                                                                                                                 bool isNewServerSchema)
    {
        newSchema.FormulaRange = formulaRange;
        newSchema.ListRange = listRange;
        newSchema.ForecastModuleSchema = oldFmSchema;

        For(context).AddOrUpdate(newSchema);
        // DisablePlanningMode is copied as it is, so null stays null.
        if (!_ctrl.DataStorage.AddDynamicRangesIfNotExists(context.RunningApp.Document, new DynamicRangeStorage()
        {
            Id = newSchema.Id,
            Name = newSchema.Name,
            SuppressZeros = oldMetadata?.SuppressZeros ?? false,
            DisableCategoryUpdate = oldMetadata?.DisableCategoryUpdate ?? false,
            ForecastModule = oldFmSchema?.Metadata,
            DisablePlanningMode = oldMetadata?.DisablePlanningMode,
            PreserveStaticValues = oldMetadata?.PreserveStaticValues ?? false,
            AdditionalData = oldMetadata?.AdditionalData
        }))
        {
            DotNetUtils.LogHelper.Error(
                $"HandleNewSchema -> index write failed for id={newSchema.Id}, rolling back");
            For(context).Remove(newSchema);
            // Failures of the rollback delete are only logged; the returned failure is the same
            // either way.
            if (isNewServerSchema)
            {
                try
                {
                    var (deleted, _) = await _ctrl.DynamicRangesAPI.Delete(context, newSchema, null).ConfigureAwait(false);
                    await context.UI.SynchronizationContext;
                    if (!deleted)
                    {
                        DotNetUtils.LogHelper.Error(
                            $"HandleNewSchema -> rollback could not delete schema id={newSchema.Id} from the server");
                    }
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex,
                        $"HandleNewSchema -> rollback could not delete schema id={newSchema.Id} from the server");
                }
            }

            return MultiParamResultExtensions.FailResult<DynamicRangeSchema>(
                $"dr_control write failed for id {newSchema.Id}");
        }

        // Fires with empty update args; Rename raises the same event with OldName set.
        DynamicRangeUpdated?.Invoke(context, newSchema, new DynamicRangeSchemaUpdatedArgs() { });
        return MultiParamResultExtensions.SuccessResult<DynamicRangeSchema>(newSchema);
    }

    /// <summary>
    /// Drops the API cache entry for this id and refetches it, then re-registers the server copy
    /// with the caller's list and formula ranges through HandleNewSchema. isNewServerSchema decides
    /// whether a failed storage write also deletes the schema on the server.
    /// </summary>
    public async Task<(DynamicRangeSchema dynamicRangeSchema, MultiParamResultHttp httpResult)> Update(ICallContext context, DynamicRangeSchema dynamicRangeSchema, AnalyticsData analytics, bool isNewServerSchema = false)
    {
        LogHelper.Info($"DynamicRange Update -> Start updating range id={dynamicRangeSchema.Id}");

        var schemaIds = new List<int>() { dynamicRangeSchema.Id };
        _ctrl.DynamicRangesAPI.DeleteCache(schemaIds);
        var (schemasFromServer, multiResult) = await _ctrl.DynamicRangesAPI.GetSchemas(context, schemaIds, analytics).ConfigureAwait(false);

        await context.UI.SynchronizationContext;

        if (schemasFromServer.IsNullOrEmpty())
        {
            return MultiParamResultExtensions.FailResult<DynamicRangeSchema>(multiResult.ErrorMsgHttp);
        }

        var oldMetadata = _ctrl.DataStorage.GetDynamicRange(context.RunningApp.Document, dynamicRangeSchema.Id);
        var result = await HandleNewSchema(context, schemasFromServer[0], dynamicRangeSchema.ListRange, dynamicRangeSchema.FormulaRange, oldMetadata, dynamicRangeSchema.ForecastModuleSchema, isNewServerSchema);
        LogHelper.Info($"DynamicRange Update -> Done updating range id={dynamicRangeSchema.Id}, success={result.httpResult.Success}");
        return result;
    }

    /// <summary>
    /// Renames a cached schema, on the server for positive ids and only locally otherwise. It then
    /// rewrites the storage entry with the new name and the old settings, and updates the cache.
    /// Fails when the id is not cached; a server result without a schema is returned unchanged.
    /// </summary>
    public async Task<(DynamicRangeSchema dynamicRangeSchema, MultiParamResultHttp httpResult)> Rename(ICallContext context, DynamicRangeSchema schema, string newName, AnalyticsData analytics)
    {
        DotNetUtils.LogHelper.Info($"DynamicRange Rename -> Start renaming range id={schema.Id}, from={schema.Name}, to={newName}");

        var oldName = schema.Name;

        var schemaFound = For(context).GetById(schema.Id);
        if (schemaFound == null)
        {
            return MultiParamResultExtensions.FailResult<DynamicRangeSchema>($"Not found id {schema.Id}");
        }

        var result = MultiParamResultExtensions.SuccessResult<DynamicRangeSchema>();

        if (schema.Id > 0)
        {
            result = await _ctrl.DynamicRangesAPI.Rename(context, schema, newName, analytics);
        }
        else
        {
            // A local rename changes the passed schema object itself.
            result.Item1 = schema;
            result.Item1.Name = newName;
        }

        await _ctrl.UI.SynchronizationContext;

        if (result.Item1 != null)
        {
            var oldMetadata = _ctrl.DataStorage.GetDynamicRange(AppExtensions.AsWorkbook(context.RunningApp.Document), schema.Id);

            // Unlike HandleNewSchema, this takes ForecastModule from the stored metadata rather
            // than from the schema.
            _ctrl.DataStorage.UpdateDynamicRange(context.RunningApp.Document, new DynamicRangeStorage()
            { Id = result.Item1.Id,
              Name = result.Item1.Name,
              DisableCategoryUpdate = oldMetadata?.DisableCategoryUpdate ?? false,
              SuppressZeros = oldMetadata?.SuppressZeros ?? false,
              DisablePlanningMode = oldMetadata?.DisablePlanningMode,
              ForecastModule = oldMetadata?.ForecastModule,
              PreserveStaticValues = oldMetadata?.PreserveStaticValues ?? false,
              AdditionalData = oldMetadata?.AdditionalData });
            For(context).AddOrUpdate(result.Item1);
            DynamicRangeUpdated?.Invoke(context, result.Item1, new DynamicRangeSchemaUpdatedArgs()
            { OldName = oldName });

            DotNetUtils.LogHelper.Info($"DynamicRange Rename -> Done renaming range id={schema.Id}, newName={result.Item1.Name}");
            return MultiParamResultExtensions.SuccessResult<DynamicRangeSchema>(result.Item1);
        }

        return result;
    }

    /// <summary>
    ///  Removes schema from metadata if its dynamic range no longer exists in the workbook.
    /// </summary>
    /// <param name="context"></param>
    /// <returns>returns false if exception</returns>
    private bool RemoveNonExistingItemsFromStorage(ICallContext context)
    {
        // Removes stored ids whose dynamic range no longer exists in the drawing. Returns true
        // when storage has none, and false only when an exception stops the loop partway, possibly
        // after some removals.
        var metadata = _ctrl.DataStorage.GetDynamicRanges(context.RunningApp.Document)?.AllIds;
        if (metadata.IsNullOrEmpty())
        {
            return true;
        }

        bool res = true;

        try
        {
            foreach (int id in metadata.Where(id => !_ctrl.Draw.IsDynamicRangeExists(context, id)))
            {
                _ctrl.DataStorage.RemoveDynamicRange(context.RunningApp.Document, id);
            }
        }
        catch (Exception ex)
        {
            ExceptionUtils.LogExceptionError(ex, nameof(RemoveNonExistingItemsFromStorage));
            res = false;
        }

        return res;
    }


    /// <summary>
    /// Walks every cell of the schema's formula named range. Each cell with a formula adds its row
    /// to the schema's drawn-row set, and only cells whose formula contains a DR get function also
    /// get a fresh status entry under (worksheet, row). Returns early when the flag is off or the
    /// named range is not found.
    /// </summary>
    public void PrepareDataForZeroSuppression(ICallContext context, int schemaId)
    {
        if (!_ctrl.AddinManager.HasFeatureFlag("dynamic_range_suppress_zeros"))
        {
            return;
        }

        DotNetUtils.LogHelper.Info($"{GetType().Name}.{nameof(PrepareDataForZeroSuppression)}, schemaId = {schemaId}");

        var app = context.RunningApp.App.AsExcelApp();

        // The range name is the formula prefix constant followed by the schema id.
        var name = $"{Talvezo.DotNet.Infra.Constants.DynamicRangeConstants.DR_DYNAMIC_RANGE_FORMULA}{schemaId}";
        var range =  app.GetCellByNamedRange(name);

        if (range == null)
        {
            return;
        }

        foreach (Microsoft.Office.Interop.Excel.Range rg in range)
        {
            // Cells without a formula give null or blank text and are skipped entirely, so their
            // rows are not recorded as drawn.
            dynamic cellFormula = rg.Formula?.ToString();

            if (!string.IsNullOrWhiteSpace(cellFormula))
            {
                string cellAddress = rg.TryGetFullAddress(false);
                try
                {
                    int rowNum = rg.Row;
                    // The worksheet name is the part of the full address before '!'; an address
                    // without '!' yields the whole address.
                    var worksheetName = cellAddress.Split('!').FirstOrDefault();

                    if (rowNum < 1 || StringUtils.IsNullOrWhiteSpace(worksheetName))
                    {
                        continue;
                    }

                    // The row set is created on first use for each schema. A HashSet keeps each
                    // row once, even when many cells share it.
                    if (!_drawnRowsBySchemaId.TryGetValue(schemaId, out var rows))
                    {
                        _drawnRowsBySchemaId[schemaId] = rows = new HashSet<int>();
                    }
                    rows.Add(rowNum);

                    // Rows are recorded as drawn before this check, so plain formula rows reach
                    // SuppressZeros through the drawn-row map without ever being chosen for
                    // removal.
                    if (!TracksFormulaForZeroSuppression(cellFormula))
                    {
                        continue;
                    }

                    var mapKey = (worksheetName, rowNum);
                    if (!_rangeCellsDrFunctionStatusMap.ContainsKey(mapKey))
                    {
                        _rangeCellsDrFunctionStatusMap[mapKey] = new DynamicRangeFunctionStatusData { SchemaId = schemaId };
                    }

                    // A new CellDrFunctionsStatus resets any earlier report for the cell to no
                    // report.
                    _rangeCellsDrFunctionStatusMap[mapKey][cellAddress] = new CellDrFunctionsStatus();
                }
                catch
                {
                    // A failure on one cell is logged with its address, and the loop goes on with
                    // the next cell.
                    DotNetUtils.LogHelper.Error(
                        $"{GetType().Name}.{nameof(PrepareDataForZeroSuppression)} - Failed for cell = {cellAddress}");
                }
            }
        }
    }

    /// <summary>
    /// Splits an address such as "Sheet1!$B$12" into ("Sheet1", 12), keeping any quotes around the
    /// sheet name. A null or blank address yields (null, -1). The address must contain '!', because
    /// the part after it is read directly.
    /// </summary>
    private (string worksheet, int row) GetWorksheetAndRow(string fullAddress)
    {
        if (string.IsNullOrWhiteSpace(fullAddress))
        {
            return (null, -1);
        }

        var parts = fullAddress.Split('!');
        var worksheet = parts[0];
        var row = GetRowFromFullAddress(parts[1]);

        return (worksheet, row);
    }

    /// <summary>
    /// Returns the first run of digits in the address, or -1 when there is none: "$B$12" gives 12,
    /// "A1:B2" gives 1 and "AB" gives -1. Digits beyond the int range make int.Parse throw.
    /// </summary>
    public int GetRowFromFullAddress(string cellAddress)
    {
        var regex = new Regex("\\d+");
        var match = regex.Match(cellAddress);
        return match.Success ? int.Parse(match.Value) : -1;
    }

    /// <summary>
    /// Builds placeholder schemas for stored dynamic ranges that the server no longer returns,
    /// using the list and formula ranges found in the workbook.
    /// </summary>
    public async Task<DynamicRangesSchemas> GetSchemasForRecovery(ICallContext context)
    {
        var schemas = new DynamicRangesSchemas();
        // Storage is first pruned of ranges missing from the drawing, so only ids still drawn are
        // checked.
        RemoveNonExistingItemsFromStorage(context);
        var ids = _ctrl.DataStorage.GetDynamicRanges(context.RunningApp.Document)?.AllIds;
        if (ids.IsNullOrEmpty())
        {
            return schemas;
        }

        var (schemasFromServer, multiResult) = await _ctrl.DynamicRangesAPI
            .GetSchemas(context, ids, new AnalyticsDataExcel(AnalyticsConstants.DYNAMIC_RANGE_SCHEMA_LOAD, context))
            .ConfigureAwait(false);

        await context.UI.SynchronizationContext;

        foreach (var id in ids)
        {
            // A stored id that the server did not return gets a placeholder; when the server
            // answer is null, every stored id gets one.
            if (schemasFromServer?.GetById(id) == null)
            {
                var meta = _ctrl.DataStorage.GetDynamicRange(context.RunningApp.Document, id);
                SelectedRange recoveredListRange = null;
                SelectedRange recoveredFormulaRange = null;
                // The list and formula ranges are read back from the drawing through the ref
                // arguments.
                _ctrl.Draw.GetDynamicRangeInfo(context, id, ref recoveredListRange, ref recoveredFormulaRange);
                // The placeholder carries the stored id as RecoveredId and leaves Id unset.
                schemas.Add(new DynamicRangeSchema
                {
                    Name = meta.Name,
                    ListRange = recoveredListRange,
                    FormulaRange = recoveredFormulaRange,
                    RecoveredId = meta.Id,
                });
            }
        }

        return schemas;
    }

    /// <summary>
    /// Fired after a Dynamic Range schema has been removed from storage and from the sheet.
    /// </summary>
    public event DynamicRangeSchemaDelegate DynamicRangeDeleted;
    /// <summary>
    /// Raised by Add after a schema joins the file cache.
    /// </summary>
    public event DynamicRangeSchemaDelegate DynamicRangeAdded;
    /// <summary>
    /// Raised by HandleNewSchema after a successful storage write, and by Rename with OldName set.
    /// </summary>
    public event DynamicRangeSchemaUpdatedDelegate DynamicRangeUpdated;
}
