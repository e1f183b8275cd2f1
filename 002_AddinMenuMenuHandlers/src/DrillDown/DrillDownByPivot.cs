/*
 * Builds an Excel pivot table from the rows a drill-down writes to a data sheet, pivoting one row
 * field against the drilled value. OnTryChangeTargetTemplate, or OnTryChooseMetricDrillTarget for
 * metric cells, fills the shared DrillDownContext with the target table, row field, value field,
 * aggregator and template-drill flag. These come from a saved favorite, from agent parameters, or
 * from the selection dialog. OnBeforeDataSheetCreated and OnBeforeOperandTabsCreated stop the run
 * when the row field has blank values. OnAfterDataSheetCreated then draws a new pivot, or clones a
 * favorite's template sheet and points its pivot at the new rows. In agent mode, problems throw
 * exceptions instead of showing alerts, and the public static resolvers hold the parameter checks
 * so they can run without Excel.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Functions;
using AddinInterfaces;
using AddinInterfaces.AgentChannels;
using AddinManagers;
using AddinMenu.Properties;
using Talvezo.DotNet.Infra;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AddinAPI;
using AddinMenu.MenuHandlers.DrillDown;
using AddinUI;
using Talvezo.DotNet.Models;
using Application = Microsoft.Office.Interop.Excel.Application;
using Version = System.Version;

namespace AddinMenu.MenuHandlers.DrillDown
{
	/// <summary>
	/// Drills the cell down to a template table and lays a pivot of one row field against the
	/// drilled value. Drills either a metric (its source table or its summary) or a formula
	/// function; the target table and row field come from a favorite, the selection dialog, or
	/// the agent's parameters.
	/// </summary>
	[MenuHandler(Names = new[] {
		"drilldown_by_pivot",
		"drilldown_by_pivot_menu",
		"drilldown_by_pivot_preview_menu",
		"drilldown_by_pivot_table_menu",
		"drilldown_by_pivot_connect" })]
	public class DrillDownByPivot : DrillDownByPivotBase
    {
		// These messages go through NotifyOrThrow when a saved favorite doesn't fit the cell being
		// drilled.
		public const string FavoriteMetricMismatchMessage = "This favorite was saved for a different metric. Save a new favorite from the cell you are drilling.";
		public const string FavoriteKindMismatchMessage = "This favorite was saved for a different kind of drill-down (a metric or a function). Save a new favorite from the cell you are drilling.";
		// Used when a metric cell also carries function widgets, since one pivot can't hold both.
		public const string MixedPivotMessage = "A pivot drill-down can't combine a metric with a Talvezo function. Drill the cell with Drill Down List, or pivot the metric and the function separately.";

		// Null means no favorite was chosen. It is copied into each context at the start of
		// OnTryChangeTargetTemplate, and later decides whether OnAfterDataSheetCreated clones a
		// template pivot or builds a new one.
		protected virtual FavoriteDrillDown Favorite { get; set; }

		protected override AnalyticsData Analytics(ICallContext context)
        {
            // The base result wins. Only when it is null is an analytics event built here, and
            // role visibility picks which pivot event name is used.
            return base.Analytics(context) ?? new AnalyticsDataExcel((IsVisibleByRole() ? AnalyticsConstants.DRILL_DOWN_PIVOT : AnalyticsConstants.DRILL_DOWN_PIVOT_CONNECT), context);
        }

        protected override bool OnTryChangeTargetTemplate(DrillDownContext drillDownContext)
        {
            LogHelper.Info("DrillDownByPivot->OnTryChangeTargetTemplate");
            _drillDownContexts.Clear();
            // Later hooks read the favorite from the context, so it must be set before any branch
            // returns.
            drillDownContext.Favorite = Favorite;
            // Metric cells branch off here; everything below handles function drills.
            if (drillDownContext.IsMetricDrill)
            {
                return OnTryChooseMetricDrillTarget(drillDownContext);
            }

            if (drillDownContext.Favorite != null)
            {
                // A metric favorite can't drive a function drill, so the run stops before any
                // context field is overwritten.
                if (drillDownContext.Favorite.IsMetric)
                {
                    NotifyOrThrow(drillDownContext.Context, DrillDownByPivot.FavoriteKindMismatchMessage);
                    return false;
                }
                // The source id is kept only for the log below, because the next lines replace
                // SelectedTemplateId with the favorite's table.
                var sourceTemplateId = drillDownContext.SelectedTemplateId;
                drillDownContext.ValueAggregator = drillDownContext.Favorite.ValueAggregator;
                drillDownContext.RowName = drillDownContext.Favorite.RowName;
                drillDownContext.ValueName = drillDownContext.Favorite.ValueName;
                drillDownContext.SelectedTemplateId = drillDownContext.Favorite.TemplateId;
                drillDownContext.SelectedTemplateName = drillDownContext.Favorite.TemplateName;
                // Here the flag is taken from the favorite as saved, whereas the agent path works
                // it out by comparing table ids.
                drillDownContext.IsTemplateDrillDown = drillDownContext.Favorite.IsTemplateDrillDown;
                LogHelper.Info("Getting values from favorites.");
                if (drillDownContext.Favorite.IsTemplateDrillDown)
                {
                    LogHelper.Info("DrillDown favorite targets another table: " +
                                   $"source={sourceTemplateId} target={drillDownContext.Favorite.TemplateId}");
                }
                return true;
            }

            // An empty cached schema list means there is nothing to choose from, and the user is
            // told to reload.
            var allTemplates = Ctrl.TemplatesAPI.GetSchemasFromCache();
            if (allTemplates.IsNullOrEmpty())
            {
                // Agent calls get an exception with the same text that interactive users see in
                // the alert.
                if (drillDownContext.Context?.Agent != null)
                {
                    throw new InvalidOperationException(Ctrl.RM.GetString("NoTablesFoundReload"));
                }
                Ctrl.Alerts.ErrorMessage(Ctrl.RM.GetString("NoTablesFoundReload"));
                return false;
            }


            if (drillDownContext.Context?.Agent != null)
            {
	            // The agent path never opens the dialog; it either fills the context and returns
	            // true or throws.
	            return TryBuildPivotContextFromAgentParams(drillDownContext, allTemplates);
            }

            // The dialog writes the choices into drillDownContext itself, so only the dialog
            // result needs checking here.
            var dlg = new DrillDownSelector();
            dlg.Context = drillDownContext.Context;
            dlg.ControlObjects = Ctrl;
            dlg.DrillDownContext = drillDownContext;
            dlg.AllTemplates = allTemplates;

            if (dlg.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window()) != DialogResult.OK)
            {
                return false;
            }

            return true;
        }

		/// <summary>
		/// Builds a metric pivot's chooser list, resolves the target (a matching favorite, the
		/// agent's level and row field in agent mode, else the selection dialog) and applies it.
		/// A favorite also fixes the value, aggregator and row.
		/// </summary>
		protected override bool OnTryChooseMetricDrillTarget(DrillDownContext drillDownContext)
		{
			// A cell that mixes a metric with function widgets can't be pivoted as one, so it is
			// refused before a favorite or target is looked at.
			if (drillDownContext.HasFunctionWidgets)
			{
				NotifyOrThrow(drillDownContext.Context, MixedPivotMessage);
				return false;
			}
			var favorite = drillDownContext.Favorite;
			if (favorite != null)
			{
				if (!favorite.IsMetric)
				{
					NotifyOrThrow(drillDownContext.Context, FavoriteKindMismatchMessage);
					return false;
				}
				// Favorites without a MetricId fall back to their TemplateId. For example,
				// MetricId null and TemplateId 12 passes for a widget whose schema id is 12, but
				// gives the mismatch message for schema id 15.
				if ((favorite.MetricId ?? favorite.TemplateId) != WidgetHelpers.SafeSchemaId(drillDownContext.MetricWidget))
				{
					NotifyOrThrow(drillDownContext.Context, FavoriteMetricMismatchMessage);
					return false;
				}
				drillDownContext.ValueAggregator = favorite.ValueAggregator;
				drillDownContext.RowName = favorite.RowName;
				drillDownContext.ValueName = favorite.ValueName;
				// The level is applied after value, aggregator and row, because ApplyMetricTarget
				// only sets the table and level.
				ApplyMetricTarget(drillDownContext, favorite.Target);
				LogHelper.Info($"Getting values from favorites: kind=Metric level={drillDownContext.MetricLevel}");
				return true;
			}

			// The entries are built once and shared by the agent and dialog paths; CurrentIndex
			// preselects the current entry in the dialog.
			var built = BuildMetricPickerEntries(drillDownContext);
			var entries = built.Entries;
			var defaultIndex = built.CurrentIndex;

			if (drillDownContext.Context?.Agent != null)
			{
				// The agent's level selects the metric's source table ('data') or its summary ('summary').
				var level = ResolveAgentMetricLevel(drillDownContext.Context);
				// This throws when rowField is missing, when no entry exists at the level, or when
				// the field isn't drillable there, so the context is untouched on failure.
				var (entry, field) = ResolveMetricPivotEntryAndField(
					entries, level,
					AgentParams.Optional(drillDownContext.Context, "rowField"));
				drillDownContext.RowName = field.Name;
				// A shared value name is used only when every model agrees on it; otherwise the
				// generic drill value column is pivoted. The aggregator comes from the first model
				// and may be null.
				drillDownContext.ValueName = drillDownContext.AllModels.IsSameValueName
					? drillDownContext.AllModels.FirstValueNameOrNull
					: DataProcessingExtensions.Dr_Value;
				drillDownContext.ValueAggregator = drillDownContext.AllModels.FirstValueAggOrNull;
				drillDownContext.ApplyMetricEntry(entry);
				LogHelper.Info($"DrillDownByPivot agent mode: rowField='{field.Name}' kind=Metric level={entry.MetricLevel}");
				return true;
			}

			var dlg = new DrillDownSelector();
			dlg.Context = drillDownContext.Context;
			dlg.ControlObjects = Ctrl;
			dlg.DrillDownContext = drillDownContext;
			dlg.MetricEntries = entries;
			dlg.MetricSelectedIndex = defaultIndex;
			// The dialog fills the context itself; only OK continues the drill.
			return dlg.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window()) == DialogResult.OK;
		}

		// A metric favorite's saved level picks its entry (metrics table or source table).
		private void ApplyMetricTarget(DrillDownContext drillDownContext, string target)
		{
			// The picker list is rebuilt to find the entry for the saved level. If there is none,
			// the level is set directly, and only the Raw level counts as a drill into another
			// table.
			var level = MetricDrillLevel.Normalize(target);
			var entry = BuildMetricPickerEntries(drillDownContext).Entries.FirstOrDefault(e => e.IsMetric && e.MetricLevel == level);
			if (entry != null)
			{
				drillDownContext.ApplyMetricEntry(entry);
				return;
			}
			drillDownContext.MetricLevel = level;
			drillDownContext.IsTemplateDrillDown = level == MetricDrillLevel.Raw;
		}

		// The agent's 'level': 'data' is the metric's source table (raw), 'summary' the metrics
		// table; other values are taken as level names.
		private static string ResolveAgentMetricLevel(ICallContext context)
		{
			var level = AgentParams.Optional(context, "level");
			// Matching ignores case, so "Data" gives Raw and "SUMMARY" gives Metric. Any other
			// value, including null when the parameter is absent, goes through
			// MetricDrillLevel.Normalize.
			if (string.Equals(level, "data", StringComparison.OrdinalIgnoreCase)) return MetricDrillLevel.Raw;
			if (string.Equals(level, "summary", StringComparison.OrdinalIgnoreCase)) return MetricDrillLevel.Metric;
			return MetricDrillLevel.Normalize(level);
		}

		/// <summary>
		/// Resolves a metric pivot drill-down's target in agent mode: the chooser entry for the
		/// requested level plus its row field, pure so it is testable. No entry at the level is an
		/// error; rowField (the field to break down by) is required and must be drillable in the
		/// chosen table.
		/// </summary>
		public static (TemplatePickerEntry entry, TemplateField field) ResolveMetricPivotEntryAndField(
			IReadOnlyList<TemplatePickerEntry> entries, string level, string rowField)
		{
			// The row field is checked first, so a missing parameter is reported even when the
			// level would also fail.
			if (rowField.IsNullOrWhiteSpace())
			{
				throw new AgentRequiredParamException("rowField",
					"drilldown_by_pivot requires 'rowField' (the field to break down by) in agent mode");
			}
			var wanted = MetricDrillLevel.Normalize(level);
			// A null entry list also ends here with no entry, which gives the
			// InvalidOperationException below.
			var entry = entries?.FirstOrDefault(e => e.IsMetric && e.MetricLevel == wanted);
			if (entry == null)
			{
				throw new InvalidOperationException("the metric drill target could not be built");
			}
			// No normalized names are passed, so in metric mode only raw field names can match.
			var field = FindDrillableField(entry.Template, rowField);
			if (field == null)
			{
				throw new AgentRequiredParamException("rowField",
					$"field '{rowField}' not found in '{entry.DisplayName}' (or not drillable)");
			}
			return (entry, field);
		}

		/// <summary>
		/// A visible field of the table named like <paramref name="rowField"/>, raw or normalized,
		/// excluding the built-in headers; or null.
		/// </summary>
		public static TemplateField FindDrillableField(
			TemplateTable table, string rowField,
			IReadOnlyDictionary<string, string> normalizedColumnNames = null)
		{
			// A null table or field list gives null, and the first field in table order that
			// matches wins. Exclusion is tested on the normalized name, or on the raw name when
			// there is no mapping. For example, if "cust_id" maps to "Customer", then a rowField
			// of "customer" matches case-insensitively. If "Customer" is an excluded header,
			// though, the field is skipped even when rowField is "cust_id".
			return table?.Fields?.FirstOrDefault(f =>
			{
				if (f == null || f.IsHidden)
				{
					return false;
				}
				var normalized = f.Name;
				if (normalizedColumnNames != null && normalizedColumnNames.ContainsKey(f.Name))
				{
					normalized = normalizedColumnNames[f.Name];
				}
				if (DrillDownNames.EXCLUDED_HEADER_LIST.Contains(normalized))
				{
					return false;
				}
				return string.Equals(f.Name, rowField, StringComparison.OrdinalIgnoreCase)
				       || string.Equals(normalized, rowField, StringComparison.OrdinalIgnoreCase);
			});
		}

		/// <summary>
		/// Pivot-specific wording for a function drill-down that matched no rows.
		/// </summary>
		protected override string EmptyOperandNote => "No pivot: this operand returned no rows.";

        /// <summary>
        /// Agent mode: target a different table + a row field. <c>targetTemplateId</c> (or
        /// <c>targetTemplateName</c>) selects the table; absent both, the source template is used.
        /// <c>rowField</c> is required and must be one of the target table's field names.
        /// </summary>
		private bool TryBuildPivotContextFromAgentParams(DrillDownContext drillDownContext, TemplateTables allTemplates)
		{
			var context = drillDownContext.Context;
			string rawTargetId = null;
			// TryGet leaves these null when the parameter is absent, and the resolver treats null
			// as "not given".
			AgentParams.TryGet(context, "targetTemplateId", ref rawTargetId);
			string targetName = null;
			AgentParams.TryGet(context, "targetTemplateName", ref targetName);
			// Resolution throws before any context field is written, so a bad parameter leaves the
			// context as it was.
			var (target, match) = ResolvePivotTargetAndField(
				allTemplates,
				AgentParams.Optional(context, "rowField"),
				rawTargetId, targetName, drillDownContext.SelectedTemplateId,
				drillDownContext.NormalizedColumnNames);
			drillDownContext.RowName = match.Name;
			drillDownContext.ValueName = drillDownContext.AllModels.IsSameValueName
				? drillDownContext.AllModels.FirstValueNameOrNull
				: DataProcessingExtensions.Dr_Value;
			drillDownContext.ValueAggregator = drillDownContext.AllModels.FirstValueAggOrNull;
			// Every table but the drilled source is a template drill-down.
			drillDownContext.IsTemplateDrillDown = drillDownContext.SelectedTemplateId != target.Id;
			// This must come after the comparison above. If the two were swapped,
			// IsTemplateDrillDown would always be false.
			drillDownContext.SelectedTemplateId = target.Id;
			drillDownContext.SelectedTemplateName = target.Name;
			LogHelper.Info($"DrillDownByPivot agent mode: rowField='{match.Name}' " +
				$"template='{target.Name}' isTemplateDrill={drillDownContext.IsTemplateDrillDown}");
			return true;
		}

        /// <summary>
        /// Pure resolver exposed for unit tests: picks the target table + matching row field from agent params.
        /// Throws <see cref="AgentRequiredParamException"/> on missing/invalid protocol-required args.
        /// </summary>
        public static (TemplateTable target, TemplateField rowField) ResolvePivotTargetAndField(
	        TemplateTables allTemplates, string rowField, string rawTargetId, string targetName,
	        int sourceTemplateId, IReadOnlyDictionary<string, string> normalizedColumnNames)
        {
	        if (rowField.IsNullOrWhiteSpace())
	        {
		        throw new AgentRequiredParamException("rowField",
			        "drilldown_by_pivot requires 'rowField' (the field to break down by) in agent mode");
	        }

	        TemplateTable target;

	        // The id takes precedence over the name. If both "7" and "Sales" are given, the name
	        // is ignored, and "7x" fails as a non-integer even if the name would have matched.
	        if (!rawTargetId.IsNullOrWhiteSpace())
	        {
		        if (!int.TryParse(rawTargetId, out int targetId))
		        {
			        throw new AgentRequiredParamException("targetTemplateId",
				        $"expected integer, got '{rawTargetId}'");
		        }
		        target = allTemplates.FirstOrDefault(t => t.Id == targetId);
		        if (target == null)
		        {
			        throw new AgentRequiredParamException("targetTemplateId",
				        $"no template with id {targetId}");
		        }
	        }
	        else if (!targetName.IsNullOrWhiteSpace())
	        {
		        // Name lookup ignores case, and if two tables share a name the first one in the
		        // list is used.
		        target = allTemplates.FirstOrDefault(t => string.Equals(t.Name, targetName, StringComparison.OrdinalIgnoreCase));
		        if (target == null)
		        {
			        throw new AgentRequiredParamException("targetTemplateName",
				        $"no template named '{targetName}'");
		        }
	        }
	        else
	        {
		        // No target given: the source template is the target.
		        target = allTemplates.FirstOrDefault(t => t.Id == sourceTemplateId);
		        // A missing source table is reported as an InvalidOperationException rather than a
		        // parameter error, because the caller supplied no table argument.
		        if (target == null)
		        {
			        throw new InvalidOperationException("source template not found for drill-down");
		        }
	        }

	        // The drilled context's column mapping is used even when the target is a different
	        // table, so a field also matches under its mapped name.
	        var match = FindDrillableField(target, rowField, normalizedColumnNames);
	        if (match == null)
	        {
		        throw new AgentRequiredParamException("rowField",
			        $"field '{rowField}' not found in template '{target.Name}' (or not drillable)");
	        }
	        return (target, match);
        }

        protected override bool OnBeforeDataSheetCreated(DrillDownContext drillDownContext)
        {
            LogHelper.Info("DrillDownByPivot->OnBeforeDataSheetCreated");
            // A blank value in the row field stops the run before the data sheet is written. The
            // message names the field.
            if (drillDownContext.AllModels.ContainsEmptyField(drillDownContext.RowName))
            {
                var emptyFieldMessage = string.Format(Ctrl.RM.GetString("DrillDownByBlankValues"), drillDownContext.RowName);
                if (drillDownContext.Context?.Agent != null)
                {
                    throw new InvalidOperationException(emptyFieldMessage);
                }
                Ctrl.Alerts.WarnMessage(emptyFieldMessage);
                return false;
            }
            return true;
        }

		protected override bool OnBeforeOperandTabsCreated(
			DrillDownContext drillDownContext, IReadOnlyList<DrillDownModel> operands)
		{
			// Each operand gets its own pivot, so the row field is checked across all operands
			// before any tab is drawn.
			var models = new DrillDownModels();
			// The operands are wrapped in a DrillDownModels collection so the same blank-field
			// check as the single-sheet path can be reused.
			models.AddRange(operands);
			if (!models.ContainsEmptyField(drillDownContext.RowName))
			{
				return true;
			}
			var emptyFieldMessage = string.Format(Ctrl.RM.GetString("DrillDownByBlankValues"), drillDownContext.RowName);
			if (drillDownContext.Context?.Agent != null)
			{
				throw new InvalidOperationException(emptyFieldMessage);
			}
			Ctrl.Alerts.WarnMessage(emptyFieldMessage);
			return false;
		}

        protected override bool OnAfterDataSheetCreated(DrillDownContext drillDownContext)
        {
            LogHelper.Info("DrillDownByPivot->OnAfterDataSheetCreated");
            try
            {
                var wb = drillDownContext.Context.RunningApp.Document.AsWorkbook();
                // The favorite decides the layout: without one, a pivot is built from the chosen
                // row and value; with one, the saved template pivot is reused.
                if (drillDownContext.Favorite == null)
                {
                    DrawPivotFromUserSelection(wb, drillDownContext);
                }
                else
                {
                    DrawPivotFromFavorites(wb, drillDownContext);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed here, and the hook reports it by returning
                // false.
                ExceptionUtils.LogExceptionError(ex, "OnAfterDataSheetCreated");
            }

            return false;
        }

        private void DrawPivotFromUserSelection(Workbook wb, DrillDownContext drillDownContext)
        {
	        var drilldownSheetPrefix = Ctrl.DrillDownAPI.PivotSheetPrefix;
	        // A new sheet is added with the pivot prefix and a name unique within the workbook.
	        var pivotSheet = wb.AddUniqueSheet(drilldownSheetPrefix, drillDownContext.DrillDownDataSheet);
            _Worksheet drillDownPivotSheet = pivotSheet;
	        LogHelper.Info($"Add pivot table table={drillDownContext.TableNameDataRange}");
	        // The pivot cache reads the named range that holds the drilled rows.
	        var pivotCache = wb.PivotCaches().Create(XlPivotTableSourceType.xlDatabase, drillDownContext.TableNameDataRange);
	        LogHelper.Info("CreatePivotTable");
	        // The pivot starts at A5, leaving the top rows free for the header copied from the
	        // data sheet at the end.
	        var pivotTable = pivotCache.CreatePivotTable(
		        drillDownPivotSheet.Range["A5"],
		        wb.GetUniquePivotTableName(Ctrl.DrillDownAPI.TablePrefix));
	        
	        LogHelper.Info($"DrawPivotFromUserSelection");
	        // There is exactly one row field and one data field; the context's aggregator is
	        // mapped to the matching Excel consolidation function.
	        pivotTable.AddFields(drillDownContext.RowName);
	        pivotTable.AddDataField(pivotTable.PivotFields(drillDownContext.ValueName), 
		        System.Type.Missing, drillDownContext.ValueAggregator.ToConsolidationFunction());
	        
	        // Row 1 of the data sheet is copied onto row 1 of the pivot sheet, so both sheets show
	        // the same header.
	        drillDownContext.DrillDownDataSheet.Range["A1"].EntireRow.Copy(drillDownPivotSheet.Cells[1, 1]);
        }

        private void DrawPivotFromFavorites(Workbook wb, DrillDownContext drillDownContext)
        {
            LogHelper.Info($"DrawPivotFromFavorites: pivotName={drillDownContext.Favorite.TemplatePivotTableName}");
            try
            {
                var activeSheet = drillDownContext.Context.RunningApp.Sh.AsWorksheet();
                // The template sheet is looked up by its saved name. If it is missing, the indexer
                // throws, and the catch below logs and rethrows.
                var templateSheet = (Worksheet)wb.Sheets[drillDownContext.Favorite.TemplateSheetName];
                var drilldownSheetName = wb.Sheets.GetNextSheetName(Ctrl.DrillDownAPI.PivotSheetPrefix, true);
                LogHelper.Info($"CopyWorksheet -> DrawPivotFromFavorites: template is {templateSheet.Name}, index={templateSheet.Index} " +
                               $"new pivot is at sheet={drilldownSheetName}, active sheet={activeSheet.Name}");
	            // The template sheet is cloned next to the active sheet under the next free pivot
	            // sheet name.
	            var drillDownPivotSheet = Ctrl.WorksheetManager.CloneWorksheet(wb, templateSheet, activeSheet, drilldownSheetName);
                PivotTable pivotTable = drillDownPivotSheet.PivotTables(drillDownContext.Favorite.TemplatePivotTableName);
                // A missing pivot only raises a warning and returns normally, so
                // OnAfterDataSheetCreated still returns true with no pivot built.
                if (pivotTable == null)
                {
                    Ctrl.Alerts.WarnMessage($"Can't find a template pivot named {drillDownContext.Favorite.TemplatePivotTableName}", false);
                    return;
                }

                LogHelper.Info($"Setting source source to {drillDownContext.TableNameDataRange} sheet");
                var pivotCache = wb.PivotCaches().Create(XlPivotTableSourceType.xlDatabase, drillDownContext.TableNameDataRange);
                // Swapping the cache keeps the template's saved layout and fields but feeds it the
                // newly drilled rows.
                pivotTable.ChangePivotCache(pivotCache);

                LogHelper.Info($"Selecting new sheet");
                // The cloned sheet is selected before the header is copied, so the user lands on
                // the new pivot.
                drillDownPivotSheet.SafeSelect();

                LogHelper.Info($"Setting the header of the new sheet");
                drillDownContext.DrillDownDataSheet.Range["A1"].EntireRow.Copy(drillDownPivotSheet.Cells[1, 1]);
            }
            catch (Exception ex)
            {
                // Errors here are logged and rethrown, so OnAfterDataSheetCreated returns false.
                ExceptionUtils.LogExceptionError(ex);
                throw;
            }
        }

        // Holds contexts by integer key; it is emptied each time OnTryChangeTargetTemplate runs.
        private Dictionary<int, DrillDownContext> _drillDownContexts = new Dictionary<int, DrillDownContext>();

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Drilldownby_32x32;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("DrillDownByButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            // The task's Result is awaited synchronously, so the enable check blocks until the
            // file and loading check completes.
            return IsValidFileAndNotLoading(context).Result;
        }
    }
}
