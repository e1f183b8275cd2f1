/*
 * Runs a date picker hosted by the external app and applies the chosen date. Do sends the current
 * date and the document's stored format to GetDatePicker. On a save result it stores the returned
 * format and title, then passes the date to the subclass through TrySetDatePickerValue,
 * TryAddDatePickerToApp and Refresh, in that order. Subclasses decide where the date is kept, and
 * GetLabel reads it back from there.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.Properties;
using Talvezo.DotNet.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using Newtonsoft.Json.Linq;

namespace AddinMenu.MenuHandlers
{
	public abstract class DatePickerBase : MenuHandlerBase
	{
		/// <summary>
		/// Passed to the picker as ShouldShowAddCheckBox; subclasses override it to offer the add
		/// option, whose answer returns as AddDatePickerToExcel.
		/// </summary>
		public virtual bool ShouldShowAddCheckbox => false;

		public override async Task Do(ICallContext context)
		{

			SendTrackAnalytics(context, AnalyticsConstants.OPEN_DATE_PICKER);

			var datePickerValue = GetDatePickerValue(context);

			DatePickerSettings datePickerSettings = Ctrl.DataStorage.GetDatePickerSettings(context.RunningApp.Document);
			string format = "MM/yyyy";
			// MinValue means no date is set, so the picker opens on the current UTC time; the
			// format stays MM/yyyy unless stored settings give a non-blank one.
			if (datePickerValue == DateTime.MinValue)
			{
				datePickerValue = DateTime.UtcNow;
			}
			if (datePickerSettings != null && !datePickerSettings.Format.IsNullOrWhiteSpace())
			{
				format = datePickerSettings.Format;
			}
			Guid guid = Guid.NewGuid();
			// Each call gets a fresh GUID as the picker id, and the date is sent as a Unix
			// timestamp of the ToMidDayUtc value.
			var datePickerModel = new DatePickerModel(guid.ToString(), DateUtils.UnixTimestampLong(DateUtils.ToMidDayUtc(datePickerValue)), format)
			{
				ShouldShowAddCheckBox = ShouldShowAddCheckbox
			};
			var model = await Ctrl.ExternalAppAPI.GetDatePicker(datePickerModel, context.Cts.Token);
			// Any other command leaves the settings and the date unchanged. An exception from
			// GetDatePicker is raised outside the try and leaves Do.
			if (model.Command == "datePickerResult" || model.Command == "connectRefDate")
			{
				try
				{
					SendTrackAnalytics(context, AnalyticsConstants.SAVE_DATE_PICKER);

					Ctrl.DataStorage.SetDatePickerSettings(context.RunningApp.Document, new DatePickerSettings()
					{
						Format = model.Format,
						Title = model.Title
					});

					// A CurrentDate that reads as zero falls back to local DateTime.Now, which
					// ToDateOnlyUTC then reduces like any other value.
					DateTime result = (model.CurrentDate.ToLongOrZero() == 0) ? DateTime.Now : DateUtils.UnixTimestampToUtcDateTime(model.CurrentDate.ToLongOrZero());

					await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("RefreshData")).ConfigureAwait(false);
					await Ctrl.UI.SynchronizationContext;

					result = DateUtils.ToDateOnlyUTC(result);
					// The date is stored before Refresh runs, so the refresh sees it; an exception
					// here becomes an error alert, and EndOperation still runs.
					TrySetDatePickerValue(context, result);
					TryAddDatePickerToApp(context, result, model.AddDatePickerToExcel);

					await Refresh(context).ConfigureAwait(false);
					await Ctrl.UI.SynchronizationContext;
				}
				catch (Exception exception)
				{
					Ctrl.Alerts.ErrorMessage(exception.LogExceptionError("DatePicker"));
				}
				finally
				{
					Ctrl.UI.EndOperation();
				}
			}
		}

		public override Bitmap GetBitmap(ICallContext context)
		{
			return Resources.DatePicker_32x32.Clone() as Bitmap;
		}

		public override string GetLabel(ICallContext context)
		{
			var datePickerDate = GetDatePickerValue(context);
			return datePickerDate != DateTime.MinValue
				? string.Format(Ctrl.RM.GetString("DatePickerDate"), datePickerDate.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern))
				: Ctrl.RM.GetString("AddDatePicker");
		}

		public override bool IsVisible(ICallContext context)
		{
			return true;
		}

		// The date the picker holds (MinValue when none), where the host keeps it.
		protected abstract DateTime GetDatePickerValue(ICallContext context);

		protected abstract void TrySetDatePickerValue(ICallContext context, DateTime? datePickerValue);

		// Refreshes the data after the date changed.
		protected abstract Task Refresh(ICallContext context);

		/// <summary>
		/// By default the add request is ignored; the flag carries the user's choice from the
		/// picker.
		/// </summary>
		protected virtual void TryAddDatePickerToApp(ICallContext context, DateTime? datePickerValue, bool addDatePickerToApp)
		{
			//By design override!
		}

		public override string GetToolTip(ICallContext context)
		{
			return base.GetToolTip(context);
		}
	}
}
