/*
 * Turns report function data into widget configurations and adds or updates one widget per
 * configuration, one after another. Results are gathered into a Widgets collection tied to the
 * shared control objects. If any widget cannot be created, the result is null instead of a partial
 * collection.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Reports;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.ServerModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TelteBex.Reports
{
    public class ReportFunctionsHandler : IReportFunctionsHandler
    {
        private readonly ControlObjects _ctrl;

        public ReportFunctionsHandler(ControlObjects ctrl)
        {
            _ctrl = ctrl;
        }

        public Task<Widgets> GetAndUpdateFunctionsData(ICallContext context, List<FunctionDataBase> functionDatas)
        {
            try
            {
                // Each config gets key "{Id}_0"; for example, Id 42 gives "42_0". The catch covers
                // only this synchronous mapping, since exceptions inside the async
                // GetAndUpdateWidgets surface through the returned task. On failure the method
                // returns null instead of a task.
                var configs = new WidgetConfigs(functionDatas.Select(GetWidgetConfig));
                return GetAndUpdateWidgets(context, configs);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + $".{nameof(GetAndUpdateFunctionsData)}");
                return null;
            }
        }

        private async Task<Widgets> GetAndUpdateWidgets(ICallContext context, WidgetConfigs configs)
        {
            var widgets = new Widgets
            {
                Ctrl = _ctrl
            };

            foreach (var config in configs)
            {
                Widget widget = await _ctrl.FunctionsData.AddOrUpdate(context, config.Id, true, true).ConfigureAwait(false);

                // The previous await skipped the captured context, so this switches back to the UI
                // synchronization context before the widget is checked and stored.
                await _ctrl.UI.SynchronizationContext;
                if (widget == null)
                {
                    LogHelper.Error($"Failed to add function {config.Id}");
                    // A single failed widget discards those already gathered in this call.
                    return null;
                }
                // TryAdd keeps the first widget for a repeated KeyAndType and silently drops later
                // ones.
                widgets.TryAdd(widget.KeyAndType, widget);
            }
            
            return widgets;
        }

        private WidgetConfig GetWidgetConfig(FunctionDataBase functionData) => new WidgetConfig
        {
            NewFormula = true,
            WidgetName = functionData.Name,
            Key = BuildWidgetKey(functionData.Id),
            TableMode = false
        };

        private string BuildWidgetKey(int schemaId, int index = 0) => $"{schemaId}_{index}";

    }
}
