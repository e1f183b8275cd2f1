/*
 * Checks FilterValues selections, built by a helper that fills only the filter and the selected
 * values. HasValue matches the decoded form of an escaped value. HasDiff compares both values and
 * filter. SortValues orders the values by the filter's sorting type.
 */
using System.Collections.Generic;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using Xunit;

namespace Tests.AddinInterfaces
{
    public class FilterValuesTests
    {
        private static FilterValues Select(Filter filter, params string[] values) =>
            new FilterValues(null, filter, new List<string>(values), null, new List<string>(), false, false);

        [Fact]
        public void SelectionMatchesItsValuesAndDiffersOnlyFromAnotherSelection()
        {
            var filter = new Filter(new Axis { Id = 3, Type = "Text" });
            var selection = Select(filter, "North", "R&amp;D");

            Assert.True(selection.HasValue("R&D"));
            Assert.False(selection.HasValue("South"));
            // The same filter instance with the same decoded values shows no difference.
            Assert.False(selection.HasDiff(Select(filter, "North", "R&D")));
            Assert.True(selection.HasDiff(Select(filter, "South")));
            // An equal-looking axis in a new Filter still counts as a difference, even with
            // identical values.
            Assert.True(selection.HasDiff(Select(new Filter(new Axis { Id = 3, Type = "Text" }), "North", "R&D")));
        }

        [Fact]
        public void DateStringSortOrdersFullMonthNamesByMonth()
        {
            var filter = new Filter(new Axis { Id = 4, Type = "Text" }) { Sorting = new Sorting { Type = "DateString" } };
            var selection = Select(filter, "September 2024", "March 2024", "January 2024");

            selection.SortValues();

            // Values are expected in month order within the year: January, March, September.
            Assert.Equal(new List<string> { "January 2024", "March 2024", "September 2024" }, selection.Values);
        }
    }
}
