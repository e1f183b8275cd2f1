/*
 * Clears every kind of filter for the current file in one action: global and table filter values,
 * per-widget filters, then the analysis, followed by a schema and data refresh. All of it runs
 * inside a begin/end operation pair. Any failure is logged rather than shown to the user.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinAPI.CommonTasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;

namespace AddinMenu.MenuHandlers.Reports.Filters
{
    [MenuHandler(Names = new[] { "unified_clear_filters" })]
    public class UnifiedClearGlobalFilters : ClearGlobalFilters
    {
        public override async Task Do(ICallContext context)
        {
            if (!Ctrl.BudgetsManager.CheckAndHandleFiltersAvailability(context))
                return;

            if (IsRunningOrLoading(context))
                return;

            try
            {
                // The awaits move onto the UI synchronization context before the storages are
                // reset, and EndOperation in finally runs even if a step throws.
                await Ctrl.UI.BeginOperation(true, true, context.Cts).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;
                Ctrl.WP.GlobalFilterStorage.ResetFiltersValues(context);
                Ctrl.WP.TableFilterStorage.ResetFiltersValues(context);
                ClearWidgetFilters(context);
                LogHelper.Info("UnifiedClearGlobalFilters -> ClearAnalysis");
                // ClearAnalysis runs after the filter values are reset, and the refresh comes
                // last, so the data reloads with the filters already cleared.
                await new ClearAnalysis(Ctrl.GraphicHighlight, Ctrl.Alerts, Ctrl.AddinTasks, Ctrl.NameRangesManager).Run(context);
                await Ctrl.WP.RefreshSchemasAndData(context);
            }
            catch (Exception err)
            {
                ExceptionUtils.LogExceptionError(err, "UnifiedClearGlobalFilters");
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }

        private void ClearWidgetFilters(ICallContext context)
        {
            LogHelper.Info($"ClearWidgetFilters for {context.FilePath}");
            var widgets = Ctrl.WP.Widgets.For(context);
            // A widget whose clear throws is logged and skipped, so the other widgets are still
            // cleared and the save below still runs. Widgets with no custom filters are passed
            // over by the null-conditional.
            foreach (var widgetDef in widgets.GetFunctionWidgetsByFileName(context.FilePath))
            {
                try
                {
                    widgetDef.Value.CustomWidgetFilters?.ClearWidgetFilterValues();
                }
                catch (Exception err)
                {
                    ExceptionUtils.LogExceptionError(err, $"ClearWidgetFilters failed for widget {widgetDef.Key}");
                }
            }

            Ctrl.DataStorage.SaveWidgetFilters(context.RunningApp.Document, widgets);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("UnifiedClearFilters");
        }
    }
}
