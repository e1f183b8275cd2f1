using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using AddinMenu.MenuHandlers.Options;
using DotNetUtils;
using System;
using System.Data;
using System.Drawing;

namespace AddinMenu.MenuHandlers.Options
{
    /// <summary>
    /// Enable extended logs enables logging of more data that regularly logged 
    /// Extended logs usually contain data that can slow performance therefore we do not want to log them normally
    /// </summary>
    [MenuHandler(Names = new[] { "extended_logs_ribbon" })]
    public class ExtendedLogs : MenuHandlerBase
    {
        // Each click flips the flag, so the label must always describe the next state.
        public override async System.Threading.Tasks.Task Do(ICallContext context)
        {
            LogHelper.Info(nameof(ExtendedLogs));
            try
            {
                // A failure while toggling is logged and the flag keeps its old value.
                Ctrl.Functions.ExtendedLogs = !Ctrl.Functions.ExtendedLogs;
            }
            catch (Exception ex) { ExceptionUtils.LogExceptionError(ex, nameof(ExtendedLogs)); }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        // While extended logging is on, the label offers to switch it off, and the reverse.
        public override string GetLabel(ICallContext context)
        {
            try
            {
                // Null checks and the empty catch keep label rendering from throwing before the
                // controller is ready.
                if (this.Ctrl != null && this.Ctrl.Functions != null)
                {
                    return Ctrl.Functions.ExtendedLogs ? Ctrl.RM.GetString("ExtendedLogsOffButton") : Ctrl.RM.GetString("ExtendedLogsOnButton");
                }
            }
            catch { }
            return "";
        }

        public override bool IsEnabled(ICallContext context)
        {
            return true;
        }

        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }

    }
}
