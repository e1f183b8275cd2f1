/*
 * Implements the "tag_item_pp_ribbon" command. It creates a text box on the active slide, lets the
 * user attach a link tag through an insert/edit dialog, and refreshes the slide. TagItem reads the
 * clipboard and creates the shape, then calls SetTagAndRefresh from TagItemBase and deletes the
 * shape when that returns false. The base class seeds the tag from the clipboard, can veto the
 * paste through CanPaste, writes the dialog output into the shape's tags and refreshes inside a UI
 * busy operation.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointExtensions;
using PowerPointExtensions.Common;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandler(Names = new string[1] { "tag_item_pp_ribbon" })]
    public class TagItem : TagItemBase
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.PP_ADD_OBJECT, context);
        }

        // Turns on the duplicate link-id check in CanPaste for this handler; the base default is
        // false.
        protected override bool CheckSameLinkIdExistence => true;

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("TagItem -> Begin");
            // A running operation blocks a second insert; returning here does not reach
            // EndOperation in the finally block.
            if (Ctrl.WP.UiContext.IsRunningOperation)
            {
                return;
            }
            try
            {
                // Read before the shape is created; tag-formatted clipboard text becomes the
                // initial tag value in SetTagAndRefresh.
                string clipboardText = Clipboard.GetText();
                LogHelper.Info("TagItem -> " + context.File.FilePath);
                Slide slide = ((_Application)context.RunningApp.App).ActiveSlide();
                if (slide == null)
                {
                    Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("NoActiveSlide"));
                    return;
                }
                Ctrl.API.SendTrackAnalytics(Analytics(context), context.Cts.Token);
                // Placeholder box at (20, 20), 214 by 214 in size, that receives the tags.
                Shape selected = slide.CreateTextBox(20f, 20f, 214f, 214f);
                LogHelper.Info($"Shape -> {selected.Type}");
                try
                {
                    if (!(await SetTagAndRefresh(context, slide, selected, clipboardText)))
                    {
                        // False means the dialog was cancelled or CanPaste refused, so the empty
                        // placeholder is not left on the slide.
                        selected.TryDelete();
                    }
                }
                catch (Exception ex2)
                {
                    // Errors from the dialog or the refresh are only logged here, with no alert,
                    // and the shape stays on the slide.
                    ExceptionUtils.LogExceptionError(ex2, "SetTagAndRefresh dialog open.");
                }
            }
            catch (Exception ex)
            {
                Ctrl.Alerts.ErrorMessage(ExceptionUtils.LogExceptionError(ex, "TagItem"));
            }
            finally
            {
                Ctrl.WP.UiContext.EndOperation();
            }
            LogHelper.Info("TagItem -> End");
        }

        // Passed to the dialog and to ObjectMetaData; it also flips the second argument of the
        // duplicate check in CanPaste.
        protected override bool AsPicture => true;

        public override string GetLabel(ICallContext context)
        {
            return "Paste as Picture";
        }

        public override bool IsEnabled(ICallContext context)
        {
            return IsValidFileAndNotLoading(context).Result;
        }
    }

    public abstract class TagItemBase : PowerPointBaseMenu
    {
        protected abstract bool AsPicture { get; }

        /// <summary>
        /// Empty override, so the base command does nothing; TagItem supplies the actual flow.
        /// </summary>
        public override async Task Do(ICallContext context)
        {
        }

        protected async Task<bool> SetTagAndRefresh(ICallContext context, Slide slide, Shape selected, string clipboardText)
        {
            // An existing tag on the shape takes precedence; the clipboard is used only when the
            // shape has no tag and the clipboard text is tag-formatted.
            string text = selected.Tags.GetTagLinkValue();
            if (text.IsNullOrWhiteSpace() && clipboardText.IsDrTag())
            {
                text = clipboardText;
            }
            // CanPaste is consulted only for tag-formatted clipboard text, so a plain clipboard
            // never blocks the dialog.
            if (clipboardText.IsDrTag() && !CanPaste(context, text))
            {
                return false;
            }
            bool isMSM = selected.Tags.HasManualSizeManage();
            using (InsertEditObject dlg = new InsertEditObject
            {
                ControlObjects = Ctrl,
                Context = context,
                UIContext = AddinManager.UiContext,
                ElementName = selected.Name + " " + selected.Title,
                AsPicture = AsPicture,
                Input = new ObjectMetaData(text, AsPicture),
                Description = "Enter the widget id from dashboard",
                CustomTitle = "Attach TalveZo object",
                IsManualSizeManage = isMSM
            })
            {
                if (dlg.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window()) != DialogResult.OK)
                {
                    return false;
                }
                selected.Tags.SetTagLinkValue(dlg.Output.RawString);
                selected.Tags.SetManualSizeManage(dlg.IsManualSizeManage);
                selected.Tags.SetIsPicture(dlg.Output.Type);
                // The tags are written before the busy operation starts, so RefreshObject is
                // called on the slide after the new link is in place.
                await Ctrl.WP.UiContext.BeginOperation(true, true, context.Cts, LoadingSlideText(slide.Name)).ConfigureAwait(continueOnCapturedContext: false);
                await Ctrl.UI.SynchronizationContext;
                _ = await Ctrl.WP.RefreshObject(context, slide).ConfigureAwait(continueOnCapturedContext: false);
                await Ctrl.UI.SynchronizationContext;
                return true;
            }
        }

        protected virtual bool CanPaste(ICallContext context, string tagValue)
        {
            // An empty tag, or a value whose id/value data cannot be parsed (null), allows the
            // paste; only a parsed id is checked.
            if (tagValue.IsNullOrWhiteSpace())
            {
                return true;
            }
            Presentation presentation = context.RunningApp.Document.AsPresentation();
            PptTagIdAndValueData tagIdAndValueData = tagValue.GetPptTagIdAndValueData();
            if (tagIdAndValueData == null)
            {
                return true;
            }
            // The second argument is !AsPicture; for example, a picture handler passes false, and
            // the warning then refers to "values".
            if (CheckSameLinkIdExistence && presentation.DoesLinkExist(tagIdAndValueData.Id.ToString(), !AsPicture))
            {
                string str = (AsPicture ? "values" : "images");
                Ctrl.Alerts.WarnMessage($"Cannot paste this with link id = {tagIdAndValueData.Id} since there are {str} with same link id");
                return false;
            }
            if (!CanPasteByLinkTag(context, tagIdAndValueData.Tag))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Hook for subclasses to veto a paste based on the tag part of the parsed data; the
        /// default accepts every tag.
        /// </summary>
        protected virtual bool CanPasteByLinkTag(ICallContext context, string tag)
        {
            return true;
        }

        protected virtual bool CheckSameLinkIdExistence => false;

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override bool IsEnabled(ICallContext context)
        {
            return IsValidFileAndNotLoading(context).Result;
        }
    }
}
