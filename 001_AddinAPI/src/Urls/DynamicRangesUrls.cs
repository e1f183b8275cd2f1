/*
 * Builds relative API paths for template dynamic ranges. Data, update and create paths are keyed
 * by table and range ID. Batch queries repeat the id parameter for each range.
 */
using System.Collections.Generic;
using System.Linq;
using SyncInterfaces.Urls;

namespace AddinAPI.Urls
{
    public class DynamicRangesUrls : BaseUrls
    {
        public DynamicRangesUrls(string machine) : base(machine) { }
        public string DynamicRangeData(int tableId, int dynamicRangeId) => $"api/templates/{tableId}/dynamic_range/{dynamicRangeId}/data";
        public string UpdateDynamicRange(int tableId, int dynamicRangeId) => $"api/templates/{tableId}/dynamic_range/{dynamicRangeId}";
        public string CreateDynamicRange(int tableId) => $"api/templates/{tableId}/dynamic_range";
        public string AllDynamicRanges => "api/templates/dynamic_range";
        /// <summary>
        /// For example, IDs [3, 7] give api/templates/dynamic_range?id=3&amp;id=7, while an empty
        /// list leaves a bare id= with no value.
        /// </summary>
        public string DynamicRangesByIds(List<int> ids) => "api/templates/dynamic_range?id=" + string.Join("&id=", ids);
        public string DynamicRangesCloneByIds(List<int> ids) => "api/templates/dynamic_range/clone?id=" + string.Join("&id=", ids);
        public string DynamicRangesDataByIds(List<int> ids) => "api/templates/dynamic_range/data?id=" + string.Join("&id=", ids);
    }
}
