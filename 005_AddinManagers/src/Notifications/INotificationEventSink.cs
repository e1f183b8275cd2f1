using System.Threading.Tasks;

namespace AddinManagers.Notifications
{
    /// <summary>
    /// The host side the notification dispatcher hands its decisions to.
    /// </summary>
    public interface INotificationEventSink
    {
        /// <summary>
        /// Opaque token of the signed-in account; compared with Equals.
        /// </summary>
        object CurrentIdentity();

        bool IsRefreshRunning();

        bool IsTemplateInUse(int templateId);

        bool IsTemplateScanning(int templateId);

        void MarkTemplateScanFinished(int templateId, object identity);

        string LatestReleaseVersion();

        void RequestPoll();

        Task<MetricRefetchResult> RefetchMetricsAsync(MetricRefetchRequest request);
    }
}
