/*
 * Runs the add-global-filter command and reports the state of its buttons. Do first requires that
 * filters are available and nothing is running or loading. It then sends an analytics event,
 * begins an operation and checks the active cell. With the "filters_new_ui_existing_customers"
 * flag on, it hands off to UnifiedFiltersHandler. Otherwise it sends the current filter and
 * template ids to the external app and acts on the command that comes back. That command either
 * writes a new filter's name and value cells into the sheet and adds it to the ribbon, or removes
 * a filter and refreshes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Filters;
using AddinManagers.Helpers;
using AddinMenu.Services;
using Talvezo.DotNetModels.Reports;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using AddinMenu.Properties;

namespace AddinMenu.MenuHandlers.Reports.Filters
{
    /// <summary>
    /// Handles adding global filters and checks the state of the relevant buttons.
    /// </summary>
    [MenuHandler(Names = new [] { "add_global_filter", "add_global_filter_function_ribbon" })]
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    public class AddGlobalFilters : ReportBase
    {
        public override async Task Do(ICallContext context)
        {
            if (Ctrl.BudgetsManager.CheckAndHandleFiltersAvailability(context) &&
                !IsRunningOrLoading(context, false))
            {
                try
                {
                    // The event is sent before BeginOperation and before the active cell is
                    // checked, so it is recorded even when the user later cancels or validation
                    // fails.
                    AnalyticsData analyticsData = Analytics(context);
                    Ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token);

                    // BeginOperation sits inside the try, so the finally block calls EndOperation
                    // whenever this line has been reached. That holds even if BeginOperation
                    // itself throws.
                    await Ctrl.UI.BeginOperation(true, true, context.Cts).ConfigureAwait(false);

                    await Ctrl.UI.SynchronizationContext;

                    // If the active cell fails validation, nothing else happens; the finally block
                    // still ends the operation.
                    if (ValidateActiveCell(context))
                    {
                        // New UI
                        if (Ctrl.AddinManager.HasFeatureFlag("filters_new_ui_existing_customers"))
                        {
                            var unifiedFiltersHandler = new UnifiedFiltersHandler(Ctrl);
                            await unifiedFiltersHandler.ExecuteUnifiedFilterLogic(context);
                        }
                        else
                        {
                            // The list holds the widgets' template ids followed by the global
                            // filters' template ids; duplicates are not removed.
                            var templateIds = Ctrl.WP.Widgets
                                .For(context)
                                .AllTemplateIds;
                            templateIds.AddRange(Ctrl.GlobalFilters
                                .For(context.FilePath)
                                .GetAllTemplateIds);

                            // Each call builds the model with a fresh GUID string as its id.
                            var electronModel = new GlobalFiltersModel(Guid.NewGuid().ToString(), null)
                            {
                                FilterIds = Ctrl.GlobalFilters.For(context.FilePath).GetAllIds,
                                TemplateIds = templateIds,
                            };
                            var appResult = await Ctrl.ExternalAppAPI.GetFiltersExternalInfo(electronModel, context.Cts.Token).ConfigureAwait(false);
                            // Back on the UI context: both commands below read and write the
                            // workbook through Excel interop.
                            await Ctrl.UI.SynchronizationContext;

                            // An invalid result is treated as a cancel in the external app. The
                            // method returns without changes, and the finally block still ends the
                            // operation.
                            if (!appResult.IsValidContext())
                            {
                                LogHelper.Info("User hit cancel on external app on add filters.");
                                return;
                            }

                            // Any command other than the three cases below leaves the workbook
                            // untouched.
                            switch (appResult.Command)
                            {
                                case "addGlobalFilter":
                                    AnalyticsData analyticsDataNewGlobalFilter = new AnalyticsDataExcel(AnalyticsConstants.ADD_NEW_GLOBAL_FILTER, context);
                                    Ctrl.API.SendTrackAnalytics(analyticsDataNewGlobalFilter, context.Cts.Token);
                                    // The filter is created or replaced under the id the external
                                    // app returned. The await returns to
                                    // Ctrl.UI.SynchronizationContext afterwards because
                                    // BuildGlobalFilter and AddRibbonFilter touch the workbook.
                                    FilterValues filterValues = await Ctrl.GlobalFilters.AddOrReplaceFilter(context, appResult.ContextId, null).ConfigureAwait(false);
                                    await Ctrl.UI.SynchronizationContext;
                                    // A null result shows an error alert and stops before any cell
                                    // or ribbon entry is created.
                                    if (filterValues is null)
                                    {
                                        Ctrl.Alerts.ErrorMessage("Error adding global filter.");
                                        return;
                                    }

                                    BuildGlobalFilter(context, filterValues.Filter as GlobalFilter, Color.BlueViolet);
                                    LogHelper.Info($"Adding new global filter to Ribbon {filterValues.SafeNameOrNull}.");
                                    // The ribbon entry is added only after both worksheet cells
                                    // are written.
                                    context.File.AddRibbonFilter(context, new RibbonGlobalFilter(filterValues));

                                    break;
                                case "deleteGlobalFilter":
                                    LogHelper.Error("Delete global filter is not implemented.");
                                    break;
                                case "removeGlobalFilter":
                                    FilterValues filterValuesToRemove = Ctrl.GlobalFilters.For(context.FilePath).FindById(appResult.ContextId);

                                    // An id that matches no stored filter is ignored, and no
                                    // refresh runs.
                                    if (filterValuesToRemove is null)
                                    {
                                        break;
                                    }

                                    LogHelper.Info($"Removing global filter from Ribbon {filterValuesToRemove.Filter.Name}.");
                                    // The filter is recalculated while it is still registered,
                                    // then removed, and only then are schemas and data refreshed.
                                    Ctrl.GlobalFilters.RecalculateFilter(context, filterValuesToRemove.Filter);
                                    Ctrl.GlobalFilters.RemoveFilter(context, appResult.ContextId);

                                    await Ctrl.WP.RefreshSchemasAndData(context).ConfigureAwait(false);
                                    break;
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Exceptions are logged under the tag "OnButtonFilters" and not rethrown; the
                    // user gets no alert from this path.
                    ExceptionUtils.LogExceptionError(exc, "OnButtonFilters");
                }
                finally
                {
                    Ctrl.UI.EndOperation();
                }
            }
        }

        // Recalculates the filter through Ctrl.WP's storage, then writes two cells. The name cell
        // goes where NextEmptyColumnAndRow points from the running app's cell. The value cell goes
        // at NextRow of that name cell. Both cells are tied to the filter's ControlledNamedRange,
        // and the name cell uses the given font color.
        protected void BuildGlobalFilter(ICallContext context, GlobalFilter globalFilter, Color fontColor)
        {
            string filterName = globalFilter.Name;

            Ctrl.WP.GlobalFilterStorage.RecalculateFilter(context, globalFilter);

            //Add the filter to the report
            Range rangeAdded = Ctrl.AddinTasks.CreateAndFormatFilterNameCell(globalFilter, Ctrl.Functions.GlobalFilterNameFunction,
                globalFilter.ControlledNamedRange, fontColor, filterName, context.RunningApp.Cell.AsRange().NextEmptyColumnAndRow());

            Ctrl.AddinTasks.CreateAndFormatFilterValueCell(globalFilter, Ctrl.Functions.GlobalFilterFunction,
                globalFilter.ControlledNamedRange, filterName, rangeAdded.NextRow());
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString(nameof(ListCommands.GlobalFiltersButton));
        }

        public override bool IsVisible(ICallContext context)
        {
            return true;
        }

        // This event marks the opening of global filters management at the start of Do. A filter
        // that is actually added reports ADD_NEW_GLOBAL_FILTER separately.
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.OPEN_GLOBAL_FILTERS_MANAGEMENT, context);
        }

        // Precedence: the split-file restriction tooltip wins, then the empty-file text, and only
        // then the base tooltip.
        public override string GetToolTip(ICallContext context)
        {
            if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
            {
                return SplitFileHelper.GetSplitFileTooltip(Ctrl);
            }
            if (IsFileEmpty(context))
            {
                return Ctrl.RM.GetString(nameof(EmptyFileTooltipText.DisabledFilterButton));
            }
            return base.GetToolTip(context);
        }

        // A split file with restrictions always disables the button. A viewer role without any
        // global filters is disabled too. In every other case the base rule applies, and an empty
        // file also disables it.
        public override bool IsEnabled(ICallContext context)
        {
            if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
            {
                return false;
            }

            if (IsViewerRole() && !HasGlobalFilters(context))
            {
                return false;
            }
            return base.IsEnabled(context) && !IsFileEmpty(context);
        }
    }
}
