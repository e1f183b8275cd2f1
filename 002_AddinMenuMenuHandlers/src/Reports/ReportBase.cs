using AddinInterfaces.Interfaces;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;

namespace AddinMenu.MenuHandlers.Reports
{
    public abstract class ReportBase : MenuHandlerBase
    {
        /// <summary>
        /// Every condition must hold; any exception disables the action instead of reaching the
        /// ribbon.
        /// </summary>
        public override bool IsEnabled(ICallContext context)
        { // because the interface will communicate with the host wpf app.
            try
            {
                return !IsRunningOrLoading(context) && Ctrl.WP.IsLoggedIn() && IsNonBlankFile(context) && !IsWorkbookProtected(context)
                       && !ExcelUtils.IsCsvFile(context.File.LocalPath);
            }
            catch
            {
                // Treats a failed check, such as a null file reference after a workbook switch, as
                // disabled.
                return false;//Refresh functios modified the file reference of the context during Do->switches the workbook so context.File is in null when the ribbon calls ribbon getEnabled after performing activate
            }
        }
        public override string GetToolTip(ICallContext context)
        {
            //Because the interface will communicate with the host wpf app
            if (context.File == null)
            {
                // Without a file there is no path to test, so the tooltip is empty.
                return "";
            }
            return ExcelUtils.IsCsvFile(context.File.LocalPath) ? Ctrl.RM.GetString("CSVFileNotSupportedTooltip") : base.GetToolTip(context);
        }

        protected bool ValidateActiveCell(ICallContext context)
        {
            // Reports the missing active cell to the user and returns false, so callers can stop
            // without throwing.
            if (context.RunningApp.Cell.AsRange() == null)
            {
                Ctrl.Alerts.ErrorMessage(Ctrl.RM.GetString("NoActiveCell"));
                return false;
            }
            return true;
        }

        public override bool IsVisible(ICallContext context)
        {
            //not available at all because this is not a core functionality, and we barely support table functions.
            return !Ctrl.WP.IsNewFunctionsMode(context);
        }

    }
}
