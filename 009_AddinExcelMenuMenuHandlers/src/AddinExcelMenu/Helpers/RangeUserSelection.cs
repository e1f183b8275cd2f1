/*
 * Lets the user pick a range or object in Excel through a modeless RangeSelectorForm and returns
 * the pick as an awaitable result. UserSelectRange builds a SelectionHelper over the running Excel
 * application with the caller's validator, allowed object kinds and initial selection, and
 * ShowWindow then opens the form. A TaskCompletionSource links the form's events to the awaiting
 * caller. The result is whatever the helper holds when the form signals completion. It is null if
 * the user closes without completing, the form cannot be shown, or any step throws.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinExcelMenu.MenuHandlers.DynamicRanges;
using DotNetUtils;
using ExcelExtensions;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using static AddinExcelMenu.MenuHandlers.DynamicRanges.RangeSelectorForm;


namespace AddinExcelMenu.Helpers
{
    public class RangeUserSelection : IRangeUserSelection
    {
        public async Task<ISelectedObject?> UserSelectRange(RangeUserSelectionParams selectionParams)
        {
            try
            {
                // Stays null unless OnSelectionCompletedEvent fires before the form closes, so
                // closing without completing yields null.
                ISelectedObject? selectedObject = null;
                
                TaskCompletionSource<ISelectedObject?> tcs = new();

                SelectionHelper selectionHelper =  new SelectionHelper(selectionParams.Context.RunningApp.App.AsExcelApp(), selectionParams.CellsSelectionValidator, selectionParams.AllowedSelectedObjects, selectionParams.InitialSelection);

                if (selectionParams.InitialSelection != null)
                {
                    selectionParams.InitialSelection.Select();
                }

                RangeSelectorForm rangeSelectorDlg = new RangeSelectorForm(selectionHelper);
                rangeSelectorDlg.Context = selectionParams.Context;
                rangeSelectorDlg.ControlObjects = selectionParams.Ctrl;
                rangeSelectorDlg.OnSelectionCompletedEvent += () =>
                {
                    selectedObject = selectionHelper.SelectedObject;
                };
                // After a successful show, closing is the only event that completes the task, and
                // the helper is disposed here because the form is done with it.
                rangeSelectorDlg.Closed += (object? sender, EventArgs args) =>
                {
                    selectionHelper?.Dispose();
                    selectionHelper = null;
                
                    tcs.SetResult(selectedObject);
                };

                // Show is modeless, so this returns at once and the await below waits for Closed;
                // if showing fails, the task is completed with null here instead.
                if (!ShowWindow(rangeSelectorDlg, selectionParams))
                {
                    tcs.SetResult(null);
                }

                return await tcs.Task;
            }
            catch(Exception exception)
            {
                exception.LogExceptionError($"{this.GetType().Name}.{nameof(UserSelectRange)}");
                return null;
            }
        }

        private bool ShowWindow(RangeSelectorForm rangeSelectorDlg, RangeUserSelectionParams selectionParams)
        {
            try
            {
                rangeSelectorDlg.StartPosition = FormStartPosition.CenterScreen;
                rangeSelectorDlg.Show(selectionParams.OwnerWindow);
                return true;
            }
            catch (Exception exception)
            {
                exception.LogExceptionError($"{this.GetType().Name}.{nameof(ShowWindow)}");
                return false;
            }
        }
    }
}
