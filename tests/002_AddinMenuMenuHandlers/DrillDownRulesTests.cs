using System;
using AddinMenu.MenuHandlers.Agent;
using AddinMenu.MenuHandlers.DrillDown;
using Xunit;

namespace Tests.AddinMenu
{
    // The rules the drill-down and agent jobs rest on that build while the handlers wait on 001/010
    // (AddinMenu's not-built-yet list).
    public class DrillDownRulesTests
    {
        [Fact]
        public void OperandSheetNameIsCleanedAndLeavesRoomForACounter()
        {
            var name = DrillDownSheetNames.ForOperand("DD", "Revenue: [net]/gross * a long operand name");

            Assert.True(name.Length <= DrillDownSheetNames.MaxSheetNameLength - DrillDownSheetNames.CounterReserve);
            Assert.StartsWith("DD Revenue_ _net__gross _", name);
            Assert.Equal("DD", DrillDownSheetNames.ForOperand("DD", "  "));
        }

        [Fact]
        public void OperandsFollowTheirFirstUseInTheFormulaAndUnknownOnesGoLast()
        {
            var ordered = MetricOperandOrder.ByFormula(new[] { "A", "X", "B" }, s => s, "[B]+'A'*[B]");

            Assert.Equal(new[] { "B", "A", "X" }, ordered);
        }

        [Fact]
        public void StoredDateTagGivesItsUtcDayAndNoTagGivesNone()
        {
            Assert.Equal(new DateTime(2024, 3, 31, 0, 0, 0, DateTimeKind.Utc), ReferenceDateDefault.Resolve(1711905000)); // 2024-03-31 17:10 UTC
            Assert.Null(ReferenceDateDefault.Resolve(0));
            Assert.Null(ReferenceDateDefault.Resolve(null));
        }
    }
}
