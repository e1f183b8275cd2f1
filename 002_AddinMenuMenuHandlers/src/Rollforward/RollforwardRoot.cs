/*
 * Serves as the ribbon root entry of the roll-forward group: Do does nothing, and the class
 * supplies the icon, label, visibility, enabled state and tooltip. The entry is visible only when
 * a running app exists, the data storage treats its document as a forecast model, and the workbook
 * contains a name with the roll-forward prefix. Any exception during the visibility check hides
 * it. Enabling requires a date tag, an unlocked document, named-range permission and a file that
 * is not a budget scenario.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinMenu.Properties;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Threading.Tasks;
using ExcelExtensions;

namespace AddinMenu.MenuHandlers.Rollforward
{
    [MenuHandler(Names = new[] { "roll_forward_root" })]
    public class RollforwardRoot : MenuHandlerBase
    {
        // Empty: the root only groups the child roll commands.
        public override async Task Do(ICallContext context) { }
        public override System.Drawing.Bitmap GetBitmap(ICallContext context)
        {
            return AddinMenu.Properties.Resources.Rollforward_48x48;
        }
        
        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RollforwardButton");
        }

        public override bool IsVisible(ICallContext context)
        {
            try
            {
                // A missing context or running app hides the group.
                if (context?.RunningApp == null) return false;

                if (Ctrl.DataStorage == null || !Ctrl.DataStorage.IsForecastModel(context.RunningApp.Document))
                {
                    return false;
                }

                if (!HasRollForwardRanges(context))
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                DotNetUtils.ExceptionUtils.LogExceptionError(e, "IsVisible");
            }
            return false;
        }
        private bool HasRollForwardRanges(ICallContext context)
        {
            try
            {
                var workbook = context.RunningApp.Document.AsWorkbook();
                // Exceptions here are logged and treated as if no roll-forward range exists, which
                // keeps the group hidden.
                return Ctrl.NameRangesManager.DoesWorkbookContainName(workbook, RollforwardNames.RollforwardPrefix);
            }
            catch (Exception e)
            {
                DotNetUtils.ExceptionUtils.LogExceptionError(e, "HasRollForwardRanges");
            }
            return false;
        }
        public override bool IsEnabled(ICallContext context)
        {
            // A null file makes IsBudgetScenario() != true pass, but the first clause already
            // fails in that case because the date tag is null.
            return (context?.File?.GetDateTagValue() != null
                && !IsDocumentLocked(context)
                && IsEnabledByNamedRange(context)
                && context?.File?.IsBudgetScenario() != true);
        }
        // Tooltips are chosen in priority order: CSV file, then the general disabled state, then
        // missing tags, then the named-range block, and the normal tooltip last.
        public override string GetToolTip(ICallContext context)
        {
            if (ExcelUtils.IsCsvFile(context.FilePath))
            {
                return Ctrl.RM.GetString("CSVFileNotSupportedTooltip");
            }
            if (!IsEnabled(context))
            {
                return Ctrl.RM.GetString("DisabledFileboxTooltip");
            }
            // The missing-tag tooltip appears only when both the month tag and the forecast-new
            // tag are null.
            if (context?.File?.GetMonthTagValue() == null && context?.File?.GetForecastNewTagValue() == null)
            {
                return Ctrl.RM.GetString("RollForwardMissingTooltip");
            }
            if (!IsEnabledByNamedRange(context))
            {
                return Ctrl.RM.GetString("SubmitDisabledRange");
            }
            return Ctrl.RM.GetString("RollForwardTooltip");
        }

    }


}
