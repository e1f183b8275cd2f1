/*
 * Adds failure-tolerant access to PowerPoint Tags and fills shapes with pictures or text. The Try
 * getters and setters catch and log exceptions, returning null or false, and the fill methods
 * finish by stamping the last-refresh tag through ValuesRefreshUtils. ScaleShapeFromImage resizes
 * a shape from an image's pixel size. It treats a 214 by 214 shape, the CreateTextBox default, as
 * not yet sized.
 */
using DotNetUtils;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointExtensions.Common;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace PowerPointExtensions
{
    public static class TagsExtensions
    {
        /// <summary>
        /// Any exception from the lookup or from ToInt is logged and turned into null.
        /// </summary>
        public static int? TryGetIntValue(this Tags tags, string name)
        {
            try
            {
                return tags[name].ToInt();
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(TryGetIntValue) + " name=" + name);
            }

            return null;
        }

        public static bool? TryGetBoolValue(this Tags tags, string name)
        {
            try
            {
                var value = tags[name];
                // A null or empty value returns null without conversion, which lets callers such
                // as IsPicture and IsLogo apply their own defaults.
                if (!value.IsNullOrEmpty())
                {
                    return value.ToBool();
                }

            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(TryGetIntValue) + " name=" + name);
            }

            return null;
        }

        public static long? TryGetLongValue(this Tags tags, string name)
        {
            try
            {
                return tags[name].ToLong();
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(TryGetLongValue) + " name=" + name);
            }

            return null;
        }


        public static string TryGetValue(this Tags tags, string name)
        {
            try
            {
                // A null tags collection yields null through the null-conditional index.
                return tags?[name];
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(TryGetValue) + " name=" + name);
            }

            return null;
        }

        /// <summary>
        /// Returns false for null tags or when Add throws, and true once Add completes.
        /// </summary>
        public static bool TrySetValue(this Tags tags, string name, string value)
        {
            try
            {
                if (tags == null)
                    return false;

                tags.Add(name, value);
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(TrySetValue) + " name=" + name);
            }

            return false;
        }

        public static void CopyTags(this Tags targetTags, Tags sourceTags)
        {
            if (sourceTags == null || targetTags == null)
                return;

            // Tags is indexed from 1 through Count here. A failed Add is logged and the loop moves
            // on to the next tag.
            for (int i = 1; i <= sourceTags.Count; i++)
            {
                try
                {
                    targetTags.Add(sourceTags.Name(i), sourceTags.Value(i));
                }
                catch (Exception ex)
                {
                    ex.LogExceptionWarn(nameof(CopyTags));
                }
            }
        }

        /// <summary>
        /// The steps run in order and the first exception skips the rest, so the refresh tag is
        /// stamped only after the picture fill and scaling succeed; the exception is logged as a
        /// warning.
        /// </summary>
        public static void AddImageWithScale(this Shape shape, string imgFile, ObjectMetaData meta)
        {
            try
            {
                shape.Fill.UserPicture(imgFile);
                shape.Fill.TextureTile = MsoTriState.msoFalse;
                LogHelper.Info("Reading the " + imgFile + " for size.");
                shape.ScaleShapeFromImage(imgFile, meta);
                LogHelper.Info("SetTagLastRefreshValueNow.");
                shape.Tags.SetTagLastRefreshValueNow();
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn(nameof(CopyTags));
            }
        }

        public static void AddImage(this Shape shape, string filePath)
        {
            try
            {
                shape.Fill.UserPicture(filePath);
                LogHelper.Info("AddImage -> Inserting image: " + filePath);
                shape.Fill.TextureTile = MsoTriState.msoFalse;
                // Aspect ratio is locked without any resizing, unlike in AddImageWithScale.
                shape.LockAspectRatio = MsoTriState.msoTrue;
                shape.Tags.SetTagLastRefreshValueNow();
                LogHelper.Info("AddImage -> SetTagLastRefreshValueNow.");
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn(nameof(AddImage));
            }
        }

        /// <summary>
        /// The default width and height of 214 are the size that ScaleShapeFromImage treats as
        /// unsized and replaces with the image's own width.
        /// </summary>
        public static Shape CreateTextBox(this Slide s, float left = 20, float top = 20, float width = 214, float height = 214)
        {
            return s.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, left, top, width, height);
        }

        public static void AddText(this Shape shape, string text, TextProperties properties = null, bool removeHtmlTags = false)
        {
            try
            {
                if (shape == null)
                {
                    return;
                }
                // HTML entities are decoded first, then any <...> run is removed. For example,
                // "&lt;b&gt;Hi&lt;/b&gt;" becomes "Hi".
                if (removeHtmlTags)
                    text = Regex.Replace(WebUtility.HtmlDecode(text), "<.*?>", string.Empty);

                shape.TextFrame.TextRange.Text = text;
                // Without properties the font is left as it is; with them, Bold and FontSize (18
                // by default) are applied to the whole text range.
                if (properties != null)
                {
                    shape.TextFrame.TextRange.Font.Bold =  properties.Bold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                    shape.TextFrame.TextRange.Font.Size = properties.FontSize;
                }

                LogHelper.Info("AddText -> Inserting text");
                shape.Tags.SetTagLastRefreshValueNow();
                LogHelper.Info("AddText -> SetTagLastRefreshValueNow.");
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn(nameof(AddText));
            }
        }

        public static void ScaleShapeFromImage(this Shape shape, string imgFile, ObjectMetaData meta)
        {
            // A missing file leaves the shape unchanged.
            if (!File.Exists(imgFile))
                return;

            using (var i = Image.FromFile(imgFile))
            {
                // Height over width: a 400 by 200 image gives 0.5.
                float tileRatio = (float)i.Height / i.Width;
                var fixSmallSize = shape.Width == 214f &&
                    shape.Height == 214f;
                // Unlocking lets width and height be set independently; the lock is restored
                // below. With a manual size the lock is not touched.
                if (!meta.HasManualSize)
                    shape.LockAspectRatio = MsoTriState.msoFalse;
                // A 214 by 214 shape takes the image width and the matching height, so it becomes
                // 400 by 200 for that image even with a manual size. Otherwise, without a manual
                // size, a 300-wide shape becomes 150 high and keeps its width.
                if (fixSmallSize)
                {
                    shape.Width = i.Width;
                    shape.Height = i.Width * tileRatio;
                }
                else if (!meta.HasManualSize)
                {
                    shape.Height = shape.Width * tileRatio;
                }
                if (!meta.HasManualSize)
                    shape.LockAspectRatio = MsoTriState.msoTrue;
            }
        }

        public static PptTagIdAndValueData GetPptTagIdAndValueData(this string tagValue)
        {
            // Expects exactly "tag:id" with an integer id: "chart:12" gives Tag "chart" and Id 12,
            // while "a:b:3", "chart:x" and blank input give null.
            if (tagValue.IsNullOrWhiteSpace())
                return null;

            var arr = tagValue.Split(':');
            if (arr.Count() != 2)
                return null;

            if (int.TryParse(arr[1], out var data))
                return new PptTagIdAndValueData { Tag = arr[0], Id = data };

            return null;
        }
    }

}
