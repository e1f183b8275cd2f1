using System;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;

namespace AddinMenu.MenuHandlers.Agent
{
    // Agent write command. Clears the shared reference date picker by reverting it to the
    // workbook's default, which comes from the date tag. If the picker then differs from what it
    // was, the tables and functions are refreshed. The result is reported back to the agent.
    [MenuHandler(Names = new string[] { "agent.clear_reference_date" })]
    public class ClearReferenceDateCommand : MenuHandlerBase
    {
        public override Bitmap GetBitmap(ICallContext context)
        {
            // No icon is shown for this command.
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            // The label is the command name itself.
            return "agent.clear_reference_date";
        }

        public override async Task Do(ICallContext context)
        {
            // Fast-fail rather than queue while a refresh or load is in flight; the caller
            // re-reads and retries shortly.
            if (IsRunningOrLoading(context, false))
            {
                Fail(context, "the add-in is busy (refreshing or loading); retry shortly");
                return;
            }

            // Read the current selection (normalized) and the sheet's date-tag default.
            DateTime? current;
            DateTime? target;
            try
            {
                // Only the date part is kept, so a picker value with a time of day still compares
                // equal to the date-tag default.
                current = Ctrl.DatePickerManager.IsDatePickerValueExists(context)
                    ? (DateTime?)Ctrl.DatePickerManager.GetDatePickerValue(context).Date
                    : null;
                // No target is resolved without a selection, so both values stay null and the
                // equality check below reports "nothing to clear" instead of calling Apply.
                target = current.HasValue
                    ? ReferenceDateDefault.Resolve(context?.File?.GetDateTagValueAsNumberOrNull())
                    : null;
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                LogHelper.Error($"agent.clear_reference_date read - {ex.GetType().Name}");
                Fail(context, "could not read the current reference date");
                return;
            }

            // No selection to clear, or nothing to change (already on the date-tag default - no
            // work, nothing to verify, no refresh).
            if (current == target)
            {
                // This covers both cases: no selection (null equals null) and a picker already on
                // the default.
                Respond(context, target, changed: false, refreshed: false, error: null);
                return;
            }

            bool applied;
            try
            {
                applied = Apply(context, target);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"agent.clear_reference_date - {ex.GetType().Name}");
                Fail(context, "clear failed");
                return;
            }
            if (!applied)
            {
                Fail(context, "the reference date did not change");
                return;
            }

            // Refresh so derived formulas pick up the new date. If the refresh does not complete,
            // the change still stands and the caller refreshes.
            bool refreshed = false;
            string error = null;
            try
            {
                // The continuation stays on the captured context, so the result is written on the
                // same thread that started the command.
                refreshed = await Ctrl.WP.RefreshTablesAndFunctions(context).ConfigureAwait(true);
                if (!refreshed)
                {
                    // The reference date DID change but derived formulas may not be recalculated
                    // yet; the caller should refresh to see updated values.
                    error = "the reference date changed but the refresh did not complete; values may be stale";
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"agent.clear_reference_date refresh - {ex.GetType().Name}");
                error = "the reference date changed but the refresh failed; refresh to see updated values";
            }

            // Changed is true even when the refresh failed, because the picker change stands; the
            // error tells the caller to refresh.
            Respond(context, target, changed: true, refreshed: refreshed, error: error);
        }

        // Applies the clear or set.
        //
        // Without a target the picker is cleared; otherwise the target is set and verified by
        // re-reading the picker.
        private bool Apply(ICallContext context, DateTime? target)
        {
            if (target == null)
            {
                // A null default means the picker is cleared, and the manager's own return value
                // is the verification.
                return Ctrl.DatePickerManager.ClearDatePickerValue(context);
            }
            Ctrl.DatePickerManager.SetDatePickerValue(context, target);
            // The set is checked by re-reading the picker and comparing dates only; a mismatch is
            // reported to the agent as "did not change".
            return Ctrl.DatePickerManager.GetDatePickerValue(context).Date == target.Value.Date;
        }

        // A null date means the picker was cleared, so automatic is true and the source is "none".
        private static void Respond(ICallContext context, DateTime? current, bool changed, bool refreshed, string error)
        {
            // "date_tag" means the date is the sheet's effective date from its date tag.
            context.Agent.Result = new
            {
                automatic = current == null,
                changed = changed,
                current_date = current?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                source = current == null ? "none" : "date_tag",
                refreshed = refreshed,
                error = error,
                warnings = new object[0]
            };
        }

        // Fail always reports changed as false and the source as "unknown". This includes the case
        // where Apply threw partway.
        private static void Fail(ICallContext context, string error)
        {
            context.Agent.Result = new
            {
                automatic = false,
                changed = false,
                current_date = (string)null,
                source = "unknown",
                refreshed = false,
                error = error,
                warnings = new object[0]
            };
        }
    }
}
