/*
 * Ribbon command events_log_ribbon: opens the Events dialog modally with this handler's controller
 * objects and the caller's context, disposes it when it closes, and logs any exception instead of
 * letting it escape. Its label comes from the EventsLogButton resource, it has no image, it stays
 * visible when logged out and it is disabled for CSV files.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinUI;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;

namespace AddinMenu.MenuHandlers.Options
{
    [MenuHandler(Names = new[] { "events_log_ribbon" })]
    public class EventsLog : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("EventsLog");

            try
            {
                using (Events events = new Events() {ControlObjects = Ctrl, Context = context})
                {
                    events.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "EventsLog");
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("EventsLogButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            return !ExcelUtils.IsCsvFile(context.FilePath);
        }

        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }
    }
}
