/*
 * Maintains two workbook defined names: one holding the picked date, and a reference name whose
 * formula points at it. Setting a date stores its date-only UTC form and then refreshes both
 * names, and the same refresh runs after every file open through the event subscribed in the
 * constructor. A refresh does nothing when the date name is absent. Otherwise it creates the
 * reference name or repoints it to "=DR_DATE_PICKER" and sets fixed comments on both names.
 * Clearing deletes the date name and sets the reference name to an empty-text formula. A read of
 * DateTime.MinValue counts as no date.
 */
namespace TelteBex.DatePicker
{
    using System;
    using AddinInterfaces;
    using AddinInterfaces.Interfaces;
    using AddinInterfaces.Models;
    using DotNetUtils;
    using TalveZo.DotNet.Infra.Abstracts;
    using ExcelExtensions;
    using Microsoft.Office.Interop.Excel;

    public class DatePickerManager : IDatePickerManager
    {
        private readonly ControlObjects _ctrl;
        /// <summary>
        /// An Excel formula that evaluates to empty text. It is used so the reference name still
        /// exists after the date name is gone.
        /// </summary>
        private const string EmptyNameValue = "=\"\"";
        private readonly string _datePickerNameRangeName = "DR_DATE_PICKER";
        private readonly string _referenceDateNameRangeName = "DR_REFERENCE_DATE";
        /// <summary>
        /// Makes the reference name evaluate to whatever the date name holds.
        /// </summary>
        private readonly string _datePickerReferenceValue = "=DR_DATE_PICKER";

        public DatePickerManager(ControlObjects ctrl)
        {
            _ctrl = ctrl;
            _ctrl.GlobalEvents.FileAfterOpen += GlobalEvents_FileAfterOpen;
        }

        private void GlobalEvents_FileAfterOpen(ICallContext context)
        {
            UpdateDatePickerNameRanges(context);
        }

        public bool IsDatePickerValueExists(ICallContext context)
        {
            // A date stored as DateTime.MinValue is indistinguishable from having no date.
            return GetDatePickerValue(context) != DateTime.MinValue;
        }

        public DateTime GetDatePickerValue(ICallContext context)
        {
            return _ctrl.NameRangesManager.GetValue<DateTime>(context, _datePickerNameRangeName);
        }

        public long GetDatePickerValueAsUnixTimestampLong(ICallContext context)
        {
            return GetDatePickerValue(context).ToMidDayUtc().UnixTimestampLong();
        }

        public bool ClearDatePickerValue(ICallContext context)
        {
            // Any null link in the chain, including a null context, returns false without touching
            // the workbook.
            var wb = context?.RunningApp?.Document?.AsWorkbook();
            if (wb == null)
            {
                return false;
            }

            try
            {
                _ctrl.NameRangesManager.SafeDeleteName(wb, _datePickerNameRangeName, false);
                
                // If a date can still be read after the delete, the clear is reported as failed
                // and the reference name keeps its formula.
                if (IsDatePickerValueExists(context))
                {
                    return false;
                }

                // The reference name can no longer point at the deleted date name, so it is set to
                // the empty-text formula instead.
                return _ctrl.NameRangesManager.AddOrUpdateNamedValue(wb, _referenceDateNameRangeName, EmptyNameValue);
            }
            catch (Exception ex)
            {
                DotNetUtils.LogHelper.Error($"{this.GetType().Name}.{nameof(ClearDatePickerValue)} - {ex.GetType().Name}");
                return false;
            }
        }

        /// <summary>
        /// If no value provided then remove date picker value
        /// </summary>
        public void SetDatePickerValue(
            ICallContext context,
            DateTime? datePickerValue)
        {
            if (datePickerValue.HasValue == false)
            {
                ClearDatePickerValue(context);
                return;
            }

            // Only the date part is kept, in UTC form, before it is written.
            var datePickerDate = datePickerValue.Value.ToDateOnlyUTC();
            _ctrl.NameRangesManager.TrySetValue(context, _datePickerNameRangeName, datePickerDate);
            // Refreshing right after the write creates the reference name the first time a date
            // appears in the workbook.
            UpdateDatePickerNameRanges(context);
        }

        public void UpdateDatePickerNameRanges(ICallContext context)
        {
            try
            {
                // There are no null checks here. A null context or document throws, and the catch
                // below only logs it.
                var wb = context.RunningApp.Document.AsWorkbook();
                var datePickerNameRange = wb.TryGetNamedValue(_datePickerNameRangeName);
                // Without a date name, the reference name and both comments are left as they are.
                if (datePickerNameRange == null)
                {
                    return;
                }

                UpdateDatePickerDescription(datePickerNameRange);
                var referenceDateNameRange = wb.TryGetNamedValue(_referenceDateNameRangeName);
                // The helper may create the name, so its return value, not the earlier lookup, is
                // what receives the comment.
                referenceDateNameRange = UpdateReferenceDateValue(wb, referenceDateNameRange);
                UpdateReferenceDateDescription(referenceDateNameRange);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{GetType().Name}.{nameof(UpdateDatePickerNameRanges)}");
            }
        }

        /// <summary>
        /// This is a plain substring test, so a formula mentioning a longer name such as
        /// "=DR_DATE_PICKER_2" also counts as a date picker formula.
        /// </summary>
        public bool IsDatePickerFormula(string formula)
        {
            return !String.IsNullOrWhiteSpace(formula) && 
                   (formula.Contains(_datePickerNameRangeName) ||
                    formula.Contains(_referenceDateNameRangeName));
        }

        #region helpers

        private void UpdateDatePickerDescription(Name datePickerNameRange)
        {
            if (datePickerNameRange == null)
            {
                return;
            }

            try
            {
                const string datePickerComment = "Original named range for the selected reference date";
                // The comment is written only when it differs, ignoring case, so an
                // already-correct name is not rewritten.
                if (!StringUtils.CmpNoCase(datePickerNameRange.Comment, datePickerComment))
                {
                    datePickerNameRange.Comment = datePickerComment;
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + "." + nameof(UpdateDatePickerDescription));
            }
        }

        private void UpdateReferenceDateDescription(Name referenceDateNameRange)
        {
            if (referenceDateNameRange == null)
            {
                return;
            }

            try
            {
                const string referenceDateComment = "Represents the selected reference date, changes dynamically with reference date selection";
                if (!StringUtils.CmpNoCase(referenceDateNameRange.Comment, referenceDateComment))
                {
                    referenceDateNameRange.Comment = referenceDateComment;
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + "." + nameof(UpdateReferenceDateDescription));
            }
        }

        private Name UpdateReferenceDateValue(Workbook wb, Name referenceDateNameRange)
        {
            try
            {
                if (referenceDateNameRange == null)
                {
                    _ctrl.NameRangesManager.AddOrUpdateNamedValue(wb, _referenceDateNameRangeName, _datePickerReferenceValue);
                }
                else if (!StringUtils.CmpNoCase(referenceDateNameRange.RefersTo?.ToString(), _datePickerReferenceValue))
                {
                    referenceDateNameRange.RefersTo = _datePickerReferenceValue;
                }

                // The name is re-read from the workbook so the caller gets the Name object whether
                // it was just created or already existed.
                return wb.Names.Item(_referenceDateNameRangeName, System.Type.Missing, System.Type.Missing);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{GetType().Name}.{nameof(UpdateReferenceDateValue)}");
                // A null return makes UpdateReferenceDateDescription skip the comment update.
                return null;
            }
        }
        #endregion
    }
}
