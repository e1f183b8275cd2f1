using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AddinInterfaces.Models.Errors;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace Tests.TelteBex
{
    /// <summary>
    /// Worksheet functions behind a flag, from the add-in's start: the flag service's toggles file (FEATURE_TOGGLES) and
    /// the desktop app's features (ADDIN_FEATURES) are the settings the host programs read.
    /// </summary>
    public class GatedFunctionTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MetricCellGivesTheBackendsValueWithTheFlagOnAndNameErrorWithItOff(bool flagOn)
        {
            var toggles = Path.Combine(Path.GetTempPath(), "feature-toggles.txt");
            File.WriteAllText(toggles, flagOn ? "excel_metric_functions org=1\n" : "other_flag\n");
            // With the flag off the cell's #NAME? names no function of the organization: the add-in says so, the user closes its window.
            var cell = Run("FEATURE_TOGGLES", toggles, "=DR.METRIC(Average_revenue,\"Month\",\"2024-01\")", registerMetric: true,
                done: (value, _) => flagOn ? value is double : value is ExcelError,
                beforeRefresh: flagOn ? (Action)null : () => Tests.AddinErrorsManager.ErrorHandlersTests.Answer<global::AddinAPI.Functions.FunctionNotInOrgErrorHandling>(w => w.Close()));
            // metric 301: the average revenue of the stand-in's 2024-01 rows (1200, 800, 950)
            Assert.Equal(flagOn ? (object)((1200.0 + 800 + 950) / 3) : ExcelError.ExcelErrorName, cell);
        }

        /// <summary>
        /// The backend's code on the failed query (INVALID_DIMENSION) raises the catalog's card, by its resolver; the metric the
        /// error cell calls is in the workbook, so the refresh (waited out) reports no missing function.
        /// </summary>
        [Fact]
        public void MetricCellOnADimensionTheMetricLacksRaisesTheInvalidDimensionCard()
        {
            var toggles = Path.Combine(Path.GetTempPath(), "feature-toggles.txt");
            File.WriteAllText(toggles, "excel_metric_functions\n");
            DataError card = null, missing = null;
            Run("FEATURE_TOGGLES", toggles, "=DR.METRIC(Average_revenue,\"Colour\",\"Red\")", registerMetric: true,
                done: (_, errors) => (card = errors.Values.FirstOrDefault(e => e.DataErrorType == DataErrorType.MetricErrored)) != null
                    && (missing = errors.Values.FirstOrDefault(e => e.DataErrorType == DataErrorType.MissingFunction)) != null);
            Assert.Equal("MetricInvalidDimension", card?.Resolver?.GetType().Name);
            Assert.Null(missing);
        }

        [Fact]
        public void AiCellShowsTheServicesAnswerAfterARefresh()
        {
            var cell = Run("ADDIN_FEATURES", "addin_ai_features", "=DR.AI(AI_PROMPT,\"Regions\",A2:A4)", registerMetric: false,
                done: (value, _) => value is string s && s.StartsWith("Regions:"));
            Assert.Equal("Regions: 3 data row(s).", cell);
        }

        /// <summary>
        /// The add-in started with the setting, the formula entered in B2 (after metric 301 is registered as the formula
        /// builder does when the user picks it), refresh pressed: B2's value as Excel calculates it, once done says so.
        /// </summary>
        private static object Run(string setting, string value, string formula, bool registerMetric, Func<object, DataErrors, bool> done, Action beforeRefresh = null)
        {
            var was = Environment.GetEnvironmentVariable(setting);
            Environment.SetEnvironmentVariable(setting, value);
            var desktopApp = ExcelHost.Host.StartDesktopApp();
            try
            {
                using (var backend = ExcelAddinTests.StartBackend())
                {
                    var ribbon = ExcelAddinTests.Start(backend, out var app, out var book, out var xml);
                    var menu = ExcelAddinTests.Menu(ribbon);
                    app.Recalculating += () => ExcelHost.Host.Recalculate(app);
                    var refresh = ExcelHost.Host.Control(app, xml, "refresh_ribbon");
                    Assert.True(ExcelAddinTests.Wait(() => { var on = false; UiThread.Context.Send(_ => on = ribbon.OnRibbonEnabled(refresh), null); return on; }));
                    if (registerMetric)
                    {
                        // the workbook holds metric 301 under its name (as saved where the flag was on); the user picks it in the builder
                        UiThread.Context.Send(_ => book.Names.Add("Average_revenue", "widget_metric_301_0_tt_1"), null);
                        Task added = null;
                        UiThread.Context.Send(_ => added = menu.Ctrl.FunctionsData.AddOrUpdateMetric(menu.CurrentCallingContext(refresh), 301), null);
                        Assert.True(ExcelAddinTests.Wait(() => added.IsCompleted));
                    }
                    UiThread.Context.Send(_ => ((Worksheet)book.ActiveSheet).Range["B2"].Formula = formula, null);
                    beforeRefresh?.Invoke();
                    UiThread.Context.Send(_ => ExcelHost.Host.Press(ribbon, xml, refresh), null);
                    string file = null;
                    UiThread.Context.Send(_ => file = menu.CurrentCallingContext(refresh).FilePath, null);
                    object cell = null;
                    ExcelAddinTests.Wait(() =>
                    {
                        UiThread.Context.Send(_ => ExcelHost.Host.Recalculate(app), null);
                        return ExcelHost.Host.Calculated.TryGetValue("Sheet1!B2", out cell)
                            && done(cell, menu.Ctrl.DataErrorsAPI.Get(file));
                    });
                    return cell;
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable(setting, was);
                desktopApp?.Kill();
            }
        }
    }
}
