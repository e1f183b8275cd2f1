/*
 * Base flow for the explorer handlers. It returns early when a run is already active, then reads
 * the selection and starts a cancellable busy operation with a loading message. On the UI context
 * it builds the model through the subclass's GetModel and passes it to DoElectron. Any exception
 * is shown as an error alert, and the operation is ended in every path that started it.
 */
using System;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Electron;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using ElectronModel = AddinInterfaces.Models.Electron.ElectronModel;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    public abstract class DataExplorerBase : FunctionBase
    {
        /// <summary>
        /// Executes Data Explorer by electron
        /// </summary>
        /// <param name="context"></param>
        public override async Task Do(ICallContext context)
        {
            // This early return sits outside the try, so EndOperation is not called when no
            // operation was begun.
            if (IsRunningOrLoading(context, false)) return;
            try
            {
                var app = context.RunningApp.App.AsExcelApp();
                var selectedCells = app.SelectionIntersectWithUsedRange();

                await Ctrl.UI.BeginOperation(true, true, context.Cts,
                        Ctrl.RM.GetString("LoadingData"))
                    .ConfigureAwait(false);

                // The awaits above use ConfigureAwait(false), so this returns to the UI context
                // before GetModel touches Excel COM objects.
                await Ctrl.UI.SynchronizationContext;

                await DoElectron(context, GetModel(context, selectedCells)).ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;

                selectedCells = null;
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, and failures from GetModel and DoElectron
                // are reported the same way.
                Ctrl.Alerts.ErrorMessage(ex.Message);
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }

        protected abstract Task<bool> DoElectron(ICallContext context, DataExplorerModel model);

        protected abstract DataExplorerModel GetModel(ICallContext context, Microsoft.Office.Interop.Excel.Range selectedCells);
    }
}
