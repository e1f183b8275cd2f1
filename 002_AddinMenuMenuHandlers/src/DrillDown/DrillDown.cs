/*
 * Fetches drill-down data for widgets and metrics, and downloads a generated drill-down report as
 * CSV. Widget drill-downs pick one of four backend calls, depending on the widget's formula/table
 * config, the target template and a feature flag. Metric drill-downs always go through the
 * functions API. Each data method merges the global filters for the widget's file and template
 * before calling out. The backend calls return (model, result) tuples, which these methods reorder
 * as (result, model) for callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.WinUtils;
using Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.DrillDown
{
    public abstract partial class DrillDownBase : MenuHandlerBase
    {
        /// <summary>
        /// Returns (result, model); both are null when the schema has no values, so callers must
        /// check Item1/Item2 rather than the tuple itself.
        /// </summary>
        private async Task<Tuple<MultiParamResultHttp, DrillDownModel>> GetWidgetDrillDownData(ICallContext context, Widget widget, List<DrillDownDimensions> paramsForDrillDown, int targetTemplateId, bool isTemplateDrillDown, AnalyticsData analytics)
        {
            if (widget.Schema.Values.IsNullOrEmpty())
                return new Tuple<MultiParamResultHttp, DrillDownModel>(null, null);

            LogHelper.Info(
                $"DrillDown target: source={widget.TemplateIdOrZero} target={targetTemplateId} " +
                $"isTemplateDrill={isTemplateDrillDown} kind={widget.Kind}");

            // Only the first or selected value is drilled, even if the schema has several.
            var val = widget.Schema.Values.FirstOrSelectedValue();
            var globalFilters = Ctrl.WP.GetMergedGlobalFilters(widget.FilePath, widget.TemplateIdOrZero);

            // The flag applies only to new-formula widgets, so a new-table widget that is not a
            // template drill always takes the non-paginated function path.
            var enableDrilldownV3 = Ctrl.AddinManager.HasFeatureFlag("enable_drilldown_v3") && widget.Config.IsNewFormula();

            if (widget.Config.IsNewFormula() || widget.Config.IsNewTable())
            {
                // Template-source (raw) drill.
                if (targetTemplateId > 0 && isTemplateDrillDown)
                {
                    // A template drill needs both a positive target id and isTemplateDrillDown;
                    // with targetTemplateId 0 the widget falls through to the function calls.
                    var templateResult = await Ctrl.TemplatesAPI.GetTemplateDrillDownData(
                        context, targetTemplateId, val,
                        widget.CustomWidgetFilters, globalFilters, paramsForDrillDown, analytics).ConfigureAwait(false);
                    var templateModel = templateResult.Item1;
                    return new Tuple<MultiParamResultHttp, DrillDownModel>(templateResult.Item2, templateModel);
                }

                if (enableDrilldownV3)
                {
                    var functionResult = await Ctrl.WP.FunctionsAPI.GetFunctionDrillDownDataWithPagination(
                        context, widget, val,
                        widget.CustomWidgetFilters, globalFilters, paramsForDrillDown, analytics).ConfigureAwait(false);
                    var functionModel = functionResult.Item1;
                    return new Tuple<MultiParamResultHttp, DrillDownModel>(functionResult.Item2, functionModel);
                }
                else
                {
                    var functionResult = await Ctrl.WP.FunctionsAPI.GetFunctionDrillDownData(
                        context, widget, val,
                        widget.CustomWidgetFilters, globalFilters, paramsForDrillDown, analytics).ConfigureAwait(false);
                    var functionModel = functionResult.Item1;
                    return new Tuple<MultiParamResultHttp, DrillDownModel>(functionResult.Item2, functionModel);
                }

            }

            // Legacy widgets send one flat DrillDownDimensions built from every entry of
            // paramsForDrillDown, not the per-level list the newer APIs receive.
            var result = await Ctrl.API.GetWidgetDrillDownData(context, widget.Schema.Id, widget.TemplateIdOrZero,
                    val, widget.CustomWidgetFilters, globalFilters,
                    new DrillDownDimensions(paramsForDrillDown.SelectMany(x => x)), analytics)
                .ConfigureAwait(false);
            var drillDownModel = result.Item1;
            return new Tuple<MultiParamResultHttp, DrillDownModel>(result.Item2, drillDownModel);
        }

        private async Task<(MultiParamResultHttp responseToUser, List<DrillDownModel> flatDown)> GetMetricDrillDownModel(
            ICallContext context, DrillDownDataWidget widgetData, DrillDownContext drillDownContext, AnalyticsData analytics)
        {
            var widget = widgetData.Widget;
            // The normalized level drives the request, and a level of "raw" is what the log
            // reports as a template drill.
            var level = MetricDrillLevel.Normalize(drillDownContext.MetricLevel);
            LogHelper.Info(
                $"DrillDown target: source={WidgetHelpers.SafeSchemaId(widget)} target={drillDownContext.SelectedTemplateId} " +
                $"isTemplateDrill={level == "raw"} kind={widget.Kind} level={level}");
            var globalFilters = Ctrl.WP.GetMergedGlobalFilters(widget.FilePath, widget.TemplateIdOrZero);
            // This stays null when MetricOperands is null; otherwise operands with a null schema
            // are dropped.
            var operandSchemas = drillDownContext.MetricOperands?.Select(o => o.Item1).Where(s => s != null).ToList();
            var result = await Ctrl.WP.FunctionsAPI.GetMetricDrillDownData(
                context, widget, level, widgetData.MetricQuery, globalFilters, analytics, operandSchemas).ConfigureAwait(false);
            return (result.Item2, result.Item1);
        }

        /// <summary>
        /// Downloads a generated drill down CSV and hands it to HandleDrillDownFileDownloadedResult.
        /// </summary>
        protected async Task<(DownloadedFileData, MultiParamResultHttp)> GetDownloadedDrillDownCsv(
            ICallContext context, DrillDownReportData reportData, string fileName = null)
        {
            try
            {
                LogHelper.Info($"DrillDown -> Downloading CSV started for reportId = {reportData.ReportId}");
                // Any running UI operation is ended first, so the cancellable download operation
                // built on context.Cts replaces it.
                Ctrl.UI.EndOperation();
                await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("DownloadAsCsv")).ConfigureAwait(false);
                // Execution resumes on the UI context after the awaits above, which ran with
                // ConfigureAwait(false).
                await Ctrl.UI.SynchronizationContext;

                // A null, empty or whitespace name falls back to "Drill Down.csv" in the user's
                // download folder, run through NextAvailableFilename.
                if (fileName.IsNullOrWhiteSpace())
                {
                    var defaultFileName = Path.Combine(DirectoryUtils.GetUserDownloadFolder(), "Drill Down.csv");
                    fileName = DirectoryUtils.NextAvailableFilename(defaultFileName);
                }

                var response = await Ctrl.API
                    .GetDrillDownCsv(fileName, reportData.ReportId, context.Cts.Token)
                    .ConfigureAwait(false);
                // The result handler runs on the UI context because the download continuation may
                // resume on a pool thread.
                await Ctrl.UI.SynchronizationContext;

                HandleDrillDownFileDownloadedResult(context, response.Item1, response.Item2);

                return response;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("DrillDown -> Error downloading CSV");
                // Every exception, including cancellation through context.Cts, ends up here. The
                // handler is not called, and the caller gets null file data with a failed result.
                return (null, MultiParamResultHttp.Create(false, null, 0, null, null, null));
            }
        }

    }
}
