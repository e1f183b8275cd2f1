/*
 * Excel date picker menu handler, for commands named "date_picker" and "date_picker_ribbon". On a
 * selection change it opens the picker through Do when a single cell holds a date picker formula
 * and carries the control name. TryAddDatePickerToApp can place a "Reference Date" label and a
 * linked value cell, then name that cell so later selections and status checks find it.
 * GetDatePickerStatusInApp sorts that cell into Exists, Deleted or NotExists, and removes stale
 * names when it is Deleted. Value reads and writes go to Ctrl.DatePickerManager, and CSV files
 * disable the command.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinMenu.MenuHandlers;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace AddinExcelMenu.MenuHandlers
{
    [MenuHandler(
            Names = new string[] { "date_picker", "date_picker_ribbon" })]
    public class DatePickerExcel : DatePickerBase
    {
        // Text searched for in the control cell's formula; a hit means the picker cell is still in
        // place.
        private readonly string _datePickerNameRangeName = "DR_DATE_PICKER";
        // Workbook name given to the control cell; it is used to find and clean up that cell.
        private readonly string _namedRangeForDatePicker = "dr_control_date_picker";
        private const string _referenceDateNameRangeName = "DR_REFERENCE_DATE";
        // Static, so only the first Init call across all instances subscribes to selection
        // changes; later instances return without adding a second handler.
        private static bool _initialized;

        // Re-entrancy guard: while Do is awaited, further selection changes are ignored until the
        // finally block clears it.
        private bool _isSelecting;

        public override void Init()
        {
            if (_initialized)
            {
                return;
            }
            Ctrl.GlobalEvents.WorksheetSelectionChange += GlobalEvents_WorksheetSelectionChange;
            _initialized = true;
        }

        private bool ShouldShowDatePickerWindow(Range range)
        {
            try
            {
                // Basic range validation
                if (range.Cells.CountLarge > 1)
                {
                    // Multi-cell selections never open the picker.
                    return false;
                }

                // Check if formula exists and is valid
                string formula = range.TryGetFormula();
                if (!Ctrl.DatePickerManager.IsDatePickerFormula(formula))
                {
                    return false;
                }

                // Check for the date picker control named range
                string nameRange = range.TryGetName();
                // Substring match, so any name containing the control name qualifies; a null name
                // yields false.
                bool containsControlName = nameRange?.Contains(_namedRangeForDatePicker) ?? false;

                return containsControlName;
            }
            catch (Exception ex)
            {
                // Any failure while reading the cell is logged and treated as "do not show".
                ex.LogExceptionError(GetType().Name + ".ShouldShowDatePickerWindow");
                return false;
            }
        }

        private async void GlobalEvents_WorksheetSelectionChange(ICallContext contextSource)
        {
            // Checked before the flag is set, so an early return here leaves _isSelecting
            // untouched.
            if (_isSelecting || IsRunningOrLoading(contextSource))
            {
                return;
            }
            try
            {
                _isSelecting = true;
                var range = (Range)contextSource.Param;
                if (range == null)
                {
                    return;
                }
                // The clone gets its own cancellation token source, which the using block disposes
                // once Do finishes.
                var context = CallContext.CloneWithNewToken(contextSource);
                using (context.Cts)
                {
                    if (ShouldShowDatePickerWindow(range))
                    {
                        await Do(context);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError();
            }
            finally
            {
                _isSelecting = false;
            }
        }

        #region MenuHandlerBase

        public override bool ShouldShowAddCheckbox => true;

        // Adds the cell only when the checkbox is ticked and the status is NotExists or Deleted;
        // Exists or an unticked box returns without changes.
        protected override void TryAddDatePickerToApp(ICallContext context, DateTime? datePickerValue, bool addDatePickerToApp)
        {
            var sheet = context.RunningApp.Sh as Worksheet;
            if (sheet == null)
            {
                return;
            }

            // With cleanup on, a Deleted status has already removed the stale names before the new
            // cell is named below.
            var datePickerStatus = GetDatePickerStatusInApp(sheet);
            LogHelper.Debug($"{GetType().Name}.TryAddDatePickerToApp - DatePickerStatusInApp = {datePickerStatus}, addDatePickerCheckBoxValue = {addDatePickerToApp}");
            switch (datePickerStatus)
            {
                case DatePickerStatus.NotExists:
                    {
                        if (!addDatePickerToApp)
                        {
                            return;
                        }
                        break;
                    }
                case DatePickerStatus.Deleted:
                    {
                        if (addDatePickerToApp)
                        {
                            break;
                        }
                        return;
                    }
                case DatePickerStatus.Exists:
                    {
                        return;
                    }
            }

            // The orange label goes in the next empty column and row from the active cell; NextRow
            // moves one cell down for the value.
            var closestAvailableCell = Ctrl.AddinTasks.CreateAndFormatCell(null, "Reference Date", null, null, Color.Orange, context.RunningApp.Cell.AsRange().NextEmptyColumnAndRow())
                .NextRow();

            // The value cell shows =DR_REFERENCE_DATE in the current culture's short date format.
            Ctrl.AddinTasks.CreateAndFormatCell("=" + _referenceDateNameRangeName, null, CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, null, Color.Black, closestAvailableCell);

            Ctrl.NameRangesManager.SetCellByNamedRange(
                context.RunningApp.Document.AsWorkbook(),
                sheet,
                _namedRangeForDatePicker,
                closestAvailableCell);
        }

        // NotExists when the name does not resolve or spans several cells; Exists when the formula
        // mentions either date name; otherwise Deleted, e.g. after the formula was typed over with
        // a constant.
        private DatePickerStatus GetDatePickerStatusInApp(Worksheet worksheet, bool doCleanup = true)
        {
            var range = (worksheet as _Worksheet).GetRange(_namedRangeForDatePicker);
            if (range == null || range.Cells.CountLarge > 1)
            {
                return DatePickerStatus.NotExists;
            }

            var formula = range.Cells.TryGetFormula();
            var status = formula != null && (formula.Contains(_datePickerNameRangeName) || formula.Contains(_referenceDateNameRangeName))
                ? DatePickerStatus.Exists
                : DatePickerStatus.Deleted;
            if (status == DatePickerStatus.Deleted && doCleanup)
            {
                Workbook workbook = worksheet.Parent;
                if (workbook != null)
                {
                    var list = new List<Name>();
                    // Exact match here, unlike the substring test in ShouldShowDatePickerWindow.
                    var matchingNames = Ctrl.NameRangesManager.GetNamesByPredicate(workbook, (value) => value == this._namedRangeForDatePicker);
                    // Keeps only names owned by this workbook whose range lies on this worksheet;
                    // a failing name is logged and skipped, and deletion waits for a separate
                    // loop.
                    foreach (var name in matchingNames.ToList())
                    {
                        try
                        {
                            if (name != null && name.Parent == workbook && name?.SafeGetRange()?.Worksheet?.Name == worksheet.Name)
                            {
                                list.Add(name);
                            }
                        }
                        catch (Exception exception)
                        {
                            exception.LogExceptionWarn("matchingNames->delete");
                        }
                    }

                    foreach (Name ranges in list)
                    {
                        LogHelper.Info("Deleting " + ranges.Name);
                        Ctrl.NameRangesManager.SafeDelete(workbook, ranges);
                    }
                }

                // Further sweep of the control name for this worksheet, run after the explicit
                // deletions.
                Ctrl.NameRangesManager.TryDeleteNames(workbook, worksheet, _namedRangeForDatePicker, false);

            }

            return status;
        }

        protected override async Task Refresh(ICallContext context)
        {
            // ConfigureAwait(false) lets the continuation run off the caller's synchronization
            // context.
            await Ctrl.WP.RefreshTablesAndFunctions(context).ConfigureAwait(false);
        }

        protected override DateTime GetDatePickerValue(ICallContext context)
        {
            return Ctrl.DatePickerManager.GetDatePickerValue(context);
        }

        protected override void TrySetDatePickerValue(ICallContext context, DateTime? datePickerValue)
        {
            Ctrl.DatePickerManager.SetDatePickerValue(context, datePickerValue);
        }

        public override string GetToolTip(ICallContext context)
        {
            // Tested before IsEnabled, so CSV files get the CSV-specific text rather than the
            // generic disabled one.
            if (context.FilePath.IsCsvFile())
            {
                return Ctrl.RM.GetString("CSVFileNotSupportedTooltip");
            }

            if (!IsEnabled(context))
            {
                return GetNotEnabledTooltip();
            }

            return base.GetToolTip(context);
        }

        public override bool IsEnabled(ICallContext context)
        {
            // CSV files are rejected before the base class rules are consulted.
            if (context.FilePath.IsCsvFile())
            {
                return false;
            }

            return base.IsEnabled(context);
        }

        // Virtual, so a subclass can supply different disabled text.
        public virtual string GetNotEnabledTooltip()
        {
            return Ctrl.RM.GetString("DisabledFileboxTooltip");
        }

        #endregion MenuHandlerBase
    }
}
