using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinManagers.Helpers;
using DotNetUtils;
using ExcelExtensions;
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers.Reports.Functions;

[MenuHandler(Names = new[] { "budget_dynamic_settings_ribbon" })]
public class BudgetDynamicSettingsRibbon : FunctionBase
{
    public override bool IsEnabled(ICallContext context)
    {
        if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
        {
            return false;
        }

        return base.IsEnabled(context);
    }

    public override string GetToolTip(ICallContext context)
    {
        if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
        {
            return SplitFileHelper.GetSplitFileTooltip(Ctrl);
        }

        return base.GetToolTip(context);
    }

    public override Task Do(ICallContext context)
    {
        try
        {
            // Track analytics
            SendTrackAnalytics(context, AnalyticsConstants.OPEN_BUDGET_BUILDER_DYNAMIC_SETTINGS);

            var currentWb = context.RunningApp.Document.AsWorkbook();
            // The dialog edits a flat list of the current per-budget settings taken from the
            // workbook.
            var currentList = Ctrl.BudgetsManager.GetBudgetsSettings(currentWb).Values.ToList();

            using var dlg = new ReportDynamicSettingsDlg
            {
                Context = context,
                ControlObjects = Ctrl,
                ReportsSettings = currentList,
                ReportKind = "budegt"
            };

            // The workbook is only written when the user confirms with OK; cancelling leaves the
            // stored settings untouched.
            if (dlg.ShowDialog(context.RunningApp.ActiveWin32Window()) == DialogResult.OK)
            {
                // Settings are keyed back by ReportId; duplicate ids in the edited list would make
                // ToDictionary throw, and that is caught below.
                var newList = dlg.ReportsSettings.ToDictionary(rm => rm.ReportId, rm => rm);
                Ctrl.BudgetsManager.UpdateBudgetsSettings(currentWb, newList);
            }

        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so the ribbon call always completes normally.
            ex.LogExceptionError(GetType().Name + ".Do");
        }

        return Task.CompletedTask;
    }

    public override Bitmap? GetBitmap(ICallContext context) => null;

    public override string GetLabel(ICallContext context) => Ctrl.RM.GetString("ReportDynamicSettings");
}
