/*
 * Marks, removes and rolls forward Excel named ranges used for roll-forward. Adding names a
 * single-column selection with the roll-forward prefix plus a UTC Unix timestamp. Removing deletes
 * the name through the workbook that owns it. Rolling forward autofills from the named range into
 * the range that the caller's move returns, then repoints the name there. Sheet protection is
 * lifted for the fill and restored afterwards.
 */
using System;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace AddinManagers.Managers
{
    public class RollForwardManager : IRollForwardManager
    {
        /// <summary>
        /// The constructor replaces this default, so deletions go through the NameRangesManager of
        /// the ControlObjects passed in.
        /// </summary>
        private readonly ControlObjects _controlObjects = new ControlObjects();

        public RollForwardManager(ControlObjects controlObjects) =>
            _controlObjects = controlObjects;

        public AddRemoveRollForwardRangeResult AddRollForwardRange(ICallContext context)
        {
            var result = AddRemoveRollForwardRangeResult.Success;
            var app = context.RunningApp.App.AsExcelApp();
            var selectedRange = (Range)app.Selection ;
            if (selectedRange.IsNullOrEmpty())
            {
                result = AddRemoveRollForwardRangeResult.InvalidRangeError;
            }
            else
            {
                // The unique-column count must be exactly one, so a selection such as A1:B5 is
                // rejected.
                if (selectedRange.GetUniqueColumns().Count != 1)
                {
                    result = AddRemoveRollForwardRangeResult.OnlyOneColumnAllowed;
                }
                else if (!selectedRange.TryGetName().ContainsNoCase(RollforwardNames.RollforwardPrefix))
                {
                    // The timestamp suffix keeps names created at different times distinct.
                    selectedRange.TrySetName($"{RollforwardNames.RollforwardPrefix}_{DateUtils.UnixTimestampLong(DateTime.UtcNow)}");
                }
                else
                {
                    // Any existing name on the range that contains the prefix, in any letter case,
                    // counts as already added; it is left unchanged.
                    result = AddRemoveRollForwardRangeResult.AlreadyAdded;
                }
            }

            return result;
        }


        public AddRemoveRollForwardRangeResult RemoveRollForwardRange(NamedRangeItem rollforwardItem)
        {
            var result = AddRemoveRollForwardRangeResult.Success;
            try
            {
                var name = rollforwardItem.Object;
                if (name is not null)
                {
                    // Find owning workbook from the Name's parent
                    Workbook owner = null;
                    try
                    {
                        // A workbook-scoped name has the workbook as its parent, and a
                        // sheet-scoped name has a worksheet, whose own parent is the workbook. If
                        // reading the parent throws, the code falls back to a direct delete.
                        if (name.Parent is Workbook workbook)
                        {
                            owner = workbook;
                        }
                        else if (name.Parent is Worksheet worksheet)
                        {
                            owner = worksheet.Parent as Workbook;
                        }
                    }
                    catch
                    {
                        owner = null;
                    }

                    if (owner is not null)
                    {
                        // Delete through the shared NameRangesManager
                        _controlObjects.NameRangesManager.SafeDelete(owner, name);
                    }
                    else
                    {
                        // Fallback: direct name delete if parent could not be resolved
                        name.SafeDelete();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as Error instead of propagating to the caller.
                ex.LogExceptionError();
                result = AddRemoveRollForwardRangeResult.Error;
            }

            return result;
        }

        public void RollForwardDo(NamedRangeItem rollforwardItem, Move move)
        {
            ProtectionHelper helper = null;
            try
            {
                var range = rollforwardItem.Object.RefersToRange;
                var sheet = range.TryGetParentSheet();
                helper = new ProtectionHelper(sheet);
                helper.TryUnprotect();
                var nextRange = move(range);
                // This spans from the target column in the original top row to the original range.
                // For example, C2:C10 with a next range of D2:D10 gives C2:D10, so AutoFill
                // extends column C into D.
                Range newRange = sheet.Range[sheet.Cells[range.Row, nextRange.Column], range];
                LogHelper.Info($"Range is {range.TryGetAddress()}, next is {nextRange.TryGetAddress()}, new is {newRange.TryGetAddress()}");
                
                range.AutoFill(newRange);
                // Repointing the name makes the next call start from the newly filled column.
                rollforwardItem.Object.RefersTo = nextRange;
            }
            catch (Exception exception)
            {
                exception.LogExceptionError("Trying to move name range.");
            }
            finally
            {
                // The helper is null if the failure happened before it was created; in that case
                // no protection is reapplied.
                helper?.TryProtect();
            }
        }
    }
}
