/*
 * Manages Excel named ranges used for roll-forward: naming a selection with the roll-forward
 * prefix, deleting such a name, and moving one forward. Moving unprotects the sheet, asks the
 * caller's Move delegate for the next range, autofills from the current range across to it and
 * repoints the name, then restores protection.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Date;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Logging;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;

namespace AddinManagers.Managers
{
    // Legacy conditional reference type parsing as Excel.Name.RefersToRange can be null
    #pragma warning disable CS8602
    public class RollForwardManager : IRollForwardManager
    {
        private ControlObjects _controlObjects = new ControlObjects();

        public RollForwardManager(ControlObjects controlObjects)
        {
            _controlObjects = controlObjects;
        }

        public AddRemoveRollForwardRangeResult AddRollForwardRange(ICallContext context)
        {
            AddRemoveRollForwardRangeResult result = AddRemoveRollForwardRangeResult.Success;

            Application excelApplication = context.RunningApp.App.AsExcelApp();
            Range selected = excelApplication.Selection;

            // An empty selection stops here without naming anything.
            if (selected.IsNullOrEmpty())
            {
                result = AddRemoveRollForwardRangeResult.NothingSelected;
                return result;
            }

            // More than one column is reported but not rejected: the range is still named, and the
            // result stays MultipleUniqueColumns unless the name already exists.
            if (selected.GetUniqueColumns().Count != 1)
            {
                result = AddRemoveRollForwardRangeResult.MultipleUniqueColumns;
            }

            if (!selected.TryGetName().ContainsNoCase(RollforwardNames.RollforwardPrefix))
            {
                // The name is the prefix, an underscore and the current UTC Unix timestamp.
                selected.TrySetName($"{RollforwardNames.RollforwardPrefix}_{DateUtils.UnixTimestampLong(DateTime.UtcNow)}");
            }
            else
            {
                // A selection whose existing name already contains the prefix, in any letter case,
                // is left as it is.
                result = AddRemoveRollForwardRangeResult.AlreadyExists;
            }

            return result;
        }

        public AddRemoveRollForwardRangeResult RemoveRollForwardRange(NamedRangeItem rollforwardItem)
        {
            AddRemoveRollForwardRangeResult result = AddRemoveRollForwardRangeResult.Deleted;

            try
            {
                // Any failure while deleting is logged and reported as Failed instead of being
                // thrown.
                rollforwardItem.Object.SafeDelete();
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(RemoveRollForwardRange));
                result = AddRemoveRollForwardRangeResult.Failed;
            }

            return result;
        }

        public void RollForwardDo(NamedRangeItem rollforwardItem, Move move)
        {
            ProtectionHelper ws = null;

            try
            {
                var range = rollforwardItem.Object.RefersToRange;

                var worksheet = range.TryGetParentSheet();
                
                ws = new ProtectionHelper(worksheet);
                ws.TryUnprotect();
                
                // The caller's Move delegate decides where the named range goes next.
                var nextRange = move(range);

                // The box spans the current range and the cell in its top row at the next range's
                // column; for B2:B10 moving to C2:C10 it is B2:C10, so AutoFill extends the
                // current cells into column C.
                Range newRange = worksheet.Range[range, worksheet.Cells[range.Row, nextRange.Column]];

                Talvezo.DotNet.Utils.Logging.LogHelper.Info($"Range is {range.TryGetAddress()}, next is {nextRange.TryGetAddress()}, new is {newRange.TryGetAddress()}");
                
                range.AutoFill(newRange, XlAutoFillType.xlFillDefault);
                // The name is retargeted only after the fill succeeds; an earlier error leaves it
                // where it was and is logged.
                rollforwardItem.Object.RefersTo = nextRange;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "Trying to move name range.");
            }
            finally
            {
                // Protection is reapplied even when the move failed, provided the helper was
                // created.
                ws?.TryProtect();
            }
        }
    }
}
