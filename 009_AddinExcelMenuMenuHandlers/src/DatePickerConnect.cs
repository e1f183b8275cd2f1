/*
 * Date picker menu item that extends the Excel date picker handler and changes its visibility,
 * icon, label and tooltips. It is shown only when the base role check returns false. The label
 * falls back in order from an add prompt to a stored title to the base label.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using System.Drawing;

namespace AddinExcelMenu.MenuHandlers
{
    [MenuHandler(Names = new string[] { "date_picker_connect" })]
    public class DatePickerConnect : DatePickerExcel
    {
        #region Menu Handler Overrides

        public override bool IsVisible(ICallContext context)
        {
            return !IsVisibleByRole();
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.DatePicker_connect_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            // With no date picker value yet, the add prompt wins over any stored title.
            if (!Ctrl.DatePickerManager.IsDatePickerValueExists(context))
            {
                return Ctrl.RM.GetString("AddDatePickerConnect");
            }

            var datePickerData = Ctrl.DataStorage.GetDatePickerSettings(context.RunningApp.Document);

            // A null settings object or an empty title falls through to the base label.
            if (!string.IsNullOrEmpty(datePickerData?.Title))
            {
                return datePickerData.Title;
            }

            return base.GetLabel(context);
        }

        public override string GetNotEnabledTooltip()
        {
            return Ctrl.RM.GetString("DisabledReferenceFieldNotSavedFileTooltip");
        }

        public override string GetToolTip(ICallContext context)
        {

            // This waits synchronously on the asynchronous file check. An invalid or still-loading
            // file gets the connect tooltip in place of the base one.
            if (!IsValidFileAndNotLoading(context).Result)
            {
                return Ctrl.RM.GetString("DatePickerConnectTooltip");
            }

            return base.GetToolTip(context);
        }
        #endregion

    }
}
