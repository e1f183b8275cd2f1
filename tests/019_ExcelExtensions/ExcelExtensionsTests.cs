/*
 * Checks formula call extraction, column grouping and protection detection. Each test adds its own
 * workbook and works on its first worksheet, so no state passes between tests.
 */
using System.Linq;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace Tests.ExcelExtensions
{
    /// <summary>The workbook, worksheet and range extensions, run against the Office stand-in's Excel.</summary>
    public class ExcelExtensionsTests
    {
        /// <summary>
        /// Logging to the temp folder is set up once, before the class's first test.
        /// </summary>
        static ExcelExtensionsTests() => global::DotNetUtils.LogHelper.InitLogger("Tests", System.IO.Path.GetTempPath());

        private static Workbook NewBook() => new ApplicationClass().Workbooks.Add();

        private static Worksheet Sheet(Workbook wb) => (Worksheet)wb.Worksheets[1];

        [Fact]
        public void FunctionCallsAreExtractedWithTheirFirstArgument()
        {
            var cell = Sheet(NewBook()).Range["B2"];
            // Mixed case and a quoted comma show that names match whatever their case and that the
            // first argument is read whole, without its quotes.
            cell.Formula = "=IF(A1>0,dr.data(dr_w_12, 3),0)+DR.METRIC(\"Net, sales\",\"Q1\")";

            var found = cell.TryGetFormulaAndTokens(new[] { "DR.DATA", "DR.METRIC" });

            Assert.Equal(new[] { "dr.data", "DR.METRIC" }, found.Select(f => f.Token.Value));
            Assert.Equal(new[] { "dr_w_12", "Net, sales" }, found.Select(f => f.FirstParam));
            // The formula text comes back unchanged.
            Assert.Equal(cell.Formula, found.Formula.Formula);
        }

        [Fact]
        public void NoFormulaOrNoCallGivesNoExtraction()
        {
            var sh = Sheet(NewBook());
            // A1 holds the call only as text and A2 is a formula without it, so both give null.
            sh.Range["A1"].Value2 = "DR.DATA(dr_w_1)";
            sh.Range["A2"].Formula = "=SUM(B1:B3)";

            Assert.Null(sh.Range["A1"].TryGetFormulaAndToken("DR.DATA"));
            Assert.Null(sh.Range["A2"].TryGetFormulaAndToken("DR.DATA"));
        }

        [Fact]
        public void ColumnsAreGroupedAndHiddenButASingleColumnIsRefused()
        {
            _Worksheet sh = Sheet(NewBook());

            Assert.True(sh.GroupColumns(2, 4, true));
            Assert.True(sh.AreColumnsGrouped(2, 4, hidden: true));
            Assert.False(sh.IsColumnGrouped(5));

            // A range of one column is refused and that column stays ungrouped.
            Assert.False(sh.GroupColumns(6, 6, true));
            Assert.False(sh.IsColumnGrouped(6));

            Assert.True(sh.UngroupColumns(2, 4));
            Assert.False(sh.IsAnyColumnGrouped(2, 4));
        }

        [Fact]
        public void ASheetProtectedWithoutAPasswordStaysProtectedAfterTheCheck()
        {
            var sh = Sheet(NewBook());
            // With no password the check reports false and leaves contents protection on.
            sh.Protect();

            Assert.False(sh.IsPasswordProtected());
            Assert.True(sh.ProtectContents);
        }
    }
}
