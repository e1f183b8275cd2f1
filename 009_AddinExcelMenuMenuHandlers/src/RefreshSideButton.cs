/*
 * Side ribbon button that reuses Refresh's command flow with Reload set to true, so each click
 * refreshes schemas before tables and functions. It is shown only in new-functions mode and stays
 * visible while logged out, with no bitmap.
 */
using System.Drawing;
using AddinAPI;
using AddinExcelMenu.Properties;
using AddinInterfaces.Interfaces;
using Talvezo.DotNet.WinUtils;
using AddinInterfaces.Models;

namespace AddinExcelMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "refresh_side_ribbon" })]
    public class RefreshSideButton : Refresh
    {
        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("ReloadButton");
        }

        public override bool IsVisible(ICallContext context) => Ctrl.WP.IsNewFunctionsMode(context);

        public override Bitmap GetBitmap(ICallContext context) => null;

        // Enabled only when nothing is running or loading, the user is logged in, the file is not
        // blank and it is not a CSV file.
        public override bool IsEnabled(ICallContext context)
        {
            return !IsRunningOrLoading(context) &&
                    Ctrl.WP.IsLoggedIn() &&
                    IsNonBlankFile(context) &&
                    !ExcelUtils.IsCsvFile(context.FilePath);
        }

        protected override bool Reload => true;

        public override bool IsLoggedOutVisible(ICallContext context) => true;

        protected override AnalyticsData Analytics(ICallContext context)
        {
            // Analytics data passed in through the context parameter is used as given. Unlike
            // Refresh, the base class is not consulted, and the role only picks between the reload
            // sections.
            if (context?.Param is AnalyticsData analyticsData)
                return analyticsData;

            var section = IsVisibleByRole() ? AnalyticsConstants.RELOAD : AnalyticsConstants.RELOAD_CONNECT;
            var analytics = new AnalyticsDataExcel(section, context);
            return analytics;
        }
    }
}
