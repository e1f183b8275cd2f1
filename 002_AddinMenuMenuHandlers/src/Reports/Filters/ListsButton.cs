/*
 * Ribbon button for lists, shown only when a running app has a non-blank file and disabled for CSV
 * files. GetToolTip picks the CSV message first, then a generic disabled message, then the base
 * tooltip. The label and icon come from resources.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;

namespace AddinMenu.MenuHandlers.Reports.Filters
{
    [MenuHandler(Names = new[] { "lists_button_ribbon" })]
    public class ListsButton : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.ListsButton_32px;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("ListsButton");
        }

        public override bool IsVisible(ICallContext context)
        {
            // Any exception while reading the running app is logged, and control falls through to
            // the false return, so the button is hidden.
            try
            {
                if (context.RunningApp is not null)
                {
                    return !StringUtils.IsNullOrWhiteSpace(context.RunningApp.File);
                }

            }
            catch (Exception err)
            {
                ExceptionUtils.LogExceptionError(err, "ListsGroup->IsVisible");
            }

            return false;
        }

        public override string GetToolTip(ICallContext context)
        {
            if (ExcelUtils.IsCsvFile(context.FilePath))
            {
                return Ctrl.RM.GetString("CSVFileNotSupportedTooltip");
            }

            // CSV is tested first, so this branch covers only files that the base rule disables.
            if (!IsEnabled(context))
            {
                return Ctrl.RM.GetString("DisabledFileboxTooltip");
            }

            return base.GetToolTip(context);
        }

        public override bool IsEnabled(ICallContext context)

        {
            return !ExcelUtils.IsCsvFile(context.FilePath) && base.IsEnabled(context);
        }
    }
}
