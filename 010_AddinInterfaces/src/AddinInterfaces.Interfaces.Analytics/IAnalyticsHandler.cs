using System.Threading;
using AddinInterfaces.Models;

namespace AddinInterfaces.Interfaces.Analytics
{
    /// <summary>
    /// Something that sends an analytics event (the internal handler, Mixpanel, Heap, or the facade over them).
    /// </summary>
    public interface IAnalyticsHandler
    {
        void SendTrackAnalytics(AnalyticsData analytics, CancellationToken cts);
    }
}
