/*
 * Published-range operations; the manager is also a server data provider through
 * IServerDataProvider. Most calls take an ICallContext, while the server-facing ones return tasks
 * and several of them take AnalyticsData.
 */
using System.Threading.Tasks;
using AddinInterfaces.Interfaces.Data;
using AddinInterfaces.Models;

namespace AddinInterfaces.Interfaces.PublishRange
{
    /// <summary>
    /// The manager of the workbook's published ranges.
    /// </summary>
    public interface IPublishRangeManager : IServerDataProvider
    {
        /// <summary>
        /// Nullable: besides true and false, the result can be null.
        /// </summary>
        bool? HasPublishItems(ICallContext context);
        Task<PublishRangeAndSubmitResult> PublishRangeAndSubmit(ICallContext context, IFileSubmitHandler handler, PublishRangeParams publishRangeParams, AnalyticsData analytics);
        Task<Dashboards> GetDashboards(ICallContext context, AnalyticsData analytics);
        Task<PublishItems> GetPublishItems(ICallContext context, bool getServerData);
        Task<bool> DeletePublishItem(ICallContext context, PublishItem publishItem, bool deleteServerData, AnalyticsData analytics);
        /// <summary>
        /// Returns a bool synchronously, unlike the task-returning publish and delete calls.
        /// </summary>
        bool EditPublishItemRange(ICallContext context, PublishItem publishItem, string newAddress, AnalyticsData analytics);
        bool HighlightPublishItem(ICallContext context, string publishItemNameRangeName);
        void UpdateMetadata(ICallContext context);
        void HandleSheetDeletion(ICallContext context, string sheetName);
    }
}
