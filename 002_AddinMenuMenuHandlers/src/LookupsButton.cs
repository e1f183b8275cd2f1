/*
 * Ribbon button that opens the lookups connect window and flags lookup files that need a mapping
 * update. On Init it subscribes to document loads; each load fetches the lookup files, sets
 * IsUpdateMappingNeeded and refreshes the ribbon. GetBitmap and GetToolTip then read that flag to
 * show a warning icon and tooltip. Clicking sends analytics, awaits the external app call and
 * always ends the UI operation.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Lookups;
using AddinMenu.Properties;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;

namespace AddinMenu.MenuHandlers
{
    [AddinAPI.MenuHandler(Names =new[] {"lookups_connect"})]

    public class LookupsButton : MenuHandlerBase
    {
        public override void Init()
        {
            base.Init();
            // Subscribing here ties the warning state to document loads; without it
            // IsUpdateMappingNeeded stays false.
            Ctrl.GlobalEvents.OnGetDocumentV2Task += GlobalEvents_OnGetDocumentV2Task;
        }

        // Set only by the document-load handler and read by GetBitmap and GetToolTip to choose
        // warning versions.
        public bool IsUpdateMappingNeeded { get; private set; }
        public string IconName { get; private set; }
        

        // async void because it is an event handler; an exception thrown after the first await is
        // caught and logged here.
        private async void GlobalEvents_OnGetDocumentV2Task(ICallContext context)
        {
            // Skips the refresh while an operation is running or loading, leaving the previous
            // flag value in place.
            if (IsRunningOrLoading(context))
            {
                return;
            }

            try
            {
                (LookupFilesModel lookupFilesModel, _) = await Ctrl.API.GetDocumentV2Task(context);
                // True when any lookup file has misses; for example, counts 0, 0 and 3 give true,
                // and an empty list gives false.
                IsUpdateMappingNeeded = lookupFilesModel.Any(lp => lp.LutMissesCount > 0);

                LogHelper.Info("Document changed. invalidate lookups button.");
                // Awaited before InvalidateRibbon so the ribbon call runs where that awaitable
                // resumes, not on the ConfigureAwait-free path.
                await Ctrl.UI.SynchronizationContext;
                Ctrl.UI.InvalidateRibbon();
            }
            catch (Exception e)
            {
                e.LogExceptionError("LookupsButton->GlobalEvents_OnGetDocumentV2Task");
            }
        }

        public override async Task Do(ICallContext context)
        {
            if (IsRunningOrLoading(context))
            {
                return;
            }

            try
            {
                LogHelper.Debug($"Start -> {nameof(LookupsButton)}");
                AnalyticsData analyticsData = Analytics(context);
                Ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token);
                // A fresh GUID identifies each open request; the click's cancellation token is
                // passed through.
                await Ctrl.ExternalAppAPI.OpenLookupsConnect(new ElectronModel(Guid.NewGuid().ToString()), context.Cts.Token)
                                .ConfigureAwait(false);
                // Resumes through the UI synchronization context after the ConfigureAwait(false)
                // await, before the log line and the finally block.
                await Ctrl.UI.SynchronizationContext;
                LogHelper.Debug($"End -> {nameof(LookupsButton)}");
            }
            catch (Exception e)
            {
                // Any failure, including cancellation, is shown to the user as an error message.
                Ctrl.Alerts.ErrorMessage(e.Message);
            }
            finally
            {
                // Runs after success or failure, but not after the early return above, which
                // happens before the try.
                Ctrl.UI.EndOperation();
            }
        }
        
        public override Bitmap GetBitmap(ICallContext context)
        {
            try
            {
                // If the resource lookup throws, the error is logged and the plain icon is
                // returned below.
                return IsUpdateMappingNeeded ? Resources.Lookups_connect_warning_48x48 : Resources.Lookups_connect_48x48;
            }
            catch (Exception e)
            {
                e.LogExceptionError("LookupsButton->GetBitmap");
            }

            return Resources.Lookups_connect_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("LookupsButton");
        }

        public override bool IsVisible(ICallContext context)
        {
            // Shown only when IsVisibleByRole() and IsEnabledCash() are both false and the
            // "lut_bulk_edit" feature flag is present.
            return IsVisibleByRole() == false && IsEnabledCash() == false && Ctrl.AddinManager.HasFeatureFlag("lut_bulk_edit");
        }

        public override bool IsEnabled(ICallContext context)
        {
            return true;
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            return base.Analytics(context) ?? new AnalyticsDataExcel(AnalyticsConstants.OPEN_LOOKUPS_CONNECT, context);
        }

        public override string GetToolTip(ICallContext context)
        {
            LogHelper.Debug($"Lookups::GetToolTip IsUpdateMappingNeeded-> {IsUpdateMappingNeeded}");
            // The warning tooltip replaces the base tooltip only while an update is needed.
            return IsUpdateMappingNeeded ? Ctrl.RM.GetString("LookupsButtonToolTip") : base.GetToolTip(context);
        }
    }
    
}
