/*
 * Keeps the widget configs and filters stored in the running document in step with widget events
 * raised through the shared ControlObjects. Nothing is persisted until Init has subscribed the
 * handlers. Adding or editing a widget saves the in-memory registry configs with merging on, while
 * a delete either removes only the matching stored configs or, when the gate is explicitly off,
 * saves the in-memory set with merging off. Every widget path ends by saving the widget filters
 * built from the in-memory widgets for the call context. Filter-apply events are only logged.
 */
using System.Linq;

using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
namespace TelteBex
{
    public class SystemEventsHandler
    {
        /// <summary>
        /// Source of the event hubs, DataStorage, the WP widget provider and the delete gate used
        /// by every handler.
        /// </summary>
        private ControlObjects _ctrl;

        protected Excel.XlCalculation _prevCalcMode = Excel.XlCalculation.xlCalculationAutomatic;

        public SystemEventsHandler(ControlObjects ctrl)
        {
            _ctrl = ctrl;
        }

        /// <summary>
        /// Each call adds another set of subscriptions, so calling Init twice makes every handler
        /// run twice per event.
        /// </summary>
        public void Init()
        {
            _ctrl.GlobalEvents.BeforeFilterApply += GlobalEvents_BeforeFilterApply;
            _ctrl.GlobalEvents.AfterFilterApply += GlobalEvents_AfterFilterApply;            
            _ctrl.WidgetEvents.AfterWidgetDelete += WidgetEvents_AfterWidgetDelete;
            _ctrl.WidgetEvents.WidgetAdded += WidgetEvents_WidgetAdded;
            _ctrl.WidgetEvents.WidgetEdited += WidgetEvents_WidgetEdited;
        }

        void WidgetEvents_AfterWidgetDelete(ICallContext context, AddinInterfaces.Models.Widgets.Widget widget)
        {
            LogHelper.Info($"After widget delete {widget.Key}");
            // The gate is a nullable flag: true and unresolved take the targeted removal (the
            // caller's direct path); only an explicit false rebuilds the whole stored set from the
            // widgets in memory, without merging.
            var gate = _ctrl.WidgetRegistryGate.IsTargetedDeleteEnabled;
            if (gate != false)
                RemoveWidgetFromStorage(context, widget);
            else
            {
                LogHelper.Warn($"Rebuilding widget configs from the in-memory set on delete of {widget.Key} (flag off)");
                CommitWidgetsToStorage(context, false);
            }
        }

        void WidgetEvents_WidgetAdded(ICallContext context, AddinInterfaces.Models.Widgets.Widget widget)
        {
            LogHelper.Info($"After widget added {widget.Key}");
            // Passes mergeWithExisting true, unlike the flag-off delete path, which passes false.
            CommitWidgetsToStorage(context, true);
        }

        void WidgetEvents_WidgetEdited(ICallContext context, AddinInterfaces.Models.Widgets.Widget widget)
        {
            LogHelper.Info($"After widget edited {widget.Key}");
            CommitWidgetsToStorage(context, true);
        }

        private void RemoveWidgetFromStorage(ICallContext context, AddinInterfaces.Models.Widgets.Widget widget)
        {
            var doc = context.RunningApp.Document;

            // Such a widget has no stored config to remove, so only the filters are refreshed
            // before returning.
            if (widget.OnlyInMemory == true)
            {
                LogHelper.Debug($"Widget configs left untouched, {widget.Key} was in memory only");
                _ctrl.DataStorage.SaveWidgetFilters(doc, _ctrl.WP.Widgets.For(context));
                return;
            }

            var configs = _ctrl.DataStorage.LoadWidgetConfigs(doc);
            // RemoveAll drops every matching config, not just the first; a null load yields 0
            // through ??, so the warning branch runs and logs a stored count of 0.
            var removedCount = configs?.RemoveAll(config => IsDeletedConfig(config, widget)) ?? 0;

            if (removedCount == 0)
                LogHelper.Warn($"Widget configs left untouched, {widget.Key} is not among the {configs?.Count ?? 0} stored");
            else
            {
                LogHelper.Info($"Removing {widget.Key} from widget configs -> remaining={configs.Count}");
                // The pruned list is written with mergeWithExisting false.
                _ctrl.DataStorage.SaveWidgetConfigs(doc, configs, false);
            }
            // Filters are saved whether or not any config was removed.
            _ctrl.DataStorage.SaveWidgetFilters(doc, _ctrl.WP.Widgets.For(context));
        }

        /// <summary>
        /// Keys must match under CmpNoCase first. Then, with a non-null widget Config, the kinds
        /// must be equal. With a null Config, only metric-ness is compared: deleting Metric widget
        /// "A" removes a stored "A" whose IsMetric() is true and keeps a non-metric "A".
        /// </summary>
        private static bool IsDeletedConfig(WidgetConfig config, AddinInterfaces.Models.Widgets.Widget widget)
        {
            if (!config.Key.CmpNoCase(widget.Key))
                return false;

            // If the deleted widget is a metric, it could also mean that config is for a cube associated with this metric.
            // Don't delete the config in such case.
            // The config kind check accounts for the general case.
            return widget.Config != null ? (config.Kind == widget.Kind) : config.IsMetric() == (widget.Kind == Talvezo.DotNet.ServerModels.WidgetKind.Metric);
        }

        private void CommitWidgetsToStorage(ICallContext context, bool mergeWithExisting)
        {
            LogHelper.Info($"Trying to save widget configs mergeWithExisting={mergeWithExisting}");
            var widgets = _ctrl.WP.Widgets.For(context);
            // Uses the registry configs of the widgets for this call context.
            _ctrl.DataStorage.SaveWidgetConfigs(context.RunningApp.Document, widgets.RegistryConfigs, mergeWithExisting);
            _ctrl.DataStorage.SaveWidgetFilters(context.RunningApp.Document, widgets);
        }

        /// <summary>
        /// Only logs; no storage is touched before or after a filter is applied.
        /// </summary>
        void GlobalEvents_BeforeFilterApply(ICallContext context)
        {
            LogHelper.Info("GlobalEvents_BeforeFilterApply");
        }

        void GlobalEvents_AfterFilterApply(ICallContext context)
        {            
            LogHelper.Info("GlobalEvents_AfterFilterApply");            
        }


    }
}
