/*
 * Runs the agent command that adds a workbook metric by id. It reads metricId and registerOnly,
 * refuses to start while the add-in is busy, and wraps the rest in a UI operation. The functions
 * data layer adds or updates the metric. On success, a formula is built from the returned token
 * and written at the cell found from the current selection, then the workbook is refreshed. Either
 * way an anonymous result goes to context.Agent.Result, with refusals mapped to fixed codes by
 * RefusalCode.
 */
using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.AgentChannels.Models;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using System;
using System.Drawing;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Agent command adding one workbook metric by its Platform metric id.
    /// Params: metricId (int), registerOnly (bool, default false).
    /// Writes the metric formula next to the selected cell and refreshes; registerOnly registers only. The result carries a
    /// dr_metric_ref source for follow-up cell authoring.
    /// </summary>
    [MenuHandler(Names = new[] { "agent.add_metric_by_id" })]
    public class AddMetricByIdCommand : MenuHandlerBase
    {
        public override Bitmap GetBitmap(ICallContext context) => null;

        public override string GetLabel(ICallContext context) => "agent.add_metric_by_id";

        public override async Task Do(ICallContext context)
        {
            int metricId = AgentParams.RequiredInt(context, "metricId");
            bool registerOnly = AgentParams.OptionalBool(context, "registerOnly", false);
            // This check sits before the try, so a busy add-in throws without reaching the
            // finally. EndOperation is then never called for an operation that never began.
            if (IsRunningOrLoading(context, false))
                throw new InvalidOperationException("Add-in is busy; retry shortly");

            try
            {
                await Ctrl.UI.BeginOperation(true, true, context.Cts).ConfigureAwait(false);
                // The preceding ConfigureAwait(false) may resume on a pool thread. The later Excel
                // interop calls need the context thread.
                await Ctrl.UI.SynchronizationContext; //return to context thread

                MetricInsertResult outcome = await Ctrl.FunctionsData.AddOrUpdateMetric(context, metricId).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;

                // A refusal is returned as a normal result, not an exception. The finally block
                // still ends the UI operation on this early return.
                if (!outcome.Success)
                {
                    LogHelper.Info($"AddMetricByIdCommand: metric {metricId} not added ({outcome.Refusal})");
                    // error comes from RefusalCode and is null for any refusal value outside its
                    // mapping.
                    context.Agent.Result = new { metricId, ok = false, error = RefusalCode(outcome.Refusal), message = outcome.Message, token = outcome.Token, valueWritten = false, sources = new AgentCommandSource[0] };
                    return;
                }

                var token = MetricFunctions.InsertFormula(outcome.Token);
                Excel.Range targetRange = null;
                string targetSheet = null;
                string targetAddress = null;
                // targetRange stays null when registerOnly is set or when the current cell is not
                // an Excel range. Only this branch sets targetAddress, which later decides
                // valueWritten and sources.
                if (!registerOnly && context.RunningApp?.Cell is Excel.Range selection)
                {
                    targetRange = selection.NextEmptyColumnAndRow();
                    targetSheet = targetRange.Worksheet?.Name;
                    targetAddress = targetRange.TryGetAddress();
                }

                // The write and refresh also run when targetRange is null, which is the
                // register-only path.
                await FormulaWrite.WriteAndRefresh(Ctrl, context, targetRange, token, FormulaWriteOptions.ClearDataErrors, outcome.NumberFormat).ConfigureAwait(false);
                LogHelper.Info(registerOnly
                    ? $"AddMetricByIdCommand: registered metric {metricId} (no formula inserted)"
                    : $"AddMetricByIdCommand: added metric {metricId} at {targetAddress}");
                // If TryGetAddress yields null, valueWritten is false and sources is empty, even
                // though a target range was chosen.
                context.Agent.Result = new
                {
                    metricId,
                    ok = true,
                    error = (string)null,
                    message = (string)null,
                    token = outcome.Token,
                    formula = token,
                    valueWritten = targetAddress != null,
                    cell = targetAddress,
                    sources = targetAddress == null
                        ? new AgentCommandSource[0]
                        : new[] { new AgentCommandSource { Type = "dr_metric_ref", Sheet = targetSheet, Address = targetAddress, MetricId = metricId, Label = outcome.Token } }
                };
            }
            catch (AgentRequiredParamException)
            {
                // Missing-parameter errors are rethrown without the error logging below. This
                // clause must stay above catch (Exception), which would otherwise catch them
                // first.
                throw;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(AddMetricByIdCommand), null, true);
                throw;
            }
            finally
            {
                // This pairs with BeginOperation and runs on success, on the refusal return and on
                // exceptions.
                Ctrl.UI.EndOperation();
            }
        }

        /// <summary>Maps an insert refusal to the agent fixed error-code namespace.</summary>
        internal static string RefusalCode(MetricInsertRefusal refusal)
        {
            // For example, WriteFailed maps to "write_rejected", while the enum name "NotFound"
            // maps to the code "not_found".
            switch (refusal)
            {
                case MetricInsertRefusal.FeatureDisabled:
                    return "metrics_disabled";
                case MetricInsertRefusal.CatalogUnavailable:
                    return "catalog_unavailable";
                case MetricInsertRefusal.NotFound:
                    return "not_found";
                case MetricInsertRefusal.InvalidName:
                    return "invalid_name";
                case MetricInsertRefusal.NameTaken:
                    return "name_taken";
                case MetricInsertRefusal.WriteFailed:
                    return "write_rejected";
                default:
                    return null;
            }
        }
    }
}
