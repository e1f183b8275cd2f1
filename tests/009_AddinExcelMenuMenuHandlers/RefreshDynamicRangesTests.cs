using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Moq;
using Xunit;

namespace Tests.AddinExcelMenu
{
    /// <summary>
    /// The "refresh_dynamic_ranges" ribbon check box: ticking it tells the user what it does (the message is closed
    /// here as the user would), invalidates the ribbon and stores the choice in the workbook. Needs a display (xvfb-run).
    /// </summary>
    [Collection("Excel menu windows")]
    public class RefreshDynamicRangesTests
    {
        [Fact]
        public void TickingTheBoxStoresThatDynamicRangesUpdateOnRefresh()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var run = new ExcelMenuRun();
            run.UI.Object.SynchronizationContext = SynchronizationContext.Current;
            using (var closer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                closer.Tick += (s, e) =>
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "AppTitle");
                    box?.Close();
                };
                closer.Start();
                var click = run.Menu.OnCheckBoxDo(new Hosts.Control { Id = "refresh_dynamic_ranges" }, true);
                var end = DateTime.UtcNow.AddSeconds(10);
                while (!click.IsCompleted && DateTime.UtcNow < end)
                {
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
            }

            run.Storage.Verify(s => s.SetEnableDynamicRangeRefresh(run.Host.Document, true), Times.Once);
            run.UI.Verify(u => u.InvalidateRibbon());
        }
    }
}
