using System.Collections.Generic;
using System.Linq;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace Tests.ExcelExtensions
{
    /// <summary>The workbook, worksheet and range extensions, run against the Office stand-in's Excel.</summary>
    public class ExcelExtensionsTests
    {
        static ExcelExtensionsTests() => global::DotNetUtils.LogHelper.InitLogger("Tests", System.IO.Path.GetTempPath());

        private static Workbook NewBook() => new ApplicationClass().Workbooks.Add();

        private static Worksheet Sheet(Workbook wb) => (Worksheet)wb.Worksheets[1];

        [Fact]
        public void CircularFormulaIsReportedAsCellReference()
        {
            var wb = NewBook();
            var sh = Sheet(wb);
            sh.Range["A1"].Formula = "=B1*2";
            sh.Range["B1"].Formula = "=SUM(A1,C1)";
            sh.Range["C1"].Formula = "=D1";

            ExcelCellReferences refs = wb.SheetsWithCircularReferences();

            var found = Assert.Single(refs);
            Assert.Equal("Sheet1", found.Sheet);
            Assert.Equal(sh.Range["A1"].TryGetAddress(), found.Cell);
        }

        [Fact]
        public void NoCircularFormulaGivesNoReference()
        {
            var wb = NewBook();
            Sheet(wb).Range["A1"].Formula = "=B1+LOG10(C1)";
            Sheet(wb).Range["B1"].Value2 = 3;

            Assert.Empty(wb.SheetsWithCircularReferences());
        }

        [Fact]
        public void RangeIsFoundInOneAreaOfAQuotedSheetName()
        {
            var wb = NewBook();
            var sh = Sheet(wb);
            sh.Name = "My Data";
            wb.Names.Add("dr_items", "='My Data'!$A$1:$B$2,'My Data'!$D$4");

            Assert.True(wb.DoesRangeExistsInNameRange("dr_items", sh.Range["D4"]));
            Assert.False(wb.DoesRangeExistsInNameRange("dr_items", sh.Range["D5"]));
            Assert.False(wb.DoesRangeExistsInNameRange("no_such_name", sh.Range["D4"]));
        }

        [Fact]
        public void NamedRangeGainsNewAreasAndLosesBrokenOnes()
        {
            var wb = NewBook();
            wb.Names.Add("dr_list", "=Sheet1!$A$1,#REF!");

            wb.AddOrCreateRangeToNamedRange("dr_list", new HashSet<string> { "=Sheet1!$C$3", "Sheet1!$A$1" }, "Sheet1");
            wb.AddOrCreateRangeToNamedRange("dr_missing", new HashSet<string> { "=Sheet1!$C$3" }, "Sheet1");

            Assert.Equal("=Sheet1!$A$1,Sheet1!$C$3", (string)wb.Names.Item("dr_list").RefersTo);
            Assert.Null(wb.TryGetNamedValue("dr_missing"));
        }

        [Fact]
        public void FunctionCallsAreExtractedWithTheirFirstArgument()
        {
            var cell = Sheet(NewBook()).Range["B2"];
            cell.Formula = "=IF(A1>0,dr.data(dr_w_12, 3),0)+DR.METRIC(\"Net, sales\",\"Q1\")";

            var found = cell.TryGetFormulaAndTokens(new[] { "DR.DATA", "DR.METRIC" });

            Assert.Equal(new[] { "dr.data", "DR.METRIC" }, found.Select(f => f.Token.Value));
            Assert.Equal(new[] { "dr_w_12", "Net, sales" }, found.Select(f => f.FirstParam));
            Assert.Equal(cell.Formula, found.Formula.Formula);
        }

        [Fact]
        public void NoFormulaOrNoCallGivesNoExtraction()
        {
            var sh = Sheet(NewBook());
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

            Assert.False(sh.GroupColumns(6, 6, true));
            Assert.False(sh.IsColumnGrouped(6));

            Assert.True(sh.UngroupColumns(2, 4));
            Assert.False(sh.IsAnyColumnGrouped(2, 4));
        }
    }
}
