/*
 * Adds a PowerPoint command that asks an external app which widget to import, downloads that
 * widget's image and optional insight text from the server, and places them on the active slide.
 * Do collects the chart ids already linked in the presentation and sends them, with a fresh GUID,
 * to the external app. Only an "importWidget" reply reaches AddInsightWidget. That method
 * validates the link, fetches the model using the global filters and date picker, and passes it to
 * CreateInsightShapes, which builds and tags the shapes. Each step reports failure as null or
 * false, and Do only logs it.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointExtensions;
using PowerPointExtensions.Common;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandlerAttribute(Names = ["import_widget_pp"])]
    public class ImportWidget : TagItemBase
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.PP_IMPORT_WIDGET, context);
        }

        protected override bool CheckSameLinkIdExistence => true;
        protected override bool AsPicture => true;

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("ImportWidget -> Begin");
            // Returns before the try whose finally runs EndOperation, so an operation already in
            // progress is left running.
            if (Ctrl.WP.UiContext.IsRunningOperation)
            {
                return;
            }
            try
            {
                // Analytics is sent before the slide check, so it is recorded even when nothing is
                // imported; subclasses change only the event constant.
                Ctrl.API.SendTrackAnalytics(Analytics(context), context.Cts.Token);

                var app = (_Application)context.RunningApp.App;
                var slide = app.ActiveSlide();
                if (slide == null)
                {
                    Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("NoActiveSlide"));
                    return;
                }

                // Reached only once an active slide exists; context.Cts is the same source whose
                // token the later requests use.
                await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("LoadingData"))
                    .ConfigureAwait(false);

                // we need to move to main thread before do a PPT operation
                await Ctrl.UI.SynchronizationContext;

                var id = Guid.NewGuid();
                // Built after the switch to the UI context because GetExistingWidgets walks COM
                // slides and shapes.
                PowerPointWidgetModel widgetModel = new PowerPointWidgetModel(id.ToString(), null)
                {
                    InsightsEnabled = true,
                    ExistingWidgets = GetExistingWidgets(context),
                };

                var widgetLinkInfo = await Ctrl.ExternalAppAPI.GetPowerPointWidgetInfo(widgetModel, context.Cts.Token);

                // Any other Command value ends the operation without changes, and the slide
                // captured before the request is the target.
                if (widgetLinkInfo.Command == "importWidget")
                {
                    var result = await AddInsightWidget(context, slide, widgetLinkInfo);
                    // A false result is only logged; the user sees no alert.
                    if (!result)
                    {
                        LogHelper.Error("ImportWidget - Widget was not added.");
                    }
                }
            }
            catch (Exception ex)
            {
                Ctrl.Alerts.ErrorMessage(ex.LogExceptionError("ImportWidget"));
            }
            finally
            {
                Ctrl.WP.UiContext.EndOperation();
                LogHelper.Info("ImportWidget -> End");
            }
        }

        /// <summary>
        /// Scans every shape on every slide and returns its chart id, skipping shapes whose tags
        /// mark them as pictures. Duplicates are kept, so a widget placed twice appears twice. An
        /// exception stops the scan and returns the ids found so far.
        /// </summary>
        private List<int> GetExistingWidgets(ICallContext context)
        {
            List<int> ret = new List<int>();
            try
            {
                var ppt = context.RunningApp.Document.AsPresentation();
                foreach (Slide slide in ppt.Slides)
                {
                    foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in slide.Shapes)
                    {
                        if (ValuesRefreshUtils.IsPicture(shape.Tags))
                        {
                            continue;
                        }

                        var linkTag = ValuesRefreshUtils.GetTagLinkValue(shape.Tags);
                        // A missing chart value gives null through ?. and is skipped rather than
                        // added.
                        var chartId = ValuesRefreshUtils.GetChartValue(linkTag)?.ToInt();
                        if (chartId != null)
                        {
                            ret.Add((int)chartId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "GetExistingWidgets");
            }

            return ret;
        }

        /// <summary>
        /// Returns false at the first failing step: a link that is not a DR tag, a refused paste, a
        /// zero id, no model, or failed shape creation.
        /// </summary>
        protected async Task<bool> AddInsightWidget(ICallContext context, Slide slide, PowerPointWidgetInfo info)
        {
            if (!ValuesRefreshUtils.IsDrTag(info.WidgetLink) || !CanPaste(context, info.WidgetLink))
            {
                return false;
            }

            // ToIntOrZero turns a missing or non-numeric id into 0, which the next check rejects.
            var widgetId = ValuesRefreshUtils.GetChartValue(info.WidgetLink).ToIntOrZero();
            if (widgetId == 0)
            {
                return false;
            }

            // An unparsable IsWithInsights counts as false; the image is always requested (true),
            // while text is requested only with insights.
            var generateText = info.IsWithInsights.ToBoolOrDefault(false);

            var model = await GetImageAndInsightTextFromServer(context, widgetId, true, generateText);
            if (model == null)
            {
                return false;
            }

            if (!CreateInsightShapes(slide, generateText, info.WidgetLink, model))
            {
                return false;
            }

            return true;
        }

        private bool CreateInsightShapes(Slide slide, bool generateText, string widgetLink, ImageAndInsightTextModel model)
        {
            // Both usings last to the end of the method, so the temp file still exists when
            // AddImage reads its path; the loaded image is only used for its size.
            using var tempFile = ImageUtils.CreateTemp(model.Image);
            using var image = Image.FromFile(tempFile.FilePath);
            int width = image.Width;
            int height = image.Height;
            var imageAspectRatio = (float)width / (float)height;

            var slideWidth = slide.Master.Width;
            var slideHeight = slide.Master.Height;

            //margin         = 2% of slide width
            float marginPercentage = 0.02f;
            // The margin comes from the width but is also used vertically.
            float margin = slideWidth * marginPercentage;

            float leftPercentage = 0.6f;
            float width1 = slideWidth * leftPercentage - 2 * margin;
            // The image starts at 9 margins from the top, so subtracting 11 leaves 2 margins below
            // it. On a 960x540 slide, margin is 19.2, width1 is 537.6 and height1 is 328.8.
            float height1 = slideHeight - (2 * margin) - (9 * margin);

            float width2 = width1;
            float height2 = width2 / imageAspectRatio;
            // An 800x400 image has ratio 2 and gives height2 268.8, which fits. A taller image is
            // capped at height1 instead, and its width is shrunk to keep the ratio.
            if (height2 > height1)
            {
                height2 = height1;
                width2 = height2 * imageAspectRatio;
            }

            var imageTextbox = slide.CreateTextBox(margin, (4 * margin) + (5 * margin), width2, height2);
            try
            {
                imageTextbox.AddImage(tempFile.FilePath);
                imageTextbox.Tags.SetTagLinkValue(widgetLink);
                imageTextbox.Tags.SetManualSizeManage(false);
                imageTextbox.Tags.SetIsPicture(ObjectMetaValueType.Yes);
                imageTextbox.Tags.SetInsightImageTag(generateText);

                if (generateText)
                {
                    var textOffset = slideWidth * 0.02f;
                    var textWidth = slideWidth - (2 * textOffset);
                    var textHeight = slideHeight;
                    // The title box spans the slide width less 2% on each side, starting 2 margins
                    // down, and is as tall as the whole slide.
                    var textTextbox = slide.CreateTextBox(textOffset, 2 * margin, textWidth, textHeight);

                    var textWidth2 = (slideWidth * 0.4f) - (2 * margin);
                    var textHeight2 = slideHeight;
                    // The description sits right of the image: 537.6 + 57.6 = 595.2 in the
                    // example, 211.2 down and 345.6 wide.
                    var textTextbox2 = slide.CreateTextBox(width2 + 3 * margin, (11 * margin), textWidth2, textHeight2);
                    try
                    {
                        textTextbox.AddText(model.Text.Title, new TextProperties
                        {
                            Bold = true,
                            FontSize = 36,
                        });
                        textTextbox.Tags.SetParentWidgetLink(widgetLink);
                        textTextbox.Tags.SetInsightTextTitleTag(generateText);

                        textTextbox2.AddText(model.Text.Description);
                        textTextbox2.Tags.SetParentWidgetLink(widgetLink);
                        textTextbox2.Tags.SetInsightTextDescriptionTag(generateText);
                    }
                    catch
                    {
                        // The image and title boxes are removed before rethrowing, so the outer
                        // catch returns false.
                        imageTextbox.TryDelete();
                        textTextbox.TryDelete();
                        throw;
                    }
                }
            }
            catch
            {
                imageTextbox.TryDelete();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the document's DR_DATE_PICKER value and date format, requests the widget with the
        /// file's global filters, and ignores the second tuple element. It returns null when the
        /// model fails the validity check or anything throws.
        /// </summary>
        protected async Task<ImageAndInsightTextModel> GetImageAndInsightTextFromServer(ICallContext context, int id, bool generateImage, bool generateText)
        {
            try
            {
                var filtersValues = Ctrl.GlobalFilters.For(context.FilePath);

                // get current DATA_PICKER value
                var valueFromFile = Ctrl.NameRangesManager.GetValue<long>(context, "DR_DATE_PICKER");
                var date = new DatePicker { Value = valueFromFile, Format = Ctrl.DataStorage.GetDatePickerSettings(context.RunningApp?.Document?.AsPresentation())?.Format };
                var (model, result) = await Ctrl.PublishObjectsAPI.GetWidgetImageAndInsightText(context, id, filtersValues, date, generateImage, generateText);

                if (!DownloadedFileDataHelper.IsValid(model))
                {
                    LogHelper.Error("GetImageAndInsightTextFromServer -> Error downloading image or insight text");
                    return null;
                }

                return model;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("GetImageAndInsightTextFromServer");
                return null;
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.ImportWidget_ppt_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("ImportWidgetButton");
        }

        public override string GetToolTip(ICallContext context)
        {
            // While the file is loading, the base tooltip is shown; otherwise the idle text is.
            if (Ctrl.WP.IsFileLoading(context))
            {
                return base.GetToolTip(context);
            }

            return Ctrl.RM.GetString("ImportWidgetIdle");
        }
    }
}
