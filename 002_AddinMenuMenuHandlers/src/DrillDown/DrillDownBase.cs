using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using AddinMenu.MenuHandlers;
using System;
using DotNetUtils;
using ExcelExtensions;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinAPI.CommonTasks;
using Talvezo.DotNet.WinUtils;
using AddinInterfaces.Models.Errors;
using Talvezo.DotNet.ServerModels;
using AddinInterfaces.Models.Functions;
namespace AddinMenu.MenuHandlers.DrillDown
{
    public abstract partial class DrillDownBase : MenuHandlerBase
    {
        // The failure alert for a metric drill-down. The headline always says no
        // sheet was created, and the reason - when the first failed cell had one -
        // says why, followed by a count of the other cells that failed.
        public static string FailedMetricDrillMessage(DrillDownFailures failures)
        {
            // When cells failed, the reason comes from the first failed cell, and the catalog's
            // INTERNAL_ERROR text fills in when that cell gave none. With no failed cells, the
            // summary text in Shown is used.
            string shown = failures.FailedCells > 0
                ? (failures.FirstCellReason ?? MetricErrorCatalog.Get("INTERNAL_ERROR").Description)
                : failures.Shown;
            var lines = new System.Collections.Generic.List<string> { MetricDrillIncompleteMessage };

            if (!shown.IsNullOrWhiteSpace())
            {
                // When the first failed cell has an address, say where the reason came from.
                lines.Add(failures.FirstCell.IsNullOrWhiteSpace()
                    ? shown
                    : failures.FirstCell + ": " + shown);
            }

            // FailedCells includes the first cell, whose reason is already shown. For example,
            // FailedCells = 3 reports 2 more cells, and 0 or 1 failed cells add no count line.
            int otherFailures = failures.FailedCells - 1;
            if (otherFailures == 1)
            {
                lines.Add(OneMoreCellFailedMessage);
            }
            else if (otherFailures > 1)
            {
                lines.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    MoreCellsFailedMessageFormat, otherFailures));
            }

