using System.Collections.Generic;
using AddinAPI.Urls;
using Xunit;

namespace Tests.AddinAPI
{
    public class UrlsTests
    {
        [Fact]
        public void TablesByIds_RepeatsTheIdParameter()
        {
            Assert.Equal("api/extables?id=1&id=2", new TableUrls("m").TablesByIds(new List<int> { 1, 2 }));
        }

        [Fact]
        public void DynamicRangesByIds_EmptyListLeavesTheParameterWithoutValue()
        {
            Assert.Equal("api/templates/dynamic_range?id=", new DynamicRangesUrls("m").DynamicRangesByIds(new List<int>()));
        }

        [Fact]
        public void PublishedItemLink_EncodesTheName()
        {
            Assert.Equal("api/published_items/widget_id?name=Sales+%26+Costs&doc_id=4", new PublishUrls("m").PublishedItemLink("Sales & Costs", 4));
        }

        [Fact]
        public void CloneExcelTable_InsertsTheSuffixAsGiven()
        {
            Assert.Equal("api/extables/7/clone?suffix=a b", new TableUrls("m").CloneExcelTable(7, "a b"));
        }
    }
}
