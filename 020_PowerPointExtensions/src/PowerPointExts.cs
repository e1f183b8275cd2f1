/*
 * Small helpers around the PowerPoint object model: a cast to Presentation, a scan of every shape
 * for a matching link tag, and null-tolerant getters for the active selection and slide that log
 * exceptions as warnings and return null.
 */
using DotNetUtils;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointExtensions.Common;
using System;

namespace PowerPointExtensions
{
    public static class PowerPointExts
    {
        public static Presentation AsPresentation(this object o)
        {
            return (Presentation)o;
        }

        /// <summary>
        /// Visits every shape on every slide and compares only shapes whose picture flag equals
        /// isPicture; untagged shapes count as pictures. With contains, a stored link "x/12"
        /// matches "12"; otherwise plain string equality is needed. Returns on the first hit.
        /// </summary>
        public static bool DoesLinkExist(this Presentation presentation, string tagLinkValue, bool isPicture, bool contains = false)
        {
            foreach (Slide item in presentation.Slides)
            {
                foreach (Shape shape in item.Shapes)
                {
                    if (shape.Tags.IsPicture() == isPicture)
                    {
                        var existingTagLinkValue = shape.Tags.GetTagLinkValue();
                        if (contains) { 
                            if(existingTagLinkValue.Contains(tagLinkValue))
                                return true;
                        }
                        else
                        {
                            if (existingTagLinkValue == tagLinkValue)
                                return true;
                        }
                    }
                }
            }

            return false;
        }

        public static Selection ActiveSelection(this _Application app)
        {
            try
            {
                // A null app or window gives null without an exception.
                return app?.ActiveWindow?.Selection;
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn(nameof(ActiveSelection));
            }

            return null;
        }

        public static Slide ActiveSlide(this _Application app)
        {
            try
            {
                return app?.ActiveWindow?.View.Slide;
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn(nameof(ActiveSlide));
            }
            return null;
        }
    }
}
