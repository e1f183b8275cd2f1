/*
 * Ribbon button for "open_status_ribbon" that flags a valid versioned file which other users have
 * open. Its image, label, tooltip and visibility all depend on File.OpenedUsers being non-empty,
 * so the button only shows in that case. Whether it is enabled depends only on the file being
 * versioned and not loading.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using SyncInterfaces.Models;
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers
{

    [MenuHandler(Names = new[] { "open_status_ribbon" })]
    public class OpenStatus : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
            // Returns without ending the UI operation while something is running or loading.
            if (IsRunningOrLoading(context, false))
                return;

            Ctrl.UI.EndOperation();
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            try
            {
                // Any exception, such as a missing File, falls through the empty catch and gives
                // no image.
                if (IsCurrentFileValidAndVersioned(context) &&
                    !context.File.OpenedUsers.IsNullOrEmpty())
                {
                    return Properties.Resources.Useropenedfile_32x32;
                }
            }
            catch { }

            return null;
        }
        public override string GetLabel(ICallContext context)
        {
            try
            {
                if (!IsCurrentFileValidAndVersioned(context))
                    return "";

                if (!context.File.OpenedUsers.IsNullOrEmpty())
                {
                    return Ctrl.RM.GetString("InUseByAnotherUser");
                }

            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "GetLabel->OpenStatus");
            }
            return "";
        }
        public override string GetToolTip(ICallContext context)
        {
            try
            {
                if (!IsCurrentFileValidAndVersioned(context))
                    return "";

                if (!context.File.OpenedUsers.IsNullOrEmpty())
                {
                    // Appends every opened user's display name, joined by commas, to the resource
                    // text, then passes 75 as the length limit to CutStringAndTrimIfNeeded.
                    return StringUtils.CutStringAndTrimIfNeeded($"{Ctrl.RM.GetString("FileInUseByTooltip")} {String.Join(",", context.File.OpenedUsers.Select(a => $"{a.DisplayName}"))}", 75);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "GetToolTip->OpenStatus");
            }
            return "";
        }

        public override bool IsEnabled(ICallContext context)
        {
            return IsCurrentFileVersionedAndNotLoading(context);
        }

        public override bool IsVisible(ICallContext context)
        {
            try
            {
                // Any exception during this check hides the button instead of failing the ribbon
                // callback.
                return IsCurrentFileVersionedAndNotLoading(context) && !context.File.OpenedUsers.IsNullOrEmpty();
            }
            catch { }
            return false;
        }
    }
}
