/*
 * Clicks the fx_report_view ribbon item with the fx_enabled feature flag on and a stored currency
 * of eur. The test first reads what reached the desktop app under fx_conversion. It then checks
 * that USD is stored, that the one function widget's fetched values are cleared, and that schemas
 * and data are refreshed once inside one UI operation.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Widgets;
using Moq;
using Talvezo.DotNet.ServerModels;
using Xunit;

namespace Tests.AddinExcelMenu
{
    /// <summary>
    /// "fx_report_view": the desktop app's FX dialog is sent the stored currency and the file's functions; the
    /// currency it answers (the organization's) is stored, and since it changed the fetched values are dropped before refreshing.
    /// </summary>
    public class FxReportViewTests
    {
        [Fact]
        public async Task AChangedCurrencyIsStoredAndTheFunctionsAreFetchedAgain()
        {
            var run = new ExcelMenuRun();
            using var backend = new Tests.AddinAPI.BackendRun();
            var desktop = backend.DesktopApp();
            // The menu and the backend share one ExternalAppAPI, so messages the handler sends
            // appear in desktop.Read.
            run.Ctrl.ExternalAppAPI = backend.Ctrl.ExternalAppAPI;
            run.Ctrl.AddinManager = run.Addin.Object;
            run.Addin.Setup(a => a.HasFeatureFlag("fx_enabled")).Returns(true);
            run.Storage.Setup(s => s.GetReportingCurrency(run.Host.Document)).Returns("eur");
            var widgets = new FileWidgets();
            run.WP.Setup(w => w.Widgets).Returns(widgets);
            var context = run.Menu.CurrentCallingContext(null);
            // Widget id 7 is the value expected in functionIds; its single fetched value under
            // 2024 must be gone after the click.
            var sales = new Widget(run.Host.File, 7, 1, WidgetKind.Function) { Config = new WidgetConfig { NewFormula = true } };
            sales.FlatData["2024"] = 10;
            widgets.For(context)[sales.Key] = sales;

            await run.Click("fx_report_view");

            var sent = desktop.Read.Single(c => c.Key == "fx_conversion").Value;
            Assert.Equal("eur", (string)sent["currentCurrencyCode"]);
            Assert.Equal(new[] { 7 }, sent["functionIds"].Select(i => (int)i));
            // USD is set nowhere in this test, so the stored value comes from the desktop app's
            // answer.
            run.Storage.Verify(s => s.SetReportingCurrency(run.Host.Document, "USD"));
            Assert.Empty(sales.FlatData);
            run.WP.Verify(w => w.RefreshSchemasAndData(It.IsAny<ICallContext>(), null), Times.Once);
            run.UI.Verify(u => u.EndOperation(), Times.Once);
        }
    }
}
