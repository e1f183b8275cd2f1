/*
 * Tests the insight-text refresh of a single shape through Probe, which reaches the handler's
 * protected RefreshShapeInsightText. Start builds a slide and a publish-API mock that answers for
 * widget 101. Linked makes textboxes holding "old" that link to that widget and carry the chosen
 * insight tags. The tests check which shapes receive the server's text and which stay unchanged.
 * They also check that the refresh handlers leave an operation that is already running alone.
 */
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinPowerPointMenu.MenuHandlers;
using DotNetUtils;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Moq;
using PowerPointExtensions.Common;
using Xunit;

namespace Tests.AddinPowerPointMenu
{
    /// <summary>The insight-text refresh of one shape (the context menu's), on the PowerPoint stand-in with the server's answer given.</summary>
    public class InsightTextRefreshTests
    {
        static InsightTextRefreshTests() => LogHelper.InitLogger("Tests", System.IO.Path.GetTempPath());

        private class Probe : RefreshInsightText_ContextMenu
        {
            /// <summary>
            /// A subclass is needed to call RefreshShapeInsightText from here, as that method is
            /// protected.
            /// </summary>
            public Task<bool> Refresh(ICallContext context, Shape shape) => RefreshShapeInsightText(context, shape);
        }

        private static (Probe probe, ICallContext context, Mock<IPublishObjectsAPI> api, Slide slide) Start(string title, string description)
        {
            var presentation = new ApplicationClass().Presentations.Add();
            var api = new Mock<IPublishObjectsAPI>();
            // Answers only for widget 101 with the flags false then true.
            api.Setup(a => a.GetWidgetImageAndInsightText(It.IsAny<ICallContext>(), 101, It.IsAny<FilterValuesList>(), It.IsAny<DatePicker>(), false, true))
                .ReturnsAsync(new ImageAndInsightTextModel { Text = new InsightText { Title = title, Description = description } }.SuccessResult());
            var app = Mock.Of<IRunningAppContextArgs>(r => r.Document == presentation);
            var context = Mock.Of<ICallContext>(c => c.FilePath == "deck.pptx" && c.RunningApp == app);
            var probe = new Probe
            {
                Ctrl = new ControlObjects
                {
                    PublishObjectsAPI = api.Object,
                    GlobalFilters = Mock.Of<IFilterStorage>(),
                    NameRangesManager = Mock.Of<INameRangesManager>(),
                    DataStorage = Mock.Of<IDataStorage>()
                }
            };
            // The API mock is returned with the slide so a test can verify how often the server
            // was asked.
            return (probe, context, api, presentation.Slides.Add(1, 12));
        }

        private static Shape Linked(Slide slide, bool title, bool description)
        {
            var shape = slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 0, 0, 200, 40);
            // The text starts as old, so a refresh that changes nothing leaves exactly this value
            // to assert on.
            shape.TextFrame.TextRange.Text = "old";
            // The link names widget 101, the one the API mock answers for.
            shape.Tags.SetParentWidgetLink("dr_chart:101");
            shape.Tags.SetInsightTextTitleTag(title);
            shape.Tags.SetInsightTextDescriptionTag(description);
            return shape;
        }

        [Fact]
        public async Task ADescriptionShapeGetsTheDescription()
        {
            var (probe, context, _, slide) = Start("Revenue", "Up 4%");
            var description = Linked(slide, title: false, description: true);

            Assert.True(await probe.Refresh(context, description));
            Assert.Equal("Up 4%", description.TextFrame.TextRange.Text);
        }

        [Fact]
        public async Task AnEmptyTextOrAShapeWithoutInsightTagsIsLeftAsItIs()
        {
            var (probe, context, api, slide) = Start("", "Up 4%");
            var title = Linked(slide, title: true, description: false);
            var untagged = Linked(slide, title: false, description: false);

            // The title tag asks for the title, which the server returns empty, so the refresh
            // reports false and keeps the old text.
            Assert.False(await probe.Refresh(context, title));
            Assert.False(await probe.Refresh(context, untagged));
            Assert.Equal("old", title.TextFrame.TextRange.Text);
            Assert.Equal("old", untagged.TextFrame.TextRange.Text);
            // There is one request in all over the two refreshes, so only one of them reaches the
            // server.
            api.Verify(a => a.GetWidgetImageAndInsightText(It.IsAny<ICallContext>(), It.IsAny<int>(), It.IsAny<FilterValuesList>(), It.IsAny<DatePicker>(), It.IsAny<bool>(), It.IsAny<bool>()), Times.Once);
        }

        [Fact]
        public async Task ARefreshPressedWhileAnotherOperationRunsLeavesThatOperationRunning()
        {
            var ui = new Mock<IUIContext>();
            // With an operation already running, each handler is expected to return without ending
            // it.
            ui.Setup(u => u.IsRunningOperation).Returns(true);
            var ctrl = new ControlObjects { WP = Mock.Of<IWidgetDataProvider>(w => w.UiContext == ui.Object) };

            await new RefreshAllSlideInsightText { Ctrl = ctrl }.Do(Mock.Of<ICallContext>());
            await new RefreshAllSlideInsightText_ContextMenu { Ctrl = ctrl }.Do(Mock.Of<ICallContext>());
            await new RefreshSlideInsightText_ContextMenu { Ctrl = ctrl }.Do(Mock.Of<ICallContext>());

            // Never, across all three handlers, so none of them closes the running operation.
            ui.Verify(u => u.EndOperation(), Times.Never);
        }
    }
}
