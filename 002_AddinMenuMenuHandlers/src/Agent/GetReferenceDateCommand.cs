/*
 * Answers an agent request with the date picker's reference date as an invariant-culture
 * yyyy-MM-dd string, together with an existence flag and an empty rows array.
 */
using System;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinAPI;

namespace AddinMenu.MenuHandlers.Agent
{
	/// <summary>
	/// Returns the date picker's reference date, when one exists.
	/// </summary>
	[MenuHandler(Names = new[]{"agent.get_reference_date"})]
	public class GetReferenceDateCommand : MenuHandlerBase
	{
		public override System.Drawing.Bitmap GetBitmap(ICallContext context)
		{
			return null;
		}

		public override string GetLabel(ICallContext context)
		{
			return "agent.get_reference_date";
		}

		public override Task Do(ICallContext context)
		{
			// The value is read only after the existence check passes. Otherwise dateValue stays
			// null, and so does datePickerDateValue.
			var exists = Ctrl.DatePickerManager.IsDatePickerValueExists(context);
			DateTime? dateValue = exists
				? (DateTime?) Ctrl.DatePickerManager.GetDatePickerValue(context)
				: null;

			context.Agent.Result = new
			{
				isDatePickerValueExists = exists,
				datePickerDateValue = dateValue?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
				rows = new object[0],
			};

			return Task.CompletedTask;
		}
	}
}
