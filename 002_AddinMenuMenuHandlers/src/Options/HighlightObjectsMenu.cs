/*
 * Highlights the objects on the active Excel sheet for three seconds, then removes the markers
 * again. Do gathers the objects through the highlight manager, asks it to mark them, and arms one
 * Windows Forms timer whose tick handler clears those same objects. The timer and its current
 * callback are fields shared between runs, and End closes the timer. Do opens a UI operation after
 * arming the timer, and the tick handler closes it, so the pair spans the delay.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Highlight;
using AddinMenu.MenuHandlers.Reports.Functions;
using AddinMenu.Properties;
using AddinAPI;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.WinUtils.WinForms;
using ExcelExtensions;
using WinFormsTimer = Talvezo.DotNet.WinUtils.WinForms.WinFormsTimer;

namespace AddinMenu.MenuHandlers.Options
{
    [MenuHandler(Names = new[] { "highlight_objects" })]
    class HighlightObjectsMenu : FunctionBase
    {
        // One timer serves every run of this handler; Do reconfigures it and End closes it.
        private readonly Timer _highlightTimer = new Timer();
        private EventHandler _elapsedCallback;

        // Delay between highlighting and removal, used as the timer interval.
        private const int HighlightTimerIntervalInMiliSec = 3000;

        public override void End()
        {
            base.End();

            WinFormsTimer.SafeClose(_highlightTimer);
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.HIGLIGHT_OBJECTS_RIBBON, context);
        }

        public async override Task Do(ICallContext context)
        {
            LogHelper.Info("highlight_objects");

            try
            {
                // Analytics are sent before any highlighting, so this call has already happened if
                // fetching or marking the objects fails.
                Ctrl.API.SendTrackAnalytics(Analytics(context), context.Cts.Token);

                var objectsToHighlight = GetObjectsToHighlightFromActiveSheet(context);
                await Ctrl.HighlightObjectsManager.HighlightObjects(context, objectsToHighlight);

                _highlightTimer.Interval = HighlightTimerIntervalInMiliSec;
                // The callback captures this call's context and objects so the removal step acts on
                // the same document and objects that were highlighted. The previous run's callback
                // is unsubscribed before it is overwritten, so only this one fires on the next tick.
                _highlightTimer.Tick -= _elapsedCallback;
                _elapsedCallback = async (sender, args) => await OnHighlightTimerElapsedWithContext(sender, args, context, objectsToHighlight);
                _highlightTimer.Tick += _elapsedCallback;
                WinFormsTimer.SafeEnable(_highlightTimer, true);

                await Ctrl.UI.BeginOperation();
            }
            catch (Exception e)
            {
                e.LogExceptionError("highlight_objects");
            }
        }

        private List<IHighlightObject> GetObjectsToHighlightFromActiveSheet(ICallContext context)
        {
            List<IHighlightObject> objectsToHighlight = new List<IHighlightObject>();
            try
            {
                // The sheet name is null when the document is not a workbook or has no active
                // sheet, and it is passed on unchanged.
                var sheetName = context.RunningApp.Document.AsWorkbook()?.ActiveSheet?.Name;
                objectsToHighlight.AddRange(Ctrl.HighlightObjectsManager.GetObjectsToHighlight(context, worksheet: sheetName));
            }
            catch (Exception e)
            {
                // A failure is logged and the empty list is returned, so Do goes on and highlights
                // nothing.
                e.LogExceptionError($"{this.GetType().Name}.GetObjectsToHighlightFromActiveSheet");
            }

            return objectsToHighlight;
        }

        private async Task OnHighlightTimerElapsedWithContext(object sender, EventArgs args, ICallContext context, List<IHighlightObject> highlightedObjects)
        {
            try
            {
                // A Windows Forms timer keeps ticking every interval until disabled, so stopping
                // it first keeps the removal from starting again while it is awaited.
                WinFormsTimer.SafeEnable(_highlightTimer, false);

                if (_elapsedCallback != null)
                    _highlightTimer.Tick -= _elapsedCallback;

                await Ctrl.UI.SynchronizationContext;

                // The objects highlighted in Do carry their own ranges, so their markers are removed
                // whichever sheet is active now.
                await Ctrl.HighlightObjectsManager.RemoveHighlightFromObjects(context, highlightedObjects);
            }
            finally
            {
                // Runs even if removal throws, closing the operation Do opened.
                Ctrl.UI.EndOperation();
            }
        }

        public override Bitmap GetBitmap(ICallContext context) => Resources.OutsideBorders_16x16;

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("Borders");
        }

    }
}
