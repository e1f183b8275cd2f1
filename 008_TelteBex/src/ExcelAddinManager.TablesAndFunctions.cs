/*
 * Runs one full refresh of a workbook's data-bound content in a fixed order: reports, budgets,
 * dynamic ranges, tables, then functions. After that come optional AI query processing, zero
 * suppression with a refetch for function widgets whose demand was captured beforehand, and a
 * highlight refresh. Calculation is held in manual mode while the first four kinds refresh and is
 * switched back to automatic before functions refresh. After each awaited stage the code returns
 * to the UI synchronization context and checks ShouldEnd, so a stop request takes effect between
 * stages. A finally block restores any forced full-calculation setting and the previously active
 * sheet, finalizes the refresh, and logs and reports performance and telemetry whatever the
 * outcome.
 */
using TelteBex.DynamicTables;
using AddinExcelMenu;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Performance;
using AddinManagers;
using AddinManagers.Notifications;
using Talvezo.DotNet.Infra;
using Talvezo.DotNet.Models;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.WinUtils;
using Microsoft.Extensions.Logging;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Forms;
using ExcelExtensions;
using ExcelExtensions.FeatureFlags;
using DotNetUtils.Interfaces;

namespace TelteBex
{
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {
        /// <summary>
        /// Returns true only when every stage completes. Returns false when ShouldEnd stops the run
        /// or an exception is caught; a caught exception is logged and not rethrown.
        /// </summary>
        public override async Task<bool> RefreshTablesAndFunctions(ICallContext context, AnalyticsData analytics = null)
        {
            if (analytics != null)
                ControlObjects.API.SendTrackAnalytics(analytics, context.Cts.Token);

            // When payload saving is requested, the payload directory is emptied first, so the
            // performance.json written at the end is not mixed with files from earlier runs.
            if (context.CallParams.SaveDataPayload)
                FilesUtils.DeleteFilesFromDir(ControlObjects.AppContext.PayloadDir);

            // These live outside the try because the finally block reads them; each stays null if
            // the run fails before it is set.
            string previousActiveSheet = null;
            bool? forceFullCalcSettingsOverride = null;
            RefreshPerformanceSummary sw = null;

            var success = false;
            Exception exception = null;
            try
            {
                var performanceManager = ControlObjects.PerformanceManager;
                sw = performanceManager.RefreshStarted(context);
                sw.CalculationModeSwitches.Start();
                previousActiveSheet = ActiveWorksheet?.Name;
                // Dr functions read cached values while the other kinds refresh; the flag is
                // turned off only after the tables stage has finished.
                CachedSettingsManager.SetIsUsingCachedValuesForDrFunctions(context.FilePath, true);
                ControlObjects.WP.BeginRefresh(context);
                // Manual mode keeps Excel from recalculating while reports, budgets, ranges and
                // tables write data; the last refresh summary is passed along when one exists.
                ControlObjects.CalculationModeSwitcher.SwitchToManualMode(
                    context,
                    performanceManager?.GetLastSummary(context)?.Refresh,
                    "ExcelAddinManager.RefreshTablesAndFunctions",
                    true);
                
                //refresh reports
                LogHelper.Info("Start refresh reports");
                sw.ReportsRefreshSummary.Start();
                await ControlObjects.ReportsManager.RefreshReports(context, false).ConfigureAwait(false);
                sw.ReportsRefreshSummary.Stop();
                // ConfigureAwait(false) lets the stage resume off the UI thread, so this await
                // returns to the UI context before Excel objects are touched again. Every later
                // stage repeats this pattern.
                await ControlObjects.UI.SynchronizationContext;
                // An early return still runs the finally block, so cleanup, telemetry and the
                // ended event happen, and the caller gets false.
                if (ShouldEnd(context))
                    return false;
                LogHelper.Info("End refresh reports");

                //refresh budgets
                LogHelper.Info("Start refresh budgets");
                sw.BudgetsRefreshSummary.Start();
                await ControlObjects.BudgetsManager.RefreshBudgets(context, false).ConfigureAwait(false);
                sw.BudgetsRefreshSummary.Stop();
                await ControlObjects.UI.SynchronizationContext;
                if (ShouldEnd(context))
                    return false;
                LogHelper.Info("End refresh budgets");

                // refresh dynamic ranges
                LogHelper.Info("Start refresh dynamic ranges");

                ControlObjects.DynamicRangesAPI.DeleteCache();
                sw.DynamicRangesRefreshSummary.Start();
                await ControlObjects.DynamicRangesData.RefreshData(context).ConfigureAwait(false);
                sw.DynamicRangesRefreshSummary.Stop();
                await ControlObjects.UI.SynchronizationContext;
                if (ShouldEnd(context))
                    return false;
                LogHelper.Info("End refresh dynamic ranges");

                // refresh tables
                LogHelper.Info("Start refresh tables");
                sw.ExTablesRefreshSummary.Start();
                await ControlObjects.TablesData.RefreshData(context).ConfigureAwait(false);
                sw.ExTablesRefreshSummary.Stop();
                await ControlObjects.UI.SynchronizationContext;
                if (ShouldEnd(context))
                    return false;
                LogHelper.Info("End refresh tables");

                // Tables now hold fresh data, so Dr functions stop using cached values before
                // automatic calculation resumes.
                CachedSettingsManager.SetIsUsingCachedValuesForDrFunctions(context.FilePath, false);

                if (ControlObjects.AppContext.ConfigSettings.HasFeatureFlag("addin_force_full_calculation"))
                {
                    // The result is stored so the finally block can hand it back to
                    // TryRestoreForceFullCalculation. When the feature flag is off, nothing is
                    // stored and nothing is restored.
                    forceFullCalcSettingsOverride = context.RunningApp.Document.AsWorkbook().TryForceFullCalculation();
                }

                // Unlike the earlier stages, the function stage runs with calculation back in
                // automatic mode.
                ControlObjects.CalculationModeSwitcher.SwitchToAutomaticMode(
                    context,
                    performanceManager?.GetLastSummary(context)?.Refresh,
                    "ExcelAddinManager.RefreshTablesAndFunctions");

                // refresh functions
                LogHelper.Info("Start refresh functions");
                sw.FunctionRefreshSummary.Start();
                await ControlObjects.FunctionsData.RefreshData(context).ConfigureAwait(false);
                sw.FunctionRefreshSummary.Stop();
                await ControlObjects.UI.SynchronizationContext;
                if (ShouldEnd(context))
                    return false;
                LogHelper.Info("End refresh functions");

                if (ControlObjects.AppContext.ConfigSettings.HasFeatureFlag("addin_ai_features"))
                {
                    // Queries are cleared and a recalculation is forced before counting.
                    // Processing, the status label and a second recalculation happen only when the
                    // count is above zero. With zero queries, nothing else runs for that kind.
                    // Forecast queries follow the same sequence below.
                    _aiQueryProcessor.ClearAIQueries(context);
                    _aiQueryProcessor.ForceAIRecalc(context);
                    var aiQueryCount = _aiQueryProcessor.GetAIQueryCount(context);
                    if (aiQueryCount > 0)
                    {
                        context.UI.SetLabelText("AI is thinking...");
                        LogHelper.Info($"Start processing {aiQueryCount} AI queries");
                        await _aiQueryProcessor.ProcessAIQueriesAsync(context).ConfigureAwait(false);
                        await ControlObjects.UI.SynchronizationContext;
                        LogHelper.Info("End processing AI queries");
                        _aiQueryProcessor.ForceAIRecalc(context);
                    }

                    _aiQueryProcessor.ClearAIForecastQueries(context);
                    _aiQueryProcessor.ForceAIForecastRecalc(context);
                    var aiForecastQueryCount = _aiQueryProcessor.GetAIForecastQueryCount(context);
                    if (aiForecastQueryCount > 0)
                    {
                        context.UI.SetLabelText("AI forecasting...");
                        LogHelper.Info($"Start processing {aiForecastQueryCount} AI forecast queries");
                        await _aiQueryProcessor.ProcessForecastQueriesAsync(context).ConfigureAwait(false);
                        await ControlObjects.UI.SynchronizationContext;
                        LogHelper.Info("End processing AI forecast queries");
                        _aiQueryProcessor.ForceAIForecastRecalc(context);
                    }
                }

                // The function widgets and their missing demand are captured before zero
                // suppression runs. This lets RunAsync refetch against the state that existed
                // before suppression changed it.
                var supEligibleFuncWidgets = ControlObjects.WP.Widgets.For(context)
                    .GetFunctionWidgetsByFileName(
                        context.RunningApp.File,
                        MetricFeatureFlags.IsExcelFunctionsEnabled);
                var supEligibleDemandCells = ZeroSuppressionRefetch.CaptureMissingDemand(supEligibleFuncWidgets);

                await ControlObjects.DynamicRangesData.SuppressZeros(context).ConfigureAwait(false);
                await ControlObjects.UI.SynchronizationContext;
                if (ShouldEnd(context))
                    return false;

                // The refetch runs only after SuppressZeros has finished and ShouldEnd has been
                // checked again.
                await ZeroSuppressionRefetch.RunAsync(
                        context,
                        supEligibleFuncWidgets,
                        ControlObjects.FunctionsData,
                        supEligibleDemandCells)
                    .ConfigureAwait(false);
                await ControlObjects.UI.SynchronizationContext;
                if (ShouldEnd(context))
                    return false;

                // This timer spans everything from the first mode switch through zero suppression;
                // the highlight refresh is not included.
                sw.CalculationModeSwitches.Stop();
                await ControlObjects.HighlightObjectsManager.RefreshHighlights(context);
                await ControlObjects.UI.SynchronizationContext;

                // success is set just before returning, so the telemetry in finally reports true
                // only for a fully completed run.
                success = true;
                return true;
            }
            catch (Exception e)
            {
                // The exception is kept for ReportRefreshTelemetry; execution then falls through
                // to the final return false.
                exception = e;
                e.LogExceptionError("RefreshTablesAndFunctions");
            }
            finally
            {
                // A restore happens only when the force-full-calculation path actually ran and
                // stored a prior setting.
                if (forceFullCalcSettingsOverride.HasValue)
                {
                    context.RunningApp.Document.AsWorkbook().TryRestoreForceFullCalculation(forceFullCalcSettingsOverride.Value);
                }

                // If a stage switched the active sheet, the sheet that was active at the start is
                // reactivated. A sheet that can no longer be found is skipped by the null check.
                if (!string.IsNullOrWhiteSpace(previousActiveSheet) &&
                    previousActiveSheet != ActiveWorksheet?.Name)
                {
                    var sheetToRestore = ActiveWorkBook.GetSheet(previousActiveSheet);
                    sheetToRestore?.SafeActivate();
                }

                FinalizeRefresh(context);
                // sw is null if the run failed before RefreshStarted returned, so it is stopped
                // conditionally.
                sw?.Stop();
                ReportRefreshTelemetry(sw, success, exception, context);
                // performance starts empty, so if serialization fails, an empty performance.json
                // is still written when payload saving is on.
                var performance = "";
                try
                {
                    performance =
                        sw.Serialize(indent: true);
                    LogHelper.Info("Refresh Performance Summary:\n" + performance);
                }
                catch (Exception e)
                {
                    e.LogExceptionError("RefreshTablesAndFunctions - writing refresh performance summary to log");
                }

                if (context.CallParams.SaveDataPayload)
                {
                    System.IO.File.WriteAllText(Path.Combine(ControlObjects.AppContext.PayloadDir, "performance.json"), performance);
                }

                // Raised last, after all cleanup, whether the run succeeded, stopped early or
                // failed.
                RaiseRefreshEnded(context);
            }

            // Reached only after an exception has been caught; every successful or early-ended
            // path returns inside the try.
            return false;
        }

    }
}
