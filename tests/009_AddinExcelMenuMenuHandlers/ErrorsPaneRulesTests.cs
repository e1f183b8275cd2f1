/*
 * Checks the static rules of ErrorsPaneAfterRefresh with plain inputs and no workbook. ShouldOpen
 * takes a flag and a list of errors. IsSkipped takes refresh context parameters.
 * ShouldResolveMissingFunctions takes a flag, a count and whether an operation is running.
 */
using AddinExcelMenu.MenuHandlers.Errors;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Refresh;
using Xunit;

namespace Tests.AddinExcelMenu
{
    /// <summary>
    /// When the errors pane opens by itself after a refresh, and when it leaves the pane to the
    /// missing-function resolution.
    /// </summary>
    public class ErrorsPaneRulesTests
    {
        /// <summary>
        /// Severity defaults to Error, so only the Warning case below changes it.
        /// </summary>
        private static DataError Error(DataErrorType type, DataErrorSeverity severity = DataErrorSeverity.Error)
            => new DataError(type, "a.xlsx", "1") { Severity = severity };

        [Fact]
        public void OnlyAnActionableErrorOpensThePane()
        {
            // With the flag true, one FunctionSyntax error at Error severity opens the pane, even
            // next to a LogOlder error.
            Assert.True(ErrorsPaneAfterRefresh.ShouldOpen(true, new[] { Error(DataErrorType.LogOlder), Error(DataErrorType.FunctionSyntax) }));
            // A false first argument keeps the pane closed whatever the errors.
            Assert.False(ErrorsPaneAfterRefresh.ShouldOpen(false, new[] { Error(DataErrorType.FunctionSyntax) }));
            // A FunctionSyntax error lowered to Warning does not count, and neither does a
            // MissingInId error.
            Assert.False(ErrorsPaneAfterRefresh.ShouldOpen(true, new[] { Error(DataErrorType.MissingInId), Error(DataErrorType.FunctionSyntax, DataErrorSeverity.Warning) }));
        }

        [Fact]
        public void RefreshesThatResolveMissingFunctionsLeaveThePaneAlone()
        {
            // A RemovingFunction origin is enough to skip, even with AddMissingFunctions false.
            Assert.True(ErrorsPaneAfterRefresh.IsSkipped(new RefreshContextParams { RefreshOrigin = "RemovingFunction", AddMissingFunctions = false }));
            Assert.True(ErrorsPaneAfterRefresh.IsSkipped(new RefreshContextParams { AddMissingFunctions = true }));
            Assert.False(ErrorsPaneAfterRefresh.IsSkipped(new RefreshContextParams { AddMissingFunctions = false }));
            // A running operation blocks resolution even with the flag true and a count of 2.
            Assert.False(ErrorsPaneAfterRefresh.ShouldResolveMissingFunctions(true, 2, operationRunning: true));
        }
    }
}
