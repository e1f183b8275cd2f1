/*
 * Menu handler registered as "period_name" that lets the user pick new tag values for the current
 * file and submits the file with them. Do runs a guarded sequence: it stops when busy, on a budget
 * scenario or when the named range disables submission, collects tags through SetTagsTask, then
 * submits inside a UI operation. The submit result is kept in _wasLastFileSubmitted, so AfterDo
 * must follow Do on the same instance to raise the period-changed event. The other members build
 * the button's label, image, tooltip and enabled or visible state from the file's scenario, cycle
 * and active period tag values.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinMenu.Properties;
using AddinAPI;
using AddinAPI.CommonTasks;
using AddinManagers.Helpers;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using SyncInterfaces.Helpers;
using SyncInterfaces.Models;

namespace AddinMenu.MenuHandlers
{
    [MenuHandlerAttribute(Names = new[] { "period_name" })]
    public class PeriodName : MenuHandlerBase, IFileBoxDate
    {
        // Assigned only after SubmitFile completes, so an early return or exception in Do leaves
        // the value from the previous run in place.
        private bool _wasLastFileSubmitted;

        // Passed to SubmitFile as refreshAfterTagChange; a subclass can override it to submit
        // without that refresh.
        protected virtual bool RefreshAfterChangeTag
        {
            get { return true; }
        }

        public override async Task Do(ICallContext context)
        {
            if (IsRunningOrLoading(context, false))
            {
                return;
            }

            try
            {
                // Budget scenario files return here silently, with no message to the user.
                if (context.File.IsBudgetScenario())
                {
                    return;
                }

                if (!IsEnabledByNamedRange(context))
                {
                    Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("SubmitDisabledRange"));
                    return;
                }

                var tst = new SetTagsTask(Ctrl.ExternalAppAPI, Ctrl.WP, Ctrl.Alerts);
                // A false result ends Do before analytics are sent or anything is submitted.
                if (!await tst.Run(context))
                {
                    return;
                }
                
                SendTrackAnalytics(context, AnalyticsConstants.EDIT_TAG);

                // BeginOperation resumes on any thread because of ConfigureAwait(false), so the
                // next await returns to the UI synchronization context before the submit; the
                // finally block closes the operation with EndOperation.
                await Ctrl.UI.BeginOperation(true, false, null, Ctrl.RM.GetString("CommittingData")).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;

                LogHelper.Info("PeriodName->Before submitting file " + context.FilePath);
                // SubmitFile calls this resolver with tag values and gets back the result of
                // CloneTagsAndSetValues, which combines those values with the tags chosen in
                // SetTagsTask.
                TagValuesResolver setTagHandler = values =>
                {
                    return DocumentVersion.CloneTagsAndSetValues(values, tst.Result.Tags);
                };
                // context.Param reaches SubmitFile as analytics only when it is AnalyticsData;
                // otherwise null is passed.
                _wasLastFileSubmitted = (bool)await SubmitFile(context, setTagHandler, refreshAfterTagChange: RefreshAfterChangeTag, analytics: context.Param as AnalyticsData);
                LogHelper.Info($"PeriodName->After submitting file {context.FilePath} result={_wasLastFileSubmitted}");
            }
            catch (Exception ex)
            {
                // Any failure from the tag dialog or the submit is shown to the user as its
                // message instead of propagating.
                Ctrl.Alerts.ErrorMessage(ex.Message);
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }

        public override void AfterDo(ICallContext context)
        {
            // The period-changed event is raised only when the most recent Do actually submitted
            // the file.
            if (_wasLastFileSubmitted)
            {
                Ctrl.GlobalEventsPublisher.RaiseFileAfterPeriodChanged(context);
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            if (context.File == null)
            {
                return null;
            }
            var value = context.File.GetActivePeriodTagValueAsString();
            // No image is shown while the file has no active period value, which leaves a
            // text-only button.
            if (StringUtils.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            return Resources.TimeDim_32x32;
        }

        // Builds a multi-line label: a scenario line unless it is blank or "None", a budget cycle
        // line for "Budget", then the active period value, then a forecast cycle line for
        // "Forecast". Any exception is logged and null is returned, while a missing or invalid
        // file gives an empty string.
        public override string GetLabel(ICallContext context)
        {
            try
            {
                if (context.File == null)
                {
                    return string.Empty;
                }
                if (!context.File.IsValidDocumentVersion())
                {
                    return string.Empty;
                }
                StringBuilder sb = new StringBuilder();
                var scenario = context.File.GetScenario();
                if (!StringUtils.IsNullOrWhiteSpace(scenario)
                    && scenario != "None")
                {
                    sb.AppendLine($"{Ctrl.RM.GetString("ScenarioLabelPrefix")} {scenario}");
                }

                if (!StringUtils.IsNullOrWhiteSpace(scenario)
                    && scenario == "Budget")
                {
                    // The cycle line is added only when the tag, its value and the value's text
                    // are all non-blank.
                    var budgetCycle = context.File.GetBudgetCycleTagValue();
                    if (budgetCycle != null
                        && budgetCycle.value != null
                        && (!StringUtils.IsNullOrWhiteSpace(budgetCycle.value.ToString())))
                    {
                        sb.AppendLine($"{Ctrl.RM.GetString("BudgetCycleLabelPrefix")} {budgetCycle.value}");
                    }
                }

                var tagValue = context.File.GetActivePeriodTagValueAsString();
                var isForecastScenario = !StringUtils.IsNullOrWhiteSpace(scenario)
                                         && scenario == "Forecast";

                if (isForecastScenario
                && Ctrl.AddinManager.HasFeatureFlag("forecast_cycle_management"))
                {
                    // With the flag on, a value such as "Forecast (New): Q3" becomes "Scenario
                    // cycle: Q3"; values without that prefix are unchanged.
                    tagValue = tagValue.Replace("Forecast (New):", "Scenario cycle:");
                }

                sb.AppendLine(tagValue);

                if (isForecastScenario)
                {
                    var forecastCycle = context.File.GetForecastCycleTagValue();
                    if (forecastCycle != null
                        && forecastCycle.value != null
                        && (!StringUtils.IsNullOrWhiteSpace(forecastCycle.value.ToString())))
                    {
                        // Append rather than AppendLine, so the forecast cycle ends the label with
                        // no trailing line break, while every earlier line ends with one.
                        sb.Append($"{Ctrl.RM.GetString("ForecastCycleLabelPrefix")} {forecastCycle.value}");
                    }
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "PeriodName.GetLabel");
                return null;
            }
        }

        // Gives the raw form of the active period value rather than the display string used by the
        // label, and "" for a missing file or invalid document version.
        public string GetFileBoxDate(ICallContext context)
        {
            if (context.File == null)
            {
                return "";
            }
            if (!context.File.IsValidDocumentVersion())
            {
                return "";
            }
            return context.File.GetActivePeriodTagValueAsRawString();
        }

        public override string GetToolTip(ICallContext context)
        {
            // Split-file text takes priority, then the disabled-range message, and only then the
            // base tooltip.
            if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
            {
                return SplitFileHelper.GetSplitFileTooltip(Ctrl);
            }

            if (!IsEnabledByNamedRange(context))
            {
                return Ctrl.RM.GetString("SubmitDisabledRange");
            }
            
            return base.GetToolTip(context);
        }

        public override bool IsEnabled(ICallContext context)
        {
            // National file version of a split file - period changes don't affect the local national file version
            if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl)) {
                return false;
            }

            // .Result blocks on the async check; the lock and named-range checks run only when it
            // returns true.
            return IsValidFileAndNotLoading(context).Result
                   && !IsDocumentLocked(context)
                   && IsEnabledByNamedRange(context);
        }

        public override bool IsVisible(ICallContext context)
        {
            // The null-conditional read avoids a NullReferenceException when no file is open, and
            // that case is then rejected below.
            var tagValue = context.File?.GetActivePeriodTagValueAsString();
            if (context.File == null ||
                StringUtils.IsNullOrWhiteSpace(tagValue)
                || !IsValidFileAndNotLoading(context).Result)
            {
                return false;
            }

            return true;
        }
    }
}
