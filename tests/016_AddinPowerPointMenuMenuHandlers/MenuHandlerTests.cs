/*
 * Presses the PowerPoint menu's refresh controls on the add-in that Started starts once, using
 * presentations Started.NewPresentation creates, and then checks the shapes. Each shape edit goes
 * through Started.Ui so it runs on the add-in's UI thread. Press waits until the test's condition
 * holds and the control is enabled again. The collection attribute shares the one started add-in
 * with PowerPointAddinTests and keeps their tests from running in parallel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using ExcelExtensions.Presentation;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointExtensions.Common;
using PowerPointHost;
using RenviVex;
using Xunit;

namespace Tests.RenviVex
{
    /// <summary>The PowerPoint menu's refresh handlers, pressed on the add-in as PowerPoint starts it (Started).</summary>
    [Collection("PowerPoint add-in")]
    public class MenuHandlerTests
    {
        [Fact]
        public void RefreshAllSlidesFillsEveryLinkedShapeAndLeavesTheOthers()
        {
            var pres = Started.NewPresentation("RefreshAll.pptx");
            var shapes = pres.Slides[1].Shapes;
            // a published object the server does not know: its download fails and the shape keeps its picture
            var unknown = Started.Ui(() =>
            {
                var shape = shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 360, 300, 300, 200);
                shape.Tags.Add(ValuesRefreshUtils.DR_LINK_TAG, "dr_publish_object:999");
                shape.Fill.UserPicture("kept.png");
                return shape;
            });
            // Press returns once shape 4 has a last-refresh time and the control is enabled again,
            // so the checks below run after the refresh.
            Assert.True(Started.Press("pp_refresh_all_slides_connect", () => shapes[4].Tags[ValuesRefreshUtils.DR_LAST_REFRESH_TIME_TAG] != ""));
            Assert.NotNull(Started.Picture(shapes[2]));
            Assert.NotNull(Started.Picture(shapes[3]));
            Assert.Equal("6,950", shapes[4].TextFrame.TextRange.Text);
            // Shape 1 has no tags, so the refresh leaves it with no tags and no picture.
            Assert.Equal(0, shapes[1].Tags.Count);
            Assert.Null(Started.Picture(shapes[1]));
            Assert.Equal("kept.png", Started.Picture(unknown));
            // The empty last-refresh tag shows that the failed download recorded no refresh time.
            Assert.Equal("", unknown.Tags[ValuesRefreshUtils.DR_LAST_REFRESH_TIME_TAG]);
        }

        [Fact]
        public void RefreshSlideFillsOnlyTheActiveSlide()
        {
            var pres = Started.NewPresentation("RefreshSlide.pptx");
            var other = Started.Ui(() =>
            {
                var slide = pres.Slides.Add(2, 12);
                var shape = slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 0, 0, 100, 100);
                shape.Tags.Add(ValuesRefreshUtils.DR_LINK_TAG, "dr_chart:102");
                // Slide 1 is selected again after slide 2 is added, so slide 1 is the active slide
                // the refresh works on.
                pres.Slides[1].Select();
                return shape;
            });
            var chart = pres.Slides[1].Shapes[2];
            Assert.True(Started.Press("pp_refresh_slide_connect", () => Started.Picture(chart) != null));
            // The shape on slide 2 is linked too, yet it gets no picture.
            Assert.Null(Started.Picture(other));
        }

        [Fact]
        public void RefreshInsightTextWritesTheWidgetsTextIntoTheSelectedShape()
        {
            var pres = Started.NewPresentation("Insight.pptx");
            var title = Started.Ui(() =>
            {
                var shape = pres.Slides[1].Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 0, 400, 300, 40);
                shape.Tags.SetParentWidgetLink("dr_chart:101");
                shape.Tags.SetInsightTextTitleTag(true);
                // Selecting the shape makes it the target of the context-menu refresh.
                shape.Select();
                return shape;
            });
            // Waits until the text is no longer empty. Contains is used because the text may hold
            // more than the title.
            Assert.True(Started.Press("context_menu_refresh_insights_text", () => title.TextFrame.TextRange.Text != ""));
            Assert.Contains("Revenue", title.TextFrame.TextRange.Text);
        }
    }
}
