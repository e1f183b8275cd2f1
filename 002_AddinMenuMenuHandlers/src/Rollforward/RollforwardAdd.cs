using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinManagers.Managers;
using DotNetUtils;
using System;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Rollforward
{
    /// <summary>
    /// Marks the selected column range as a roll-forward range (a name with the roll-forward prefix),
    /// which the roll commands then move one period on.
    /// </summary>
    [MenuHandler(Names = new[] { "rollforward_add_ribbon" })]
    public class RollforwardAdd : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
            try
            {
                LogHelper.Info("RollforwardAdd Do");
                var result = ((RollForwardManager)Ctrl.RollForwardManager).AddRollForwardRange(context);
                if (result != AddRemoveRollForwardRangeResult.Success)
                {
                    Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("RollDoAddRangeMessage"), false);
                }
                Ctrl.UI.InvalidateRibbon();
            }
            catch (Exception e)
            {
                Ctrl.Alerts.ErrorMessage(e.Message, false);
            }
        }

        public override System.Drawing.Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("AddRollForwardButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            // As RollDo.IsEnabled, less the named-range check: the ranges are made here.
            return IsCurrentFileValidAndVersioned(context)
                && !Ctrl.WP.IsFileLoading(context)
                && !AddinManager.LockUI
                && !IsWorkbookProtected(context);
        }
    }
}
