using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using AddinAPI;
using System;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// agent.set_reference_date — sets the workbook's single reference date and refreshes, so
    /// formulas that resolve today()-like dates (e.g. GETMIS(X, today())) can be recomputed for an
    /// arbitrary as-of date. The value is written to the date picker, then tables and functions
    /// are refreshed.
    /// </summary>
    [MenuHandler(Names = new[] { "agent.set_reference_date" })]
    public class SetReferenceDateCommand : MenuHandlerBase
    {
        // Plausibility window — outside it the value is almost certainly a unit or locale bug.
        private const int MinYear = 1900;
        // Both bounds are inclusive, so 1900-01-01 and 2100-12-31 are accepted.
        private const int MaxYear = 2100;

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null; // automation command — no ribbon surface
        }

        public override string GetLabel(ICallContext context)
        {
            return "agent.set_reference_date";
        }

        public override Task Do(ICallContext context)
        {
            var date = AgentParams.Required(context, "date");
            // Exact invariant-culture parsing accepts only the four-digit year, two-digit month
            // and day form, for example 2024-03-31, and no time part.
            if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var referenceDate))
                throw new AgentRequiredParamException("date", $"expected a date in yyyy-MM-dd format, got '{date}'");
            if (referenceDate.Year < MinYear || referenceDate.Year > MaxYear)
                throw new AgentRequiredParamException("date",
                    $"date out of the supported range {MinYear}-{MaxYear}: '{date}'");

            return DoAsync(context, referenceDate);
        }

        private async Task DoAsync(ICallContext context, DateTime referenceDate)
        {
            // The picker is read back after writing because setting it is not relied on to confirm
            // the value.
            Ctrl.DatePickerManager.SetDatePickerValue(context, referenceDate);
            // Read back to confirm the picker actually took the value.
            var cellValue = Ctrl.DatePickerManager.GetDatePickerValue(context);
            // Only the date parts are compared, so a time component in the stored value does not
            // count as a mismatch.
            var set = cellValue.Date == referenceDate.Date;

            // The refresh runs even when the date did not take, and its outcome is reported
            // separately in refreshed.
            var refreshed = await Ctrl.WP.RefreshTablesAndFunctions(context).ConfigureAwait(true);
            context.Agent.Result = new { reference_date = referenceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), applied = set, refreshed, error = set ? null : "the reference date did not take effect (date-picker value was not updated)" };
        }
    }
}
