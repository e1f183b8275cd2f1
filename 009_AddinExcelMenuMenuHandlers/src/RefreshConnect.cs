/*
 * Handles the connect variant of the refresh buttons. When the personal setting
 * "dr_connect_refresh_dont_show" is "0", which is also its default, an external refresh window
 * opens first, and the inherited refresh runs only if the user confirms there. Any other value
 * skips the window and refreshes at once.
 */
using AddinInterfaces.Interfaces;
using AddinAPI;
using System.Threading.Tasks;
using AddinInterfaces.Models.Refresh;
using AddinInterfaces.Models.Electron;
using System;
using System.Runtime.InteropServices;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;

namespace AddinExcelMenu.MenuHandlers
{
    [MenuHandler(Names = new string[] { "refresh_split_button_connect", "refresh_ribbon_connect" })]
    public class RefreshConnect : Refresh
    {
        public async override Task Do(ICallContext context)
        {
            if (Ctrl.AddinManager.PersonalConfigManager.GetValueOrDefault("dr_connect_refresh_dont_show", "0") == "0")
            {
                RefreshExternalInfo refreshExternalInfo = await Ctrl.ExternalAppAPI.OpenRefreshWindow(new ElectronModel(Guid.NewGuid().ToString()), context.Cts.Token);
                // Returns to the UI synchronization context after the external window's await,
                // before the base refresh runs.
                await Ctrl.UI.SynchronizationContext;
                // A null result counts the same as a cancel.
                if (refreshExternalInfo?.IsRefresh is true)
                {
                    await base.Do(context);
                }
                else
                {
                    LogHelper.Info("RefreshConnect -> User canceled update");
                }
                // Reloads the personal configuration after each window, whether the user confirmed
                // or cancelled.
                Ctrl.AddinManager.PersonalConfigManager.LoadConfig();
                refreshExternalInfo = null;
            }
            else
            {
                await base.Do(context);
            }
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.REFRESH_TABLES_FUNCTIONS_DATA_CONNECT, context);
        }
    }
}
