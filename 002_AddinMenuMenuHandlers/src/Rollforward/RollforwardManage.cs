/*
 * Opens a modal dialog for managing the workbook's roll-forward named ranges. Do first checks the
 * named-range permission and shows a warning if it is refused. Otherwise it collects the ranges
 * with the roll-forward prefix and shows ManageNamedRangeObjects, owned by the active Excel
 * window. The using block disposes the dialog once it is closed, and any exception becomes an
 * error alert.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinMenu.Properties;
using DotNetUtils;
using System;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Rollforward
{

    [MenuHandler(Names = new[] { "rollforward_manage_ribbon" })]
    public class RollforwardManage : MenuHandlerBase
    {

        public override async Task Do(ICallContext context)
        {
            try
            {
                // This check runs inside Do as well as in IsEnabled, so a refused state gives a
                // warning rather than opening the dialog.
                if(IsEnabledByNamedRange(context) == false)
                {
                    Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("SubmitDisabledRange"), false);
                    return;
                }
                LogHelper.Info("RollforwardManage Do");

                NamedRangeItems items = GetRangeObjects(context, RollforwardNames.RollforwardPrefix);

                // The dialog receives the items, the call context and the controller, so it can
                // act on the ranges itself.
                using (var ManageObjectDlg = new ManageNamedRangeObjects() { Text = "Manage Rollforward Objects", Items = items, Context = context, ControlObjects = Ctrl })
                {
                    ManageObjectDlg.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window());
                }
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
            return Ctrl.RM.GetString("ManageButton");
        }

        // Uses the same five conditions as RollDo.IsEnabled, evaluated in a different order.
        public override bool IsEnabled (ICallContext context)
        {
            return IsCurrentFileValidAndVersioned (context) 
                && !Ctrl.WP.IsFileLoading (context)
                && IsEnabledByNamedRange (context)
                && !AddinManager.LockUI 
                && !IsWorkbookProtected (context);
        }
    }
}
