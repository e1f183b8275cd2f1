/*
 * Runs the import-widget handler on a new PowerPoint slide. The desktop app served by BackendRun
 * supplies the chosen widget, and a mocked publish API returns a small PNG plus an insight title
 * and description. The test checks that the handler places a picture tagged with the widget link,
 * then the two texts, and ends its UI operation once.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Filters;
using AddinPowerPointMenu.MenuHandlers;
using DotNetUtils;
using Microsoft.Office.Interop.PowerPoint;
using Moq;
using PowerPointExtensions.Common;
using Xunit;

namespace Tests.AddinPowerPointMenu
{
    /// <summary>Import widget on the PowerPoint stand-in: the desktop app's stand-in picks, the server's image and texts given.</summary>
    public class ImportWidgetTests
    {
        /// <summary>
        /// Set up once so the handler's logging has a logger.
        /// </summary>
        static ImportWidgetTests() => LogHelper.InitLogger("Tests", Path.GetTempPath());

        [Fact]
        public async Task ThePickedWidgetIsPlacedAsALinkedPictureWithItsInsightTexts()
        {
            var app = new ApplicationClass();
            var presentation = app.Presentations.Add();
            var slide = presentation.Slides.Add(1, 12);
            var ui = new Mock<IUIContext>();
            ui.SetupProperty(u => u.SynchronizationContext, new SynchronizationContext());
            var wp = Mock.Of<IWidgetDataProvider>(w => w.UiContext == ui.Object);
            using var backend = new Tests.AddinAPI.BackendRun();
            backend.DesktopApp(); // the user picks the backend's first widget, 301
            byte[] png;
            // A blank 40 by 20 bitmap saved as PNG gives real image bytes for the handler to
            // place.
            using (var bitmap = new Bitmap(40, 20))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                png = stream.ToArray();
            }
            var api = new Mock<IPublishObjectsAPI>();
            // Answers only for widget 301 with both flags true; a call with any other id or flag
            // pair does not match this setup.
            api.Setup(a => a.GetWidgetImageAndInsightText(It.IsAny<ICallContext>(), 301, It.IsAny<FilterValuesList>(), It.IsAny<DatePicker>(), true, true))
                .ReturnsAsync(new ImageAndInsightTextModel { Image = png, Text = new InsightText { Title = "Average revenue", Description = "Flat" } }.SuccessResult());
            var handler = new ImportWidgetConnect
            {
                Ctrl = new ControlObjects
                {
                    UI = ui.Object, WP = wp, ExternalAppAPI = backend.Ctrl.ExternalAppAPI, PublishObjectsAPI = api.Object, API = Mock.Of<IDRApi>(), Alerts = Mock.Of<IAlertsManager>(), RM = Mock.Of<IResourceManager>(),
                    GlobalFilters = Mock.Of<IFilterStorage>(), NameRangesManager = Mock.Of<INameRangesManager>(), DataStorage = Mock.Of<IDataStorage>()
                }
            };
            var running = Mock.Of<IRunningAppContextArgs>(r => r.App == app && r.Document == presentation);
            // Mock.Of turns each equality into a setup, so FilePath, RunningApp and Cts return
            // these values.
            var context = Mock.Of<ICallContext>(c => c.FilePath == "deck.pptx" && c.RunningApp == running && c.Cts == new CancellationTokenSource());

            await handler.Do(context);

            // Three shapes are on the slide: the picture first, then the title, then the
            // description.
            Assert.Equal(3, slide.Shapes.Count);
            Assert.NotNull(((FillObject)slide.Shapes[1].Fill).Picture);
            Assert.Equal("dr_chart:301", slide.Shapes[1].Tags[ValuesRefreshUtils.DR_LINK_TAG]);
            Assert.Equal("Average revenue", slide.Shapes[2].TextFrame.TextRange.Text);
            Assert.Equal("Flat", slide.Shapes[3].TextFrame.TextRange.Text);
            ui.Verify(u => u.EndOperation(), Times.Once);
        }
    }
}
