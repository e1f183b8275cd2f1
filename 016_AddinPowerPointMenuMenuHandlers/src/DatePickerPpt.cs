/*
 * Handles the PowerPoint date picker by keeping the chosen date through the name ranges manager
 * under one key. Reading treats a missing or non-positive timestamp as "no date" and returns
 * DateTime.MinValue. Writing cuts the value to a UTC date before converting it, and a null value
 * is ignored. The label, the IDatePickerManager members and refreshes all read the same stored
 * value.
 */
using AddinAPI;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using AddinPowerPointMenu.Properties;
using DotNetUtils;
using System.Globalization;
using System;
using System.Threading.Tasks;

namespace AddinPowerPointMenu.MenuHandlers
{
    /// <summary>
    /// Date picker that stores the report date in the file under a fixed key as a Unix timestamp.
    /// It is also the add-in's date picker manager (ControlObjects.DatePickerManager); a presentation
    /// has no date formulas, and its date is never cleared.
    /// </summary>
    [MenuHandler(Names = new[] { "date_picker_pp", "date_picker_pp_ribbon" })]
    public class DatePickerPpt : DatePickerBase, IDatePickerManager
    {
        // The key under which the timestamp is read and written in the file.
        private readonly string _customXmlDatePickerValue = "DR_DATE_PICKER";

        protected override async Task Refresh(ICallContext context)
        {
            await Ctrl.WP.RefreshSchemasAndData(context, Analytics(context)).ConfigureAwait(false);
        }

        protected override DateTime GetDatePickerValue(ICallContext context)
        {
            // DateTime.MinValue acts as the "no date" value that IsDatePickerValueExists and
            // GetLabel test for.
            DateTime datePickerValue = DateTime.MinValue;
            long unixTimestamp = Ctrl.NameRangesManager.GetValue<long>(context, _customXmlDatePickerValue);
            // Zero, which a missing key may read as, and negative values both leave the result at
            // MinValue.
            if (unixTimestamp > 0)
            {
                datePickerValue = DateUtils.UnixTimestampToUtcDateTime(unixTimestamp);
            }

            return datePickerValue;
        }

        protected override void TrySetDatePickerValue(ICallContext context, DateTime? datePickerValue)
        {
            if (datePickerValue != null)
            {
                // Cutting the value to a UTC date first means two times on the same day store the
                // same timestamp.
                var currentDateTimestamp = DateUtils.UnixTimestampLong(DateUtils.ToDateOnlyUTC(datePickerValue.Value));
                Ctrl.NameRangesManager.TrySetValue(context, _customXmlDatePickerValue, currentDateTimestamp);
            }
        }

        public bool IsDatePickerValueExists(ICallContext context) => GetDatePickerValue(context) != DateTime.MinValue;
        // Returns the raw stored number, so a missing date comes back as whatever the manager
        // yields instead of MinValue.
        public long GetDatePickerValueAsUnixTimestampLong(ICallContext context) => Ctrl.NameRangesManager.GetValue<long>(context, _customXmlDatePickerValue);
        public bool IsDatePickerFormula(string formula) => false;
        DateTime IDatePickerManager.GetDatePickerValue(ICallContext context) => GetDatePickerValue(context);
        public bool ClearDatePickerValue(ICallContext context) => false;
        public void SetDatePickerValue(ICallContext context, DateTime? datePickerValue) => TrySetDatePickerValue(context, datePickerValue);

        public override string GetToolTip(ICallContext context)
        {
            if (Ctrl.WP.IsFileLoading(context))
            {
                return base.GetToolTip(context);
            }

            return Ctrl.RM.GetString("DatePickerIdle");
        }

        public override string GetLabel(ICallContext context)
        {
            DateTime datePickerValue = GetDatePickerValue(context);
            if (datePickerValue != DateTime.MinValue)
            {
                // The stored date is shown in the current culture's short date pattern, inserted
                // into the DatePickerDate resource format.
                return string.Format(Ctrl.RM.GetString("DatePickerDate"), datePickerValue.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern));
            }

            return Ctrl.RM.GetString("AddDatePickerPPT");
        }
    }
}
