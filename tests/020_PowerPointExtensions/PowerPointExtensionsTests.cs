/*
 * Checks link tags and text writing on a slide's text box. NewSlide adds a fresh presentation with
 * one slide and hands the presentation back, so a test can search for links across it.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointExtensions;
using PowerPointExtensions.Common;
using Xunit;

namespace Tests.PowerPointExtensions
{
    /// <summary>The tag and text extensions, run against the Office stand-in's PowerPoint.</summary>
    public class PowerPointExtensionsTests
    {
        /// <summary>
        /// Logging is set up once, before the class's first test.
        /// </summary>
        static PowerPointExtensionsTests() => global::DotNetUtils.LogHelper.InitLogger("Tests", System.IO.Path.GetTempPath());

        private static Slide NewSlide(out Presentation presentation)
        {
            presentation = new ApplicationClass().Presentations.Add();
            return presentation.Slides.Add(1, 1);
        }

        [Fact]
        public void LinkTagIsFoundOnlyOnShapesOfTheSameKind()
        {
            var slide = NewSlide(out var presentation);
            var shape = slide.CreateTextBox();
            shape.Tags.SetTagLinkValue("dr_publish_object:42");
            shape.Tags.SetIsPicture(ObjectMetaValueType.picture);

            Assert.Equal("dr_publish_object:42", shape.Tags.GetTagLinkValue());
            // The link is found only when the picture flag matches and the value is equal or, with
            // contains, holds the given text.
            Assert.True(presentation.DoesLinkExist("dr_publish_object:42", isPicture: true));
            Assert.True(presentation.DoesLinkExist("object:4", isPicture: true, contains: true));
            Assert.False(presentation.DoesLinkExist("dr_publish_object:42", isPicture: false));
            Assert.False(presentation.DoesLinkExist("dr_publish_object:7", isPicture: true));
        }

        [Fact]
        public void TextIsWrittenWithoutHtmlAndWithItsFont()
        {
            var shape = NewSlide(out _).CreateTextBox();

            // The tags arrive HTML-escaped, yet removeHtmlTags still drops them, leaving only the
            // words with the given bold and size on the whole range.
            shape.AddText("&lt;b&gt;Net sales&lt;/b&gt; up", new TextProperties { Bold = true, FontSize = 24 }, removeHtmlTags: true);

            Assert.Equal("Net sales up", shape.TextFrame.TextRange.Text);
            Assert.Equal(MsoTriState.msoTrue, shape.TextFrame.TextRange.Font.Bold);
            Assert.Equal(24, shape.TextFrame.TextRange.Font.Size);
            // Writing text also stamps the last-refresh-time tag, which reads back as a long.
            Assert.NotNull(shape.Tags.TryGetLongValue(ValuesRefreshUtils.DR_LAST_REFRESH_TIME_TAG));
        }
    }
}
