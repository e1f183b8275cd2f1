/*
 * Checks small drill-down rules by calling the helpers directly on plain objects. The rules are
 * the sheet name built from an operand, the order of metric operands by their first use in a
 * formula, and the UTC day given by a stored date tag. They also cover how a favorite header
 * switches a favorite between metric and plain form, and how a metric pivot's entry and row field
 * are picked from the entries built for a metric.
 */
using System;
using System.Collections.Generic;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Models;
using AddinMenu.MenuHandlers.Agent;
using AddinMenu.MenuHandlers.DrillDown;
using Xunit;

namespace Tests.AddinMenu
{
    // The rules the drill-down and agent jobs rest on.
    public class DrillDownRulesTests
    {
        [Fact]
        public void OperandSheetNameIsCleanedAndLeavesRoomForACounter()
        {
            // The ':', '[', ']', '/' and '*' in the operand each become '_' while spaces stay,
            // which gives the expected prefix.
            var name = DrillDownSheetNames.ForOperand("DD", "Revenue: [net]/gross * a long operand name");

            // The name must leave CounterReserve characters free under the sheet name limit, so a
            // counter can be added without going over.
            Assert.True(name.Length <= DrillDownSheetNames.MaxSheetNameLength - DrillDownSheetNames.CounterReserve);
            Assert.StartsWith("DD Revenue_ _net__gross _", name);
            // A blank operand gives the prefix alone, with no trailing space.
            Assert.Equal("DD", DrillDownSheetNames.ForOperand("DD", "  "));
        }

        [Fact]
        public void OperandsFollowTheirFirstUseInTheFormulaAndUnknownOnesGoLast()
        {
            // Operands appear in the formula as [B] or 'A'. B is used first and A next, and the
            // repeated [B] does not move B or list it twice. X never appears, so it goes last.
            var ordered = MetricOperandOrder.ByFormula(new[] { "A", "X", "B" }, s => s, "[B]+'A'*[B]");

            Assert.Equal(new[] { "B", "A", "X" }, ordered);
        }

        [Fact]
        public void StoredDateTagGivesItsUtcDayAndNoTagGivesNone()
        {
            // The tag is read as a point in time and only its UTC day is kept, as midnight with
            // UTC kind.
            Assert.Equal(new DateTime(2024, 3, 31, 0, 0, 0, DateTimeKind.Utc), ReferenceDateDefault.Resolve(1711905000)); // 2024-03-31 17:10 UTC
            // Zero and a missing tag both mean no date.
            Assert.Null(ReferenceDateDefault.Resolve(0));
            Assert.Null(ReferenceDateDefault.Resolve(null));
        }

        [Fact]
        public void AMetricFavoriteKeepsItsMetricAndLevelAndAPlainHeaderClearsThem()
        {
            // The favorite starts as a template drill-down on template 42.
            var favorite = new FavoriteDrillDown { TemplateId = 42, IsTemplateDrillDown = true };

            // A metric token moves the 42 into MetricId, stores the level lowercased as the
            // target, and clears the template id and flag.
            DrillDownFavoriteHeader.Apply(favorite, DrillDownFavoriteHeader.MetricToken("RAW"));
            Assert.True(favorite.IsMetric);
            Assert.Equal(42, favorite.MetricId);
            Assert.Equal("raw", favorite.Target);
            Assert.Equal(0, favorite.TemplateId);
            Assert.False(favorite.IsTemplateDrillDown);

            // A plain header turns the same favorite back into a non-metric one with no target.
            DrillDownFavoriteHeader.Apply(favorite, "Region");
            Assert.False(favorite.IsMetric);
            Assert.Null(favorite.Target);
        }

        [Fact]
        public void AMetricPivotTakesTheEntryOfItsLevelAndNeedsADrillableRowField()
        {
            var metric = new WidgetSchema { Id = 7, Name = "Margin", MetricDimensions = new List<string> { "Region" } };
            // row_number is a field of the source table but, as asserted below, cannot serve as
            // the row field.
            var source = new TemplateTable { Id = 3, Name = "Sales", Fields = new TemplateFields { new TemplateField { Name = "Product" }, new TemplateField { Name = "row_number" } } };
            var entries = DrillDownTemplatePicker.BuildForMetric(metric, source, null, null).Entries;

            // Level and field are matched regardless of case: 'product' finds the source table's
            // Product field.
            var (entry, field) = DrillDownByPivot.ResolveMetricPivotEntryAndField(entries, "raw", "product");
            Assert.Same(source, entry.Template);
            Assert.Equal("Product", field.Name);
            var context = new DrillDownContext();
            // The context takes the metric's id 7 as its selected template, not the source table's
            // 3.
            context.ApplyMetricEntry(entry);
            Assert.True(context.IsTemplateDrillDown);
            Assert.Equal(7, context.SelectedTemplateId);
            // With no level, 'region' is found among the metric's dimensions.
            Assert.Equal("Region", DrillDownByPivot.ResolveMetricPivotEntryAndField(entries, null, "region").field.Name);
            // An undrillable field or a blank one is refused with AgentRequiredParamException.
            Assert.Throws<AgentRequiredParamException>(() => DrillDownByPivot.ResolveMetricPivotEntryAndField(entries, "raw", "row_number"));
            Assert.Throws<AgentRequiredParamException>(() => DrillDownByPivot.ResolveMetricPivotEntryAndField(entries, "raw", " "));
        }
    }
}
