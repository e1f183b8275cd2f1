/*
 * Creates a dynamic range for an agent call. It resolves a schema by id or name and checks the
 * list range, and the optional formula range, against Excel. When a function is given, it also
 * writes period header cells and =@DR.GET formulas. It then saves the schema through
 * Ctrl.DynamicRangesData.Update. If the save reports failure, it clears the cells it wrote and
 * sets an error result. On success it logs a diagnostic re-read of storage, creates the range,
 * updates the forecast-module named ranges and sets a result object on context.Agent. Excel calls
 * happen after awaiting Ctrl.UI.SynchronizationContext, which is awaited again after each
 * ConfigureAwait(false) await. context.Param holds a refresh origin during the save and is set
 * back to null in the finally block.
 */
#nullable enable

using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.AgentChannels.Models;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Refresh;
using AddinMenu.MenuHandlers;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using static AddinInterfaces.AgentChannels.AgentParams;
using CoreExceptionUtils = DotNetUtils.ExceptionUtils;
using FunctionLogHelper = DotNetUtils.LogHelper;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
    [MenuHandler(Names = ["create_dynamic_range"])]
    public class CreateDynamicRangeCommand : MenuHandlerBase
    {
        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return "Create Dynamic Range";
        }

        /// <summary>
        /// Runs the whole create flow: parameters, then resolution and validation, then cell
        /// writes, then the save, then creation and drawing. Any validation failure throws before
        /// anything is written to the sheet.
        /// </summary>
        public override async Task Do(ICallContext context)
        {
            try
            {
                // All parameters arrive as strings. Numeric ids are parsed later in ResolveSchema
                // and ResolveFunction, so a non-integer id fails there as an
                // AgentRequiredParamException on that parameter.
                var dynamicRangeId      = AgentParams.Optional(context, "dynamicRangeId");
                var dynamicRangeName    = AgentParams.Optional(context, "dynamicRangeName");
                var listRange           = Required(context, "listRange");
                var formulaRangeAddress = AgentParams.Optional(context, "formulaRange");
                var formulaFunctionId   = AgentParams.Optional(context, "formulaFunctionId");
                var formulaFunctionName = AgentParams.Optional(context, "formulaFunctionName");
                var formulaDimensionField  = AgentParams.Optional(context, "formulaDimensionField");
                var formulaDimensionValues = AgentParams.Optional(context, "formulaDimensionValues");

                // Whitespace-only values count as missing, so "  " for both id and name is
                // rejected here.
                if (string.IsNullOrWhiteSpace(dynamicRangeId) && string.IsNullOrWhiteSpace(dynamicRangeName))
                {
                    throw new AgentRequiredParamException(
                        "dynamicRangeId|dynamicRangeName",
                        "either 'dynamicRangeId' or 'dynamicRangeName' must be provided");
                }

                // On the id path ResolveSchema returns a stub rather than null when the id is not
                // cached, so in practice this null check fails only for an unknown name.
                var schema = await ResolveSchema(context, dynamicRangeId, dynamicRangeName).ConfigureAwait(false);
                if (schema == null)
                {
                    throw new InvalidOperationException(
                        $"Could not resolve schema from id='{dynamicRangeId}' name='{dynamicRangeName}'");
                }

                // Awaited before any Excel object is touched, because the ConfigureAwait(false)
                // await above may have resumed off the UI thread.
                await Ctrl.UI.SynchronizationContext;

                var app = context.RunningApp.App.AsExcelApp();
                var listExcelRange = app.Range[listRange];
                if (listExcelRange == null)
                {
                    throw new AgentRequiredParamException(
                        "listRange",
                        $"Excel could not resolve range '{listRange}'");
                }

                // The wrapped range is what gets stored on the schema as ListRange further down.
                var listSelectedRange = new ExcelExtensions.SelectedRange(listExcelRange);

                // Sanity: schema fields list and the listRange width should agree.
                // An empty Fields list is allowed at creation time; once schema.Fields
                // is non-empty, enforce the width match.
                var listRowAxesCount = schema.Fields?.Count ?? 0;
                // Example: a schema with fields Region and Product needs a two-column list range
                // such as A2:B21. With A2:A21, listColumnCount is 1 against 2 fields and the
                // command throws.
                var listColumnCount = listExcelRange.Columns?.Count ?? 0;
                if (listRowAxesCount > 0 && listColumnCount != listRowAxesCount)
                {
                    throw new AgentRequiredParamException(
                        "listRange",
                        $"list range '{listRange}' has {listColumnCount} column(s); " +
                        $"schema '{schema.Name}' (id {schema.Id}) requires {listRowAxesCount} " +
                        $"(fields: {string.Join(", ", schema.Fields.Select(f => f.Name))})");
                }

                // Resolve the formula range first so it is validated before writing anything.
                SelectedRange formulaSelectedRange = null;
                // When formulaRange is omitted, both variables stay null and schema.FormulaRange
                // is saved as null.
                Range formulaExcelRange = null;
                if (!string.IsNullOrWhiteSpace(formulaRangeAddress))
                {
                    formulaExcelRange = app.Range[formulaRangeAddress];
                    if (formulaExcelRange == null)
                    {
                        throw new AgentRequiredParamException(
                            "formulaRange",
                            $"Excel could not resolve range '{formulaRangeAddress}'");
                    }

                    formulaSelectedRange = new ExcelExtensions.SelectedRange(formulaExcelRange);
                }

                // Write the =@DR.GET(...) formula cells into the formula range.
                // All inputs MUST be supplied up front — missing ones are reported as errors.
                Action rollbackFormulaWrites = null;
                // Formulas are written only when a function id or name is given. A formulaRange
                // without a function is stored as is, with no cell writes.
                if (!string.IsNullOrWhiteSpace(formulaFunctionId) || !string.IsNullOrWhiteSpace(formulaFunctionName))
                {
                    if (formulaExcelRange == null)
                    {
                        throw new AgentRequiredParamException(
                            "formulaRange",
                            "formulaRange must be supplied when formulaFunctionId/Name is provided");
                    }

                    if (string.IsNullOrWhiteSpace(formulaDimensionField))
                    {
                        throw new AgentRequiredParamException(
                            "formulaDimensionField",
                            "formulaDimensionField is required when formulaFunctionId/Name is provided");
                    }

                    if (string.IsNullOrWhiteSpace(formulaDimensionValues))
                    {
                        throw new AgentRequiredParamException(
                            "formulaDimensionValues",
                            "formulaDimensionValues (comma-separated) is required when formulaFunctionId/Name is provided");
                    }

                    // Empty entries are dropped after trimming. For example, "Q1, Q2,,Q3 " becomes
                    // Q1, Q2, Q3, so three values are counted against the column count.
                    var rawValues = formulaDimensionValues
                        .Split([','], StringSplitOptions.None)
                        .Select(v => v?.Trim())
                        .Where(v => !string.IsNullOrEmpty(v))
                        .ToList();

                    // The values map one-to-one onto the formula columns. For example, three
                    // values fit B2:D21, but two values against that range throw.
                    var formulaCols = formulaExcelRange.Columns?.Count ?? 0;
                    if (rawValues.Count != formulaCols)
                    {
                        throw new AgentRequiredParamException(
                            "formulaDimensionValues",
                            $"formulaDimensionValues has {rawValues.Count} value(s); " +
                            $"formulaRange '{formulaRangeAddress}' has {formulaCols} column(s) — must match");
                    }

                    // Row 1 is rejected because the header cells go in the row directly above the
                    // formula range.
                    if (formulaExcelRange.Row < 2)
                    {
                        throw new AgentRequiredParamException(
                            "formulaRange",
                            $"formulaRange '{formulaRangeAddress}' starts at row 1; use row >= 2 " +
                            "so the add-in can write period headers above it (e.g. listRange=A2:A21, formulaRange=B2:D21)");
                    }

                    // Function resolution reads the function catalog only after every cheaper
                    // argument check has passed.
                    var formulaFunction = await ResolveFunction(context, formulaFunctionId, formulaFunctionName).ConfigureAwait(false);
                    if (formulaFunction == null)
                    {
                        throw new InvalidOperationException(
                            $"Could not resolve function from id='{formulaFunctionId}' name='{formulaFunctionName}'");
                    }

                    // Back on the UI thread before the header and formula cells are written.
                    await Ctrl.UI.SynchronizationContext;

                    // Write one text-formatted header cell per formula-range column in the row
                    // above the range, before writing the formulas that reference it.
                    var headerRow = formulaExcelRange.Row - 1;
                    var firstCol = formulaExcelRange.Column;
                    var headerRowPresent = formulaExcelRange.Row > 1;
                    var sheet = formulaExcelRange.Worksheet;
                    if (headerRowPresent)
                    {
                        for (var i = 0; i < formulaCols; i++)
                        {
                            Range headerCell = sheet.Cells[headerRow, firstCol + i];
                            // Text format is set before the value so entries such as 01 keep their
                            // text form and are not converted to numbers.
                            headerCell.NumberFormat = "@";
                            headerCell.Value2 = rawValues[i];
                        }

                        LogHelper.Info($"CreateDynamicRangeCommand: wrote {formulaCols} period header(s) at row {headerRow}");
                    }
                    else
                    {
                        LogHelper.Warn("CreateDynamicRangeCommand: formulaRange starts at row 1; no header row written and formulas will use literal dimension values. Pass row >= 2 next time.");
                    }

                    // Build the list field refs once and reuse them per column.
                    var fieldRefs = BuildListFieldRefs(schema, listExcelRange);

                    // Only the first row of the formula range gets formulas, one per column, using
                    // 1-based indexes into the range's Cells.
                    for (var i = 1; i <= formulaCols; i++)
                    {
                        Range cell = formulaExcelRange.Cells[1, i];
                        
                        string dimToken;
                        if (headerRowPresent)
                        {
                            // i is 1-based here, hence the -1. For B2:D21, i=1 gives column 2,
                            // "B", and the token B$1. The row is absolute and the column relative,
                            // so the formula points at its own column's header.
                            string headerColumnLetter = ColumnIndexToLetter(firstCol + i-1);
                            dimToken = $"{headerColumnLetter}${headerRow}";
                        }
                        else
                        {
                            // Without a header row, the value is inlined as a string literal with
                            // its quotes doubled, so Q"1 becomes "Q""1".
                            dimToken = "\"" + rawValues[i - 1].Replace("\"", "\"\"") + "\"";
                        }

                        // Example: field Region over list A2:A21 and dimension field Period give
                        // =@DR.GET(F,"[Region]",$A2,"[Period]",B$1) in B2. F is the function name,
                        // inserted unquoted.
                        var formula = BuildDrGetFormula(formulaFunction.Name, fieldRefs, formulaDimensionField, dimToken);

                        // Assign cell formula BEFORE writing to container (Schema.FormulaRange)
                        cell.Formula = formula;
                        LogHelper.Info($"CreateDynamicRangeCommand: wrote formula to col {i}: {formula}");
                    }

                    // The closure captures the same range, header row and column count used above,
                    // so a rollback clears exactly the cells this block wrote. When no function
                    // was given, the closure stays null and nothing is rolled back.
                    rollbackFormulaWrites = () => ClearWrittenCells(
                        formulaExcelRange, sheet, headerRowPresent ? headerRow : (int?)null, firstCol, formulaCols);
                }

                // Mark the refresh origin for the storage update.
                context.Param = new RefreshContextParams { RefreshOrigin = "DynamicRangeCreation" };
                // The resolved schema object is changed in place before the save, so the save
                // receives these ranges.
                schema.ListRange = listSelectedRange;
                schema.FormulaRange = formulaSelectedRange;

                var (finalSchema, storageResult) = await Ctrl.DynamicRangesData
                    .Update(context, schema, new AnalyticsDataExcel(AnalyticsConstants.DYNAMIC_RANGE_SCHEMA_UPDATE, context), false)
                    .ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;

                // A failed save is reported through the agent result, not an exception. The method
                // returns normally and the finally block still clears context.Param.
                if (!storageResult.Success)
                {
                    LogHelper.Error($"CreateDynamicRangeCommand: storage write failed for id={schema.Id}, aborting");
                    rollbackFormulaWrites?.Invoke();
                    context.Agent.Result = new
                    {
                        error = $"the dynamic range was not saved to dr_control (id {schema.Id})",
                    };
                    return;
                }

                // After the save reports success, re-read the stored dynamic ranges and log
                // whether the new id is present. Read-only; failures are only logged.
                try
                {
                    // This probe only reads and logs. A storedCount of -1 marks a null list, as
                    // distinct from an empty one, and any exception here is swallowed with a
                    // warning.
                    var storedList = Ctrl.DataStorage.GetDynamicRanges(context.RunningApp.Document);
                    var storedCount = storedList?.Count ?? -1;
                    var hasId = storedList?.Any(s => s != null && s.Id == schema.Id) == true;
                    LogHelper.Debug(
                        $"CreateDynamicRangeCommand AGENT-DIAG post-Update: " +
                        $"storedCount={storedCount} hasId={schema.Id}={hasId} " +
                        $"listRows={((listExcelRange.Rows)?.Count ?? 0)} listCols={listColumnCount}");
                }
                catch (Exception ex)
                {
                    LogHelper.Warn($"CreateDynamicRangeCommand AGENT-DIAG post-Update probe failed: {ex.Message}");
                }

                // Creation runs only after Update reports success, and it uses the same wrapped
                // list and formula ranges stored on the schema.
                await Ctrl.DynamicRangesData.CreateDynamicRange(context, schema, listSelectedRange, formulaSelectedRange, true).ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;

                SelectedRange groupRange = null;
                SelectedRange formulaGroupRange = null;
                // Both ranges start as null and are filled through ref. formulaGroupRange may stay
                // null, which is why its Range is read with ?.
                Ctrl.Draw.GetDynamicRangeInfo(context, schema.Id, ref groupRange, ref formulaGroupRange);
                Ctrl.Draw.UpdateForecastModuleNameRanges(context, schema, formulaGroupRange?.Range);

                FunctionLogHelper.Info($"CreateDynamicRangeCommand: created dynamic range id={schema.Id} name='{schema.Name}'");
                // columns reports the schema's field count. That can be 0 for a schema with no
                // fields yet, even though the list range has at least one column.
                context.Agent.Result = new
                {
                    dynamicRangeId = schema.Id,
                    dynamicRangeName = schema.Name,
                    columns = listRowAxesCount,
                    fieldNames = schema.Fields?.Select(f => f.Name).ToList(),
                    listRangeAddress = listRange,
                    formulaRangeAddress = formulaRangeAddress,
                    sources = new[]
                    {
                        new AgentCommandSource
                        {
                            // Label falls back to "Dynamic range <id>" when the schema has no
                            // name, which is the case for a stub schema.
                            Type = "dynamic_range",
                            DynamicRangeId = schema.Id,
                            Label = schema.Name ?? $"Dynamic range {schema.Id}",
                        },
                    },
                };
            }
            catch (AgentRequiredParamException)
            {
                // Parameter errors are rethrown without the error logging applied to other
                // exceptions.
                throw;
            }
            catch (Exception ex)
            {
                CoreExceptionUtils.LogExceptionError(ex, "CreateDynamicRangeCommand");
                throw;
            }
            finally
            {
                // Cleared on success, on failure and on exception, so the DynamicRangeCreation
                // origin does not stay on the context after this command.
                context.Param = null;
            }
        }

        /// <summary>
        /// An id takes precedence over a name. If an id is given but not found, this returns null
        /// with no fallback to the name, and Do then throws InvalidOperationException. On the name
        /// path, an exact ordinal match is tried before a case-insensitive one.
        /// </summary>
        private async Task<WidgetSchema> ResolveFunction(ICallContext context, string idStr, string name)
        {
            var (functions, _) = await Ctrl.FunctionsAPI.GetFunctions(context).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!int.TryParse(idStr, out var id))
                {
                    throw new AgentRequiredParamException("formulaFunctionId", $"expected integer, got '{idStr}'");
                }

                var byId = functions?.FirstOrDefault(f => f != null && f.Id == id);
                if (byId != null)
                {
                    return byId;
                }

                FunctionLogHelper.Warn($"CreateDynamicRangeCommand: function id={id} not in catalog");
                return null;
            }

            // Prefer an exact, case-sensitive name match; fall back to a case-insensitive one.
            var byCaption = functions?.FirstOrDefault(f => f != null && string.Equals(f.Name, name, StringComparison.Ordinal));
            if (byCaption != null)
            {
                return byCaption;
            }

            return functions?.FirstOrDefault(f => f != null && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Pairs each column of <paramref name="listExcelRange"/> with the corresponding row-axis field
        /// (in <paramref name="schema"/>.Fields order). The resulting (fieldName, cellRef) list is then
        /// reused once per column to build the <c>=@DR.GET(...)</c> formula text.
        /// </summary>
        private static List<(string FieldName, string CellRef)> BuildListFieldRefs(DynamicRangeSchema schema, Range listExcelRange)
        {
            // With no fields or no list range, this returns an empty list, and the formula then
            // carries only the function name and the dimension pair.
            var refs = new List<(string, string)>();
            var fields = schema?.Fields;
            if (fields == null || fields.Count == 0 || listExcelRange == null)
            {
                return refs;
            }

            // The refs point at the list range's first row, where the first formulas are written.
            var firstCol = listExcelRange.Column;
            var dimRow = listExcelRange.Row;
            for (var i = 0; i < fields.Count; i++)
            {
                var fieldName = fields[i]?.Name;
                if (string.IsNullOrEmpty(fieldName)) continue;
                var columnLetter = ColumnIndexToLetter(firstCol + i);
                // Example: list range C5:D30 with fields Region and Product gives ("Region","$C5")
                // and ("Product","$D5"). The column is absolute and the row relative. A field with
                // an empty name is skipped, but its column index is still used up.
                var cellRef = $"${columnLetter}{dimRow}";
                refs.Add((fieldName, cellRef));
            }

            return refs;
        }

        /// <summary>
        /// Builds <c>=@DR.GET(funcName, "&lt;field0&gt;", &lt;ref0&gt;, ..., "&lt;field_last&gt;", &lt;ref_last&gt;, "&lt;dim_field&gt;", &lt;ref_or_literal&gt;)</c>
        /// — one (field, cellRef) pair per list field + one trailing pair for the dimension axis.
        /// </summary>
        private static string BuildDrGetFormula(string functionName, List<(string FieldName, string CellRef)> listRefs, string formulaDimField, string dimToken)
        {
            // The function name goes in unquoted as the first argument, followed by the quoted
            // field names and their cell refs.
            var parts = new List<string> { functionName };
            foreach (var (fieldName, cellRef) in listRefs)
            {
                parts.Add(QuoteFieldName(fieldName));
                parts.Add(cellRef);
            }

            // The dimension pair always comes last, after every list-field pair.
            parts.Add(QuoteFieldName(formulaDimField));
            parts.Add(dimToken);

            return "=@DR.GET(" + string.Join(",", parts) + ")";
        }

        /// <summary>
        /// Strips surrounding brackets from a field name, escapes double quotes and wraps it as a
        /// quoted <c>"[FieldName]"</c> literal for the formula.
        /// </summary>
        private static string QuoteFieldName(string name)
        {
            // Every leading '[' and trailing ']' is stripped before the name is wrapped again, so
            // "[Period]" and "Period" both become "[Period]" inside quotes. A null name gives
            // "[]".
            var trimmed = (name ?? string.Empty).TrimStart('[').TrimEnd(']');
            var escaped = trimmed.Replace("\"", "\"\"");
            return "\"[" + escaped + "]\"";
        }

        /// <summary>Excel 1-indexed column number to letter (1 → "A", 27 → "AA").</summary>
        private static string ColumnIndexToLetter(int columnIndex)
        {
            var letter = string.Empty;
            while (columnIndex > 0)
            {
                // Example: 28 gives mod 1, "B", then columnIndex 1; that gives mod 0, "A", so the
                // result is "AB". An input of 0 or less returns an empty string.
                var mod = (columnIndex - 1) % 26;
                letter = (char)('A' + mod) + letter;
                columnIndex = (columnIndex - 1) / 26;
            }

            return letter;
        }

        /// <summary>Best-effort cleanup of partially-written formula cells when storage persistence fails.</summary>
        private static void ClearWrittenCells(Range formulaRange, Worksheet sheet, int? headerRow, int firstCol, int columns)
        {
            // Failures are logged as warnings and not rethrown, so the caller still sets its error
            // result after a partial cleanup.
            try
            {
                // Only the first row is cleared, matching the single row of formulas written in
                // Do.
                for (var i = 1; i <= columns; i++)
                {
                    Range cell = formulaRange.Cells[1, i];
                    cell.ClearContents();
                }

                if (!headerRow.HasValue)
                {
                    return;
                }

                for (var i = 0; i < columns; i++)
                {
                    Range headerCell = sheet.Cells[headerRow.Value, firstCol + i];
                    headerCell.ClearContents();
                    // The format goes back to General, which undoes the text format set when the
                    // headers were written.
                    headerCell.NumberFormat = "General";
                }
            }
            catch (Exception ex)
            {
                CoreExceptionUtils.LogExceptionWarn(ex, "CreateDynamicRangeCommand.ClearWrittenCells");
            }
        }

        /// <summary>
        /// The id path parses the id, throwing on a non-integer. An unknown id yields a stub that
        /// carries only the Id, so its null Fields skip the width check in Do. The name path tries
        /// GetByName and then a case-insensitive scan, and returns null when nothing matches.
        /// </summary>
        private async Task<DynamicRangeSchema> ResolveSchema(ICallContext context, string idStr, string name)
        {
            var (schemas, _) = await Ctrl.DynamicRangesAPI
                .GetSchemas(context, new List<int>(),
                    new AnalyticsDataExcel(AnalyticsConstants.DYNAMIC_RANGE_SCHEMA_LOAD, context))
                .ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!int.TryParse(idStr, out var id))
                {
                    throw new AgentRequiredParamException("dynamicRangeId", $"expected integer, got '{idStr}'");
                }

                var byId = schemas?.GetById(id);
                if (byId != null)
                {
                    return byId;
                }

                LogHelper.Warn($"CreateDynamicRangeCommand: schema id={id} not in local cache; proceeding with stub");
                return new DynamicRangeSchema { Id = id };
            }

            var byName = schemas?.GetByName(name);
            if (byName != null)
            {
                return byName;
            }

            // Case-insensitive fallback: "Sales" matches a cached "SALES" when GetByName found
            // nothing. A null or empty name matches only schemas whose own name is null or empty.
            return schemas?.FirstOrDefault(s => string.Equals(s?.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
