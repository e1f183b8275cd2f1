/*
 * Routes analytics events to one of two handlers, both created once in the constructor. The
 * configured provider name is read again on every send, so a changed setting applies to the next
 * event without rebuilding anything.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Analytics;
using SyncInterfaces.Interfaces;
using System.Threading;

namespace AddinAPI.Analytics
{
    public class AnalyticsFacade : IAnalyticsHandler
    {
        private readonly IAppContext _appContext;
        private readonly InternalAnalyticsHandler _internalAnalyticsHandler;
        private readonly HeapAnalyticsHandler _heapAnalyticsHandler;
        
        
        public AnalyticsFacade(IAppContext appContext)
        {
            _appContext = appContext;
            _internalAnalyticsHandler = new InternalAnalyticsHandler(_appContext);
            _heapAnalyticsHandler = new HeapAnalyticsHandler(_appContext);
        }
        public void SendTrackAnalytics(AnalyticsData analyticsData, CancellationToken cts)
        {
            GetCurrentHandler().SendTrackAnalytics(analyticsData, cts);
        }
        
        private IAnalyticsHandler GetCurrentHandler()
        {
            // "internal" picks the internal handler; "heap", null and any other value all fall
            // back to the Heap handler.
            switch (GetCurrentAnalyticsProvider())
            {
                case "internal": return _internalAnalyticsHandler;
                case "heap": return _heapAnalyticsHandler;
                default: return _heapAnalyticsHandler;
            }
        }

        private string GetCurrentAnalyticsProvider()
        {
            return _appContext.ConfigSettings.AnalyticsProvider;
        }
    }
}
