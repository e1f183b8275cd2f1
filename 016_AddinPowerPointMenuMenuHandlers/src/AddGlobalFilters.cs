/*
 * Handles the ribbon button that opens global filter management in the external app and applies
 * the command it returns. Do records an analytics event, begins a UI operation, gathers the filter
 * ids and template ids already in use, and sends them to the external app. The reply's Command
 * chooses the branch: adding a filter puts it on the ribbon, and removing one recalculates it,
 * drops it and refreshes schemas and data. The ribbon state methods give a fixed icon and
 * visibility, a resource label and tooltip, and enablement from a file and loading check.
 */
using AddinAPI;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Filters;
using AddinMenu.MenuHandlers;
using AddinMenu.MenuHandlers.Reports;
using AddinPowerPointMenu.Properties;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System.Drawing;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "add_global_filter_pp" })]
    public class AddGlobalFilters : ReportBase
    {
        public override async Task Do(ICallContext context)
        {
            // This early return is outside the try, so EndOperation in the finally block does not
            // run for it.
            if (this.IsRunningOrLoading(context))
            {
                return;
            }

            try
            {
                AnalyticsData analyticsData = Analytics(context);
                Ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token);

                // The operation begun here is ended in the finally block on every later path,
                // including the early returns and exceptions.
                await Ctrl.UI.BeginOperation(true, true, context.Cts, null, false, null).ConfigureAwait(false);

                // Returns to the UI synchronization context before reading widget and filter
                // state, because the previous await used ConfigureAwait(false).
                await Ctrl.UI.SynchronizationContext;
                // The combined list holds template ids from the file's widgets and from its global
                // filters, and is sent as TemplateIds with the existing filter ids.
                List<int> alreadyUsedTemplates = Ctrl.WP.Widgets.For(context).AllTemplateIds;
                alreadyUsedTemplates.AddRange(Ctrl.GlobalFilters.For(context.FilePath).GetAllTemplateIds);

                WidgetExternalInfo extInfo = await Ctrl.ExternalAppAPI.GetFiltersExternalInfo(
                    new GlobalFiltersModel(Guid.NewGuid().ToString(), null)
                    {
                        FilterIds = Ctrl.GlobalFilters.For(context.FilePath).GetAllIds,
                        TemplateIds = alreadyUsedTemplates
                    }, 
                    context.Cts.Token);

                // A reply without a valid context is treated as a cancel in the external app, and
                // nothing is changed.
                if (!extInfo.IsValidContext())
                {
                    LogHelper.Info("User hit cancel on external app on add filters.");
                    return;
                }

                // The command string picks the action, and any command not matched below does
                // nothing.
                if (extInfo.Command == "addGlobalFilter")
                {
                    AnalyticsData analyticsFilterKeyData = new AnalyticsDataExcel(AnalyticsConstants.PP_ADD_NEW_GLOBAL_FILTER, context);
                    Ctrl.API.SendTrackAnalytics(analyticsFilterKeyData, context.Cts.Token);

                    // The filter is added or replaced under the ContextId from the reply, and a
                    // null result means nothing is put on the ribbon.
                    FilterValues? filterValues = await Ctrl.GlobalFilters.AddOrReplaceFilter(context, extInfo.ContextId, null, false);

                    if (filterValues == null)
                    {
                        Ctrl.Alerts.ErrorMessage("Error adding global filter.");
                        return;
                    }

                    LogHelper.Info($"Adding new global filter to Ribbon {filterValues.SafeNameOrNull}.");
                    context.File.AddRibbonFilter(context, new RibbonGlobalFilter(filterValues, null));
                }
                else if (extInfo.Command == "deleteGlobalFilter")
                {
                    LogHelper.Error("Delete global filter is not implemented.");
                }
                else if (extInfo.Command == "removeGlobalFilter")
                {
                    AnalyticsData analyticsFilterKeyData = new AnalyticsDataExcel(AnalyticsConstants.PP_REMOVE_GLOBAL_FILTER, context);
                    Ctrl.API.SendTrackAnalytics(analyticsFilterKeyData, context.Cts.Token);

                    // An id that matches no stored filter ends the command silently.
                    FilterValues? filterValues = Ctrl.GlobalFilters.For(context.FilePath).FindById(extInfo.ContextId);

                    if (filterValues == null)
                        return;

                    LogHelper.Info($"Removing global filter from Ribbon {filterValues.Filter.Name}.");
                    
                    // The filter is recalculated while it is still registered and is then removed
                    // by the same ContextId, and after that schemas and data are refreshed.
                    Ctrl.GlobalFilters.RecalculateFilter(context ,filterValues.Filter);
                    Ctrl.GlobalFilters.RemoveFilter(context, extInfo.ContextId);

                    await Ctrl.WP.RefreshSchemasAndData(context, null);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged here and are not shown to the user.
                ex.LogExceptionError(nameof(AddGlobalFilters), null);
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.GlobalFilter_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("GlobalFiltersButton");
        }

        public override bool IsVisible(ICallContext context)
        {
            return true;
        }

        public override string GetToolTip(ICallContext context)
        {
            // While the file is loading, the base class supplies the tooltip.
            if (Ctrl.WP.IsFileLoading(context))
            {
                return base.GetToolTip(context);
            }

            return Ctrl.RM.GetString("GlobalFiltersTooltipIdle");
        }

        public override bool IsEnabled(ICallContext context)
        {
            // The override returns a plain bool, so it waits synchronously on the asynchronous
            // check's Result.
            return this.IsValidFileAndNotLoading(context).Result;
        }

        // Do sends this event first, and subclasses override it to tag their entry point.
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.PP_OPEN_GLOBAL_FILTERS_MANAGEMENT, context);
        }
    }
}