            // The lines are joined with CRLF, so the alert text breaks lines the Windows way.
            return string.Join("\r\n", lines);
        }

        // The in-table wording for an operand that yielded no rows: the reason the
        // operand reported when it knows one, the generic failure text when it failed
        // without one, and a plain "no records" line otherwise.
        public static System.Collections.Generic.IReadOnlyList<string> EmptyOperandTabLines(
            AddinInterfaces.Models.DrillDownModel operand,
            string noRecordsText,
            string note,
            string genericFailureText = null)
        {
            // The checks run in order of precedence: a reported reason wins over the failed flag,
            // and the flag wins over the note. A null operand falls through to the 'no records'
            // wording.
            if (operand?.OperandFailure != null)
            {
                return new[] { operand.OperandFailure };
            }
            if (operand?.OperandFailed == true)
            {
                // An operand can fail without a reason and with no generic text given. It then
                // reads as plain 'no records'.
                return new[] { genericFailureText ?? noRecordsText };
            }
            if (!note.IsNullOrWhiteSpace())
            {
                return new[] { noRecordsText, note };
            }

            return new[] { noRecordsText };
        }
        // Appended under an operand tab's 'no records' line, when the empty result
        // needs more explanation than the line itself carries. Null keeps the tab to
        // just that line.
        protected virtual string EmptyOperandNote => null;
        // A hook before the operand tabs are created; the base lets every drill-down through.
        protected virtual bool OnBeforeOperandTabsCreated(
            DrillDownContext drillDownContext,
            IReadOnlyList<AddinInterfaces.Models.DrillDownModel> operands)
        {
            return true;
        }

        // The entries a metric drill-down's template picker offers, built from the
        // widget's schema; none when the widget has no schema.
        protected (IReadOnlyList<TemplatePickerEntry> Entries, int CurrentIndex) BuildMetricPickerEntries(
            DrillDownContext drillDownContext)
        {
            var schema = drillDownContext.MetricWidget?.Schema;
            if (schema == null)
            {
                // An index of -1 marks that no entry is current.
                return (new List<TemplatePickerEntry>(), -1);
            }

            return DrillDownTemplatePicker.BuildForMetric(
                schema,
                drillDownContext.MetricSourceTemplate,
                drillDownContext.MetricOperands
                    ?? new List<(AddinInterfaces.Models.WidgetSchema, AddinInterfaces.Models.TemplateTable)>(),
                drillDownContext.MetricLevel);
        }

        // Resolves several tables the cheapest way available: schemas cached from a
        // previous drill-down first, one batched request for what remains.
        private async Task<Dictionary<int, AddinInterfaces.Models.TemplateTable>> ResolveTemplatesAsync(
            AddinInterfaces.Interfaces.ICallContext context,
            List<int> ids)
        {
            var templates = new Dictionary<int, AddinInterfaces.Models.TemplateTable>();
            var missing = new List<int>();
            foreach (var id in ids)
            {
                // Schemas cached by an earlier drill-down are used first, so only the ids not in
                // the cache go to the server.
                var cached = Ctrl.TemplatesAPI.GetSchemaFromCache(id);
                if (cached != null)
                {
                    templates[id] = cached;
                }
                else
                {
                    missing.Add(id);
                }
            }

            // When every id was cached, no request is made.
            if (missing.Count == 0)
            {
                return templates;
            }

            try
            {
                var fetched = await Ctrl.TemplatesAPI.GetSchemas(context, missing).ConfigureAwait(false);
                foreach (var template in fetched.Item1 ?? new AddinInterfaces.Models.TemplateTables())
                {
                    // Null entries and ids that were not asked for are skipped. An id the server
                    // does not return is simply absent from the result, so callers must allow for
                    // missing keys.
                    if (template != null && missing.Contains(template.Id))
                    {
                        templates[template.Id] = template;
                    }
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // The metric still drills down over the tables that did resolve.
                LogHelper.Warn(
                    "DrillDown: the metric's source tables could not be read (" +
                    ex.GetType().Name + ") StackTrace=" + ex.StackTrace);
                LogHelper.Debug($"DrillDown: the metric's source tables could not be read: {ex}");
            }

            return templates;
        }

        // The drill target for one value function: metric drill reads the function's
        // own source table, the template drill the one chosen.
        public static (int Id, bool WholeTemplate) FunctionDrillTarget(
            DrillDownContext drillDownContext, Widget function)
        {
            // A metric drill-down targets the template of the function that
            // produced the cell value.
            if (!drillDownContext.IsMetricDrill)
            {
                // Outside a metric drill, the target is the chosen template, along with whether
                // the whole template is drilled.
                return (drillDownContext.SelectedTemplateId, drillDownContext.IsTemplateDrillDown);
            }

            // A function with no template yields id 0, and a metric drill never targets the whole
            // template.
            return (function.TemplateIdOrZero, false);
        }
        // Checks the metrics a drill-down would use: when any of them cannot be
        // drilled, each such metric gets its card and the drill-down is refused;
        // otherwise the one-metric rule decides.
        protected bool PassesMetricDrillGate(AddinInterfaces.Interfaces.ICallContext context,
            System.Collections.Generic.IEnumerable<Widget> metrics)
        {
            // The metrics are materialised once, because they are read both by the gate and by the
            // one-metric rule.
            var list = metrics.ToList();
            var ineligible = list
                .Select(m => (Metric: m, Verdict: AddinInterfaces.Models.Functions.MetricDrillGate.Evaluate(m)))
                .Where(r => !r.Verdict.Drillable)
                .ToList();
            if (ineligible.Count == 0)
            {
                return PassesOneMetricRule(context, list);
            }

            // Every ineligible metric gets its card; the alert then names the
            // first one's reason.
            foreach (var (metric, verdict) in ineligible)
            {
                // Cards are added for every ineligible metric before the single alert is raised.
                // When the agent path throws, those cards are already in place.
                AddMetricNotDrillableCard(context, metric, verdict);
            }

            // Only the first ineligible metric's name and reason reach the alert.
            NotifyOrThrow(context, MetricStatusCards.NotDrillable(ineligible[0].Metric.SchemaName, ineligible[0].Verdict.Reason),
                isError: false, okButtonCaption: null);
            return false;
        }

        /// <summary>
        /// Puts a "can't be drilled" card for the metric in the errors pane, with the gate's reason.
        /// </summary>
        private void AddMetricNotDrillableCard(AddinInterfaces.Interfaces.ICallContext context, Widget metric,
            AddinInterfaces.Models.Functions.MetricDrillGate.Verdict verdict)
        {
            Ctrl.DataErrorsAPI.Add(new AddinInterfaces.Models.Errors.DataError(AddinInterfaces.Models.Errors.DataErrorType.MetricNotDrillable,
                context.FilePath, metric.SafeSchemaId().ToString(), null, null, verdict.Reason)
            {
                Subject = metric.SchemaName,
                Resolver = Ctrl.DataErrorsTester.GetByName("MetricNotDrillable")
            });
        }

        // A metric cell of the selection that gives nothing to drill: its build failed or gave no
        // query. The reason is the build's own text, else the cell's error (its card already
        // stands in the errors pane), else the catalog's internal error. Null when it can be drilled.
        protected MetricDrillCellFailure FailureOfMetricCell(AddinInterfaces.Interfaces.ICallContext context, Widget widget,
            string cellName, bool built, IReadOnlyCollection<string> queryKeys, string customError, bool cellShowsError)
        {
            if (built && queryKeys != null && queryKeys.Count > 0)
            {
                return null;
            }

            LogHelper.Info($"DrillDown: metric cell {cellName} of {widget.SafeSchemaName()} not drillable (built={built}, shows error={cellShowsError})");
            if (!customError.IsNullOrWhiteSpace())
            {
                return new MetricDrillCellFailure(null, customError, cellShowsError);
            }

            return cellShowsError
                ? new MetricDrillCellFailure(null, Ctrl.RM.GetString("RefreshDrillDownMessage"), true)
                : new MetricDrillCellFailure("INTERNAL_ERROR", MetricErrorCatalog.Get("INTERNAL_ERROR").Description);
        }

        // The failed cell's drill entry in the errors pane, unless the cell's own entry shows it.
        protected void AddMetricCellFailureEntry(AddinInterfaces.Interfaces.ICallContext context, Widget widget,
            string sheet, string address, MetricDrillCellFailure failure)
        {
            if (failure == null || failure.ShownByCellEntry)
            {
                return;
            }

            Ctrl.DataErrorsAPI.Add(new DataError(DataErrorType.DrillDown, context.FilePath, widget.SafeIdName(), sheet, address, failure.Reason)
            {
                Subject = widget.SchemaName
            });
        }

        // Removes the drill entries an earlier drill-down left on these cells.
        protected void ClearCellDrillEntries(AddinInterfaces.Interfaces.ICallContext context, IEnumerable<(string Sheet, string Address)> cells)
        {
            var wanted = new HashSet<string>(cells.Select(c => c.Sheet + "!" + c.Address), StringComparer.OrdinalIgnoreCase);
            var tickets = Ctrl.DataErrorsAPI.Get(context.FilePath)?.GetErrorsList()
                .Where(e => e.DataErrorType == DataErrorType.DrillDown && wanted.Contains(e.Sheet + "!" + e.Address))
                .Select(e => e.TicketId)
                .ToList();
            if (tickets?.Count > 0)
            {
                Ctrl.DataErrorsAPI.ClearForIds(context.FilePath, tickets);
            }
        }

        // No widget stands under the selection: a cell calling a metric function means its metric
        // is not loaded, and the user is told to refresh it; any other cell has nothing to drill.
        protected void ReportMetricCellNotDrillable(AddinInterfaces.Interfaces.ICallContext context, string formula)
        {
            var callsMetric = formula.FunctionLookupMatches(@"[A-Za-z_][A-Za-z0-9_.]*\s*\(")
                .Any(m => AddinInterfaces.Models.Functions.MetricFunctions.IsMetricFunction(m.Value));
            if (callsMetric)
            {
                NotifyOrThrow(context, UnloadedMetricCallsMessage);
            }
        }

        // A drill-down shows one metric. "Distinct schema ids" - not widget
        // instances - because one metric used in two columns is one metric.
        private bool PassesOneMetricRule(
            AddinInterfaces.Interfaces.ICallContext context,
            System.Collections.Generic.IReadOnlyCollection<Widget> metrics)
        {
            // For example, two widgets with the same schema id count as 1 and pass. An empty
            // selection counts as 0 and passes too.
            var metricCount = metrics.Select(m => WidgetHelpers.SafeSchemaId(m)).Distinct().Count();
            if (metricCount <= 1)
            {
                return true;
            }

            LogHelper.Info(
                $"DrillDown refused: {metricCount} metrics in one selection");

            NotifyOrThrow(context, MultipleMetricsMessage, isError: false, okButtonCaption: null);
            return false;
        }

        // The metric drill's query-field header: one dimension per field sent,
        // with the field's values joined.
        public static DrillDownDimensions MetricQueryHeader(
            AddinInterfaces.Models.Functions.FunctionDataQuery query, long drillId)
        {
            var header = new DrillDownDimensions();
            // With no fields, the header stays empty rather than failing. When fields exist, only
            // FieldsToSend become dimensions.
            if (query?.Fields == null)
            {
                return header;
            }

            foreach (var field in query.FieldsToSend)
            {
                header.Add(new DrillDownDimension
                {
                    Name = field.Name,
                    Type = DrillDownHeaderText.MetricFieldType(field.Name),
                    Value = string.Join(", ", (field.Values ?? new HashSet<object>())
                        .Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))),
                    DrillId = drillId,
                });
            }

            return header;
        }

        protected virtual BuildDrillDownParams CreateBuildDrillDownParams(
            AddinInterfaces.Models.Widgets.Widget widget,
            Microsoft.Office.Interop.Excel.Range cell)
        {
            var ddp = new BuildDrillDownParams(widget, Ctrl.Functions);
            ddp.Cells = new List<Microsoft.Office.Interop.Excel.Range> { cell };
            return ddp;
        }

        protected virtual bool OnTryChangeTargetTemplate(DrillDownContext drillDownContext)
        {
            // Only a metric drill-down is asked to choose its target here.
            return !drillDownContext.IsMetricDrill
                || OnTryChooseMetricDrillTarget(drillDownContext);
        }

        // A metric drill-down's choice of target; the base keeps the metric's own level.
        protected virtual bool OnTryChooseMetricDrillTarget(DrillDownContext drillDownContext)
        {
            return true;
        }

        protected virtual bool OnBeforeDataSheetCreated(DrillDownContext drillDownContext)
        {
            return true;
        }

        protected virtual bool OnAfterDataSheetCreated(DrillDownContext drillDownContext)
        {
            return true;
        }

        protected void NotifyOrThrow(AddinInterfaces.Interfaces.ICallContext context, string message, bool isError = false, string okButtonCaption = null)
        {
            if (context?.Agent != null)
            {
                // When an agent drives the call, the message is raised as an exception instead of
                // shown, and isError and okButtonCaption are not used.
                throw new InvalidOperationException(message);
            }

            if (isError)
            {
                Ctrl.Alerts.ErrorMessage(message);
            }
            else if (okButtonCaption != null)
            {
                Ctrl.Alerts.WarnMessage(message, okButtonCaption: okButtonCaption);
            }
            else
            {
                Ctrl.Alerts.WarnMessage(message);
            }
        }

        protected virtual async Task RenderData(
            AddinInterfaces.Interfaces.ICallContext context,
            Workbook wb,
            DrillDownContext drillDownContext,
            DrillDownModel mergedModel,
            int originalTemplateId,
            DrillDownDimensions allDimensions,
            string sheetBaseName = null)
        {
            // This yields before the workbook is touched. Without ConfigureAwait(false), the rest
            // resumes on the captured context, so on a Windows Forms thread the Excel calls stay
            // on the UI thread.
            await Task.Delay(1);
            if (!OnBeforeDataSheetCreated(drillDownContext))
            {
                LogHelper.Info("User cancelled drill down or returned false");
                return;
            }

            // The sheet must exist before the header and metadata are written to it. The two rows
            // above the table are left to them, which is why the table starts at row 3.
            drillDownContext.DrillDownDataSheet = wb.AddUniqueSheet(sheetBaseName ?? _drillDownPrefix, (_Worksheet)wb.ActiveSheet, true);
            CreateSheetsHeader(mergedModel, drillDownContext);
            BuildDrillDownMetaData(context, originalTemplateId, drillDownContext, mergedModel, allDimensions);
            // colEmptyToHide counts extra columns placed past the data's own columns. The table
            // range below is widened to take them in.
            var colEmptyToHide = FillEmptyFields(drillDownContext, 3, mergedModel.DT.Columns.Count, mergedModel);

            // Row 3 is the header, followed by one row per data row. For example, 10 rows, 4
            // columns and 2 extra give A3:F13.
            Microsoft.Office.Interop.Excel.Range cell = drillDownContext.DrillDownDataSheet.Range[drillDownContext.DrillDownDataSheet.Cells[3, 1], drillDownContext.DrillDownDataSheet.Cells[3 + mergedModel.DT.Rows.Count, mergedModel.DT.Columns.Count + colEmptyToHide]];
            var headerCells = drillDownContext.DrillDownDataSheet.Range[drillDownContext.DrillDownDataSheet.Cells[3, 1], drillDownContext.DrillDownDataSheet.Cells[3, mergedModel.DT.Columns.Count + colEmptyToHide]];
            headerCells.Interior.Color = _drColor;
            headerCells.Font.Color = _colorWhite;
            // xlYes makes Excel treat row 3 as the table's header row.
            var listObject = drillDownContext.DrillDownDataSheet.ListObjects.Add(Microsoft.Office.Interop.Excel.XlListObjectSourceType.xlSrcRange, cell, Type.Missing, Microsoft.Office.Interop.Excel.XlYesNoGuess.xlYes, Type.Missing);
            LogHelper.Info("Table name is " + listObject.Name + ", range=" + listObject.DataBodyRange.TryGetAddress());

            listObject.TableStyle = "TableStyleMedium6";
            cell.EntireColumn.AutoFit();
            cell.EntireColumn.WrapText = false;
            // The table's name is kept on the context so later steps can find the data range.
            drillDownContext.TableNameDataRange = listObject.Name;

            try
            {
                // Hiding is best effort. A failure is logged and the sheet is still finished and
                // formatted.
                if (colEmptyToHide > 0)
                {
                    Microsoft.Office.Interop.Excel.Range hideCellRange = drillDownContext.DrillDownDataSheet.Range[drillDownContext.DrillDownDataSheet.Cells[3, mergedModel.DT.Columns.Count + 1], drillDownContext.DrillDownDataSheet.Cells[3, mergedModel.DT.Columns.Count + 1 + colEmptyToHide]];
                    LogHelper.Info("Trying to hide following columns " + hideCellRange.TryGetAddress());
                    hideCellRange.EntireColumn.Hidden = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "Try to hide empty fields.");
            }

            // The hook runs before formatting, and its return value does not stop formatting.
            OnAfterDataSheetCreated(drillDownContext);
            ApplyFormatting(listObject, mergedModel);
        }

        // The base name of every drill-down sheet; operand tabs add the operand's name to it.
        protected const string _drillDownPrefix = "Drill Down";
        protected static readonly Random _random = new Random();
        // Header row of the drill-down table: white text on the add-in's blue.
        protected static readonly int _drColor = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(99, 142, 198));
        protected static readonly int _colorWhite = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);

        // Headings shown for the columns RenameAndOrderColumns puts first; other columns keep
        // their own names. ApplyFormatting reads the map back to find each field's format.
        protected static readonly Dictionary<string, string> _nameToDisplayName = new Dictionary<string, string>
        {
            { "drFileLink", "File" },
            { "value", "Value" },
            { "VT_File Status", "File Status" },
        };
        protected static readonly Dictionary<string, string> _displayNameToName =
            _nameToDisplayName.ToDictionary(p => p.Value, p => p.Key);

        public const string MetricDrillIncompleteMessage = "The drill-down was not created: no sheet was added.";
        public const string OneMoreCellFailedMessage = "1 more cell also failed.";
        public const string MoreCellsFailedMessageFormat = "{0} more cells also failed.";
        public const string MultipleMetricsMessage = "A drill-down shows one metric. Select cells of a single metric and drill again.";
        public const string UnloadedMetricCallsMessage = "Some selected metric cells are not loaded yet. Refresh them, then drill down again.";
        public const string AgentNeedsFileMessage = "This drill-down is too large for a sheet and can only be downloaded as a file.";

        // Metric cells in the selection are drilled along with function cells.
        protected virtual bool IncludeMetricsInDrill => true;

        // A result that only a downloaded file can hold cannot go back to an agent.
        protected void ThrowIfAgentNeedsFile(AddinInterfaces.Interfaces.ICallContext context)
        {
            if (context?.Agent != null)
            {
                throw new InvalidOperationException(AgentNeedsFileMessage);
            }
        }

        // Metric calls the selection names but that are not loaded cannot be drilled: the user is
        // told to refresh them and the drill-down stops.
        protected bool RefusesUnloadedMetricCalls(AddinInterfaces.Interfaces.ICallContext context, IEnumerable<UnloadedMetricCall> unloaded)
        {
            var calls = unloaded?.ToList() ?? new List<UnloadedMetricCall>();
            if (calls.Count == 0)
            {
                return false;
            }

            LogHelper.Info($"DrillDown refused: {calls.Count} unloaded metric calls, first {calls[0].Sheet}!{calls[0].Address}");
            NotifyOrThrow(context, UnloadedMetricCallsMessage);
            return true;
        }

        // A cell that shows an Excel error (#N/A, #VALUE! ...) holds no value to drill.
        protected static bool CellShowsError(Microsoft.Office.Interop.Excel.Range cell)
        {
            var text = cell?.Text as string;
            return !text.IsNullOrWhiteSpace() && text.StartsWith("#");
        }

        // The text recorded for a failed fetch: the server's message when it gave one, else the
        // generic retrieval error.
        protected string FailureTextFor(MultiParamResultHttp result, WidgetKind kind)
        {
            if (result?.HttpCode == System.Net.HttpStatusCode.MethodNotAllowed)
            {
                return Ctrl.RM.GetString("DrillDownNoPermissionMessage");
            }

            var message = result?.ErrorMsgHttp;
            return !message.IsNullOrWhiteSpace() ? message : Ctrl.RM.GetString("DataRetrievalError");
        }

        // The reason a metric fetch failed, for the failure alert.
        protected static string MetricFailureReason(MultiParamResultHttp result)
        {
            var message = result?.ErrorMsgHttp;
            return !message.IsNullOrWhiteSpace() ? message : MetricErrorCatalog.Get("INTERNAL_ERROR").Description;
        }

        // Operand tabs of the same name, fetched for different cells, become one tab.
        protected List<DrillDownModel> MergeOperandTabs(DrillDownModels tabs)
        {
            return tabs
                .GroupBy(m => m.TabName)
                .Select(g =>
                {
                    var group = new DrillDownModels();
                    group.AddRange(g);
                    return CreateMergedModel(group);
                })
                .ToList();
        }

        // The base name when the workbook has no such sheet, else the first free "name (n)".
        protected static string GetUniqueSheetName(Sheets sheets, string baseName)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var sheet in sheets)
            {
                names.Add(((_Worksheet)sheet).Name);
            }

            var name = baseName;
            for (var i = 2; names.Contains(name); i++)
            {
                name = $"{baseName} ({i})";
            }

            return name;
        }

    }
    }
