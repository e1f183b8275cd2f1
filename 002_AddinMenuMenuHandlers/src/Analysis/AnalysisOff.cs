/*
 * Clears the analysis from the workbook when one of three menu entries is clicked, and returns at
 * once while a run or load is in progress. It opens a busy operation and moves onto the UI
 * synchronization context. It then runs ClearAnalysis with the shared highlight, alert, task and
 * named-range services.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinAPI.CommonTasks;
using AddinInterfaces.Interfaces;
using AddinMenu.Properties;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;

namespace AddinMenu.MenuHandlers.Analysis
{
    // ReSharper disable once IdentifierTypo
    [MenuHandler(Names = new[] {"analysis_off", "analysis_off_menu", "analysis_off_scenario"})]
    public class AnalysisOff : AnalysisBase
    {
        public override async Task Do(ICallContext context)
        {
            if (IsRunningOrLoading(context))
                return;

            try
            {
                // ConfigureAwait(false) may resume off the UI thread, so the next await switches
                // back before ClearAnalysis runs.
                await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("Clearing")).ConfigureAwait(false);

                // Make sure the message will be done from the UI thread
                await Ctrl.UI.SynchronizationContext;

                await new ClearAnalysis(Ctrl.GraphicHighlight, Ctrl.Alerts, Ctrl.AddinTasks,
                    Ctrl.NameRangesManager).Run(context);
            }
            catch (Exception ex)
            {
                // Errors are shown as a message rather than rethrown. The finally block ends the
                // operation even when BeginOperation itself throws.
                Ctrl.Alerts.ErrorMessage(ex.Message);
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Clear_32x32;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("ClearAnalysisButton");
        }
    }
}
