/*
 * Shared base for refresh menu handlers that rewrite insight text shapes from downloaded widget
 * data. RefreshSlideInsightText groups a slide's shapes by the parent widget link in their tags
 * and makes one download per link, while RefreshShapeInsightText does the same for a single shape.
 * Both derive the widget id from the link, read the file's global filters, the DR_DATE_PICKER
 * named range and the date-picker format, and then call GetWidgetImageAndInsightText. The class
 * also supplies the role-dependent icon, the enabled state and the idle or loading tooltip.
 */
using System;
using System.Collections.Generic;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using AddinPowerPointMenu.Properties;
using Microsoft.Office.Interop.PowerPoint;
using System.Drawing;
using System.Threading.Tasks;
using PowerPointExtensions;
using PowerPointExtensions.Common;
using DotNetUtils;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models;

namespace AddinPowerPointMenu.MenuHandlers
{
    public abstract class RefreshInsightBase : PowerPointBaseMenu
    {
        protected async Task<bool> RefreshSlideInsightText(ICallContext context, Slide slide)
        {
            // Maps each widget link to the shapes receiving its title and description; either slot
            // may be null.
            var shapesWithInsightTextByLink = new Dictionary<string, (Shape ShapeTitle, Shape ShapeDescription)>();

            // Getting shapes that containes a link.
            for (int j = 1; j <= slide.Shapes.Count; j++)
            {
                var shape = slide.Shapes[j];
                var link = shape.Tags.GetParentWidgetLink();
                if (!link.IsNullOrEmpty())
                {
                    var hasTitle = shape.Tags.HasInsightTextTitleTag();
                    var hasDescription = shape.Tags.HasInsightTextDescriptionTag();

                    // A later shape with the same link replaces only the slot whose tag it
                    // carries. Example: shape A (title tag) then shape B (description tag), both
                    // linked to L, give (A, B); a shape carrying both tags fills both slots.
                    if (shapesWithInsightTextByLink.TryGetValue(link, out var currentShape))
                    {
                            var shapeTitle = hasTitle ? shape : currentShape.ShapeTitle;
                            var shapeDesc = hasDescription ? shape : currentShape.ShapeDescription;
                            shapesWithInsightTextByLink[link] = (shapeTitle, shapeDesc);

                    }
                    else
                    {
                        // A linked shape with neither tag still creates an entry, so its link is
                        // still downloaded below.
                        shapesWithInsightTextByLink[link] = (hasTitle ? shape : null, hasDescription ? shape : null);
                    }
                }
            }

            foreach (var shpInsightText in shapesWithInsightTextByLink)
            {
                try
                {
                    var idConnectVis = shpInsightText.Key.GetChartValue().ToIntOrZero();
                    var filters = Ctrl.GlobalFilters.For(context.FilePath);

                    var datePicker = new DatePicker
                    {
                        Value = Ctrl.NameRangesManager.GetValue<long>(context, "DR_DATE_PICKER"),
                        Format = Ctrl.DataStorage.GetDatePickerSettings(context.RunningApp?.Document?.AsPresentation())?.Format
                    };
                    var imageAndInsightText = await Ctrl.PublishObjectsAPI.GetWidgetImageAndInsightText(context, idConnectVis, filters, datePicker);
                    // Item2 holds the call status and Item1 the payload; a failed download skips
                    // only this link.
                    if (!imageAndInsightText.Item2.Success)
                    {
                        LogHelper.Error("RefreshSlideInsightText -> Error downloading insight text");
                        continue;
                    }

                    // Null slots are skipped by the null-conditional calls; unlike
                    // RefreshShapeInsightText, there is no empty-text check before writing.
                    shpInsightText.Value.ShapeTitle?.AddText(imageAndInsightText.Item1.Text.Title);
                    shpInsightText.Value.ShapeDescription?.AddText(imageAndInsightText.Item1.Text.Description);
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("RefreshSlideInsightText");
                }
            }
            // Returns true even when every download failed; exceptions raised while collecting
            // shapes are not caught here and reach the caller.
            return true;
        }

        /// <summary>
        /// Returns true only when text was written; it returns false for no link, no insight tag, a
        /// failed download, empty text or an exception.
        /// </summary>
        protected async Task<bool> RefreshShapeInsightText(ICallContext context, Shape shape)
        {
            try
            {
                var widgetLink = PowerPointExtensions.Common.ValuesRefreshUtils.GetParentWidgetLink(shape.Tags);

                if (widgetLink.IsNullOrEmpty())
                {
                    return false; // no link
                }

                var isTitle = shape.Tags.HasInsightTextTitleTag();
                var isDescription = shape.Tags.HasInsightTextDescriptionTag();

                if (!isTitle && !isDescription)
                {
                    LogHelper.Error("RefreshShapeInsightText -> Shape has no title or descriton tags");
                    return false; // no change needed
                }

                var id = widgetLink.GetChartValue().ToIntOrZero();
                var filters = Ctrl.GlobalFilters.For(context.FilePath);

                var datePicker = new DatePicker
                {
                    Value = Ctrl.NameRangesManager.GetValue<long>(context, "DR_DATE_PICKER"),
                    Format = Ctrl.DataStorage.GetDatePickerSettings(context.RunningApp?.Document?.AsPresentation())?.Format
                };
                var imageAndInsightText = await Ctrl.PublishObjectsAPI.GetWidgetImageAndInsightText(context, id, filters, datePicker);

                if (!imageAndInsightText.Item2.Success)
                {
                    LogHelper.Error("RefreshShapeInsightText -> Error downloading insight text");
                    return false;
                }

                // A shape tagged as both title and description receives the title.
                string shapeText = isTitle ? imageAndInsightText.Item1.Text.Title : imageAndInsightText.Item1.Text.Description;
                if (shapeText.IsNullOrEmpty())
                {
                    return false; // no change needed
                }

                shape.AddText(shapeText);
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("RefreshShapeInsightText");
            }

            return false;
        }


        public override Bitmap GetBitmap(ICallContext context)
        {
            // Picks the connect icon when IsVisibleByRole returns false.
            if (!IsVisibleByRole())
            {
                return Resources.Refresh_ppt_connect_48x48;
            }
            else
            {
                return Resources.Refresh_48x48;
            }
        }

        public override bool IsEnabled(ICallContext context)
        {
            // Result blocks the calling thread until IsValidFileAndNotLoading completes.
            return IsValidFileAndNotLoading(context).Result;
        }

        public override string GetToolTip(ICallContext context)
        {
            if (!Ctrl.WP.IsFileLoading(context))
            {
                return Ctrl.RM.GetString("RefreshSlideTooltipIdle");
            }

            return Ctrl.RM.GetString("RefreshTooltipLoading");
        }
    }
}
