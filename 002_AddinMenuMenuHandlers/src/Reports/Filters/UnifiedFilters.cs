/*
 * Defines filter menu entries. The manage entry opens the shared unified-filter logic only when
 * filters are available and nothing is running or loading. It wraps that logic in a UI operation
 * that is always ended afterwards. The connect variants additionally require a valid file that is
 * not loading, and they swap the icon and tooltip. One of them inverts the role-based visibility.
 */
using AddinInterfaces.Interfaces;
using AddinMenu.Services;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using AddinAPI;
using System;
using System.Threading.Tasks;
using AddinMenu.Properties;

namespace AddinMenu.MenuHandlers.Reports.Filters;

[MenuHandler(Names = new[] { "unified_manage_filters" })]
public class UnifiedManageFilters : AddGlobalFilters
{
    public override async Task Do(ICallContext context)
    {
        // Unless both conditions hold, Do does nothing at all, including sending no analytics.
        if (Ctrl.BudgetsManager.CheckAndHandleFiltersAvailability(context) && !IsRunningOrLoading(context))
        {
            try
            {
                Ctrl.API.SendTrackAnalytics(Analytics(context), context.Cts.Token);

                // Wait for UI to exit edit mode (e.g. cell editor toggle) before opening manage filters dialog, otherwise it may fail to save the updated value to the cell
                await Ctrl.UI.BeginOperation(true, true, context.Cts).ConfigureAwait(false);
                // ConfigureAwait(false) above may resume on a worker thread, so control returns to
                // the UI context before the active cell and dialog are touched.
                await Ctrl.UI.SynchronizationContext;

                // An early return here still reaches the finally block, so the operation is ended.
                if (!ValidateActiveCell(context)) return;

                await new UnifiedFiltersHandler(Ctrl).ExecuteUnifiedFilterLogic(context);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "UnifiedManageFilters");
                return;
            }
            finally
            {
                // The finally block runs on every exit from the try, whether by completion, early
                // return or a caught exception.
                Ctrl.UI.EndOperation();
            }
        }
    }

    public override System.Drawing.Bitmap GetBitmap(ICallContext context)
    {
        return Resources.FiltersRoot_32px;
    }

    public override string GetLabel(ICallContext context)
    {
        return Ctrl.RM.GetString("FiltersButton");
    }

    protected override AnalyticsData Analytics(ICallContext context)
    {
        return new AnalyticsDataExcel(AnalyticsConstants.OPEN_UNIFIED_MANAGE_FILTERS, context);
    }
}

[MenuHandler(Names = new[] { "unified_manage_filters_connect" })]
public class UnifiedManageFiltersConnect : UnifiedManageFilters
{
    public override bool IsEnabled(ICallContext context)
    {
        // Both the inherited condition and the file check must pass; Result blocks until the check
        // finishes.
        return base.IsEnabled(context) && IsValidFileAndNotLoading(context).Result;
    }

    public override string GetToolTip(ICallContext context)
    {
        // Whenever the file check fails, the connect tooltip replaces the inherited one.
        if (!IsValidFileAndNotLoading(context).Result)
        {
            return Ctrl.RM.GetString("GlobalFilterConnectTooltip"); // Connect tooltip
        }

        return base.GetToolTip(context);
    }

    public override System.Drawing.Bitmap GetBitmap(ICallContext context)
    {
        return Resources.GlobalFilter_connect_48x48;
    }

    public override bool IsVisible(ICallContext context)
    {
        // The entry is shown only when IsVisibleByRole returns false.
        return !IsVisibleByRole();
    }
}

[MenuHandler(Names = new[] { "unified_clear_filters_connect" })]
public class UnifiedClearGlobalFiltersConnect : UnifiedClearGlobalFilters
{
    public override bool IsEnabled(ICallContext context)
    {
        // Enabling follows the same rule as the connect manage entry: the inherited condition plus
        // a valid file that is not loading.
        return base.IsEnabled(context) && IsValidFileAndNotLoading(context).Result;
    }

    public override System.Drawing.Bitmap GetBitmap(ICallContext context)
    {
        return null;
    }

    public override string GetLabel(ICallContext context)
    {
        return Ctrl.RM.GetString("UnifiedClearFilters");
    }
}
