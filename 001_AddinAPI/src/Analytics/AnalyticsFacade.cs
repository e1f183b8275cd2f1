/*
 * Routes each analytics event to one or more handlers, according to the configured provider and
 * feature flags. A provider of "internal" sends only to the internal handler. Otherwise, Heap
 * receives events when its config flag is set, and Mixpanel when the Unleash flag, a positive user
 * id, a token and an ingest URL are all present. Before a Mixpanel send, the user is identified
 * once per user and session under a lock, and inside Excel the event is also passed to
 * ComActionMap. Each handler call is wrapped in its own try/catch, so a failure in one does not
 * stop the others.
 */
using System;
using System.Threading;

using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Analytics;


using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;

using DotNetUtils;
using WELRAREX.FeatureFlags;

namespace AddinAPI.Analytics
{
    /// <summary>
    /// Fans analytics events out to Heap and Mixpanel.
    /// Heap is gated by ConfigSettings flag "enable_heap" (legacy path, unchanged).
    /// Mixpanel is gated by the Unleash flag "mixpanel__com"; when enabled the events are still
    /// written to the Excel/COM log AND sent to Mixpanel, and the user is identified once per session.
    /// </summary>
    public class AnalyticsFacade : IAnalyticsHandler
    {
        private const string MixpanelComFeatureFlag = "mixpanel__com";
        private const string HeapComFeatureFlag = "enable_heap";

        private readonly IAppContext _appContext;
        private readonly IAnalyticsSession _session;
        private readonly Func<string, bool> _isUnleashFeatureEnabled;
        private readonly Func<bool> _isExcelHost;

        private readonly InternalAnalyticsHandler _internalAnalyticsHandler;
        private readonly HeapAnalyticsHandler _heapAnalyticsHandler;
        private readonly MixpanelAnalyticsHandler _mixpanelAnalyticsHandler;
        private readonly MixpanelIdentifyHandler _mixpanelIdentifyHandler;

        // Tracks the last userId we identified so we only emit Identify once per session.
        private int _lastIdentifiedUserId;
        /// <summary>
        /// Serialises EnsureIdentified, so concurrent sends cannot start two sessions or identify
        /// the same user twice.
        /// </summary>
        private readonly object _identifyLock = new object();

        /// <summary>
        /// Each optional dependency falls back to a default when null: a new AnalyticsSession, an
        /// Unleash lookup built from the app context, and the cached EXCEL process check.
        /// </summary>
        public AnalyticsFacade(IAppContext appContext, IAnalyticsSession session = null, Func<string, bool> isUnleashFeatureEnabled = null, Func<bool> isExcelHost = null)
        {
            _appContext = appContext;
            _session = session ?? new AnalyticsSession();
            _isUnleashFeatureEnabled = isUnleashFeatureEnabled ?? BuildDefaultUnleashPredicate(appContext);
            _isExcelHost = isExcelHost ?? (() => ExcelProcess.Value);

            _internalAnalyticsHandler = new InternalAnalyticsHandler(_appContext);
            _heapAnalyticsHandler = new HeapAnalyticsHandler(_appContext);
            _mixpanelAnalyticsHandler = new MixpanelAnalyticsHandler(_appContext, _session);
            _mixpanelIdentifyHandler = new MixpanelIdentifyHandler(_appContext);
        }

        private static Func<string, bool> BuildDefaultUnleashPredicate(IAppContext appContext)
        {
            return flagName =>
            {
                var config = appContext?.ConfigSettings;
                // Without an organisation and a user, no flag context can be built, so every flag
                // reads as off. ConfigSettings is read on each call, so a later login is picked
                // up.
                if (config == null || config.OrganizationId == 0 || config.UserId == 0)
                    return false;
                var ctx = new FeatureFlagsContext(config.OrganizationId, config.UserId, config.GetEnvironment());
                return UnleashFeatureFlagsProvider.IsEnabled(flagName, ctx);
            };
        }

        public IAnalyticsSession Session => _session;

        /// <summary>
        /// Recomputed on every read, including the Unleash lookup.
        /// </summary>
        public bool MixpanelEnabled => IsMixpanelEnabled();

        public void SendTrackAnalytics(AnalyticsData analyticsData, CancellationToken cts)
        {
            // The internal provider is exclusive: Heap and Mixpanel are skipped entirely for such
            // events.
            if ("internal".CmpNoCase(GetCurrentAnalyticsProvider()))
            {
                SafeSend(_internalAnalyticsHandler, analyticsData, cts);
                return;
            }

            // Heap keeps firing for users who receive it (legacy behaviour).
            if (IsHeapEnabled())
            {
                SafeSend(_heapAnalyticsHandler, analyticsData, cts);
            }

            // Mixpanel: only when the Unleash flag gates it. The event is ALSO still
            // written locally (via ComActionMap.TryApply) to the Excel COM log.
            if (IsMixpanelEnabled())
            {
                // Identification runs before the event is applied to the COM map and sent.
                EnsureIdentified();
                SafeApplyComMap(analyticsData);
                SafeSend(_mixpanelAnalyticsHandler, analyticsData, cts);
            }
        }

        public void Identify()
        {
            // Back-compat: callers can force an identify but the facade already does so
            // lazily from SendTrackAnalytics.
            try
            {
                if (!IsMixpanelEnabled())
                    return;
                EnsureIdentified();
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(AnalyticsFacade) + "." + nameof(Identify));
            }
        }

        public void ResetIdentity()
        {
        }

        private void EnsureIdentified()
        {
            var config = _appContext?.ConfigSettings;
            var userId = config?.UserId ?? 0;
            // A missing config, or a user id of zero or less, skips identification.
            if (userId <= 0)
                return;

            lock (_identifyLock)
            {
                // For example, once user 42 is identified, further events return here. When the
                // user id changes to 57, or the session id is empty, a new session is started and
                // Identify is sent again.
                if (_lastIdentifiedUserId == userId && !string.IsNullOrEmpty(_session.CurrentSessionId))
                    return;

                try
                {
                    var sessionId = _session.OnLogin();
                    _mixpanelIdentifyHandler.Identify();
                    // Recorded only after Identify returns, so a failed Identify is retried on the
                    // next event, each time with a fresh session id from OnLogin.
                    _lastIdentifiedUserId = userId;
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError(nameof(AnalyticsFacade) + "." + nameof(EnsureIdentified));
                }
            }
        }

        private bool IsMixpanelEnabled()
        {
            try
            {
                var config = _appContext?.ConfigSettings;
                if (config == null)
                    return false;

                // The Unleash check runs before the user and token checks. If it throws, the catch
                // logs the error and Mixpanel counts as off.
                if (!_isUnleashFeatureEnabled(MixpanelComFeatureFlag))
                    return false;

                if (config.UserId <= 0)
                    return false;

                // Both the token and the ingest URL must be non-empty.
                return !string.IsNullOrEmpty(config.MixPanelToken) && !string.IsNullOrEmpty(config.MixPanelIngestUrl);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(AnalyticsFacade) + "." + nameof(IsMixpanelEnabled));
                return false;
            }
        }

        private bool IsHeapEnabled()
        {
            try
            {
                var config = _appContext?.ConfigSettings;
                if (config == null)
                    return false;

                return config.HasFeatureFlag(HeapComFeatureFlag);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(AnalyticsFacade) + "." + nameof(IsHeapEnabled));
                return false;
            }
        }

        private void SafeApplyComMap(AnalyticsData data)
        {
            try
            {
                // Only write to the Excel COM log when actually running inside Excel.
                if (!_isExcelHost())
                    return;
                ComActionMap.TryApply(data);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(AnalyticsFacade) + "." + nameof(SafeApplyComMap));
            }
        }

        /// <summary>
        /// Static and catch-all, so one failing handler cannot prevent the handlers after it from
        /// running.
        /// </summary>
        private static void SafeSend(IAnalyticsHandler handler, AnalyticsData data, CancellationToken cts)
        {
            try
            {
                handler.SendTrackAnalytics(data, cts);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(AnalyticsFacade) + ".SafeSend(" + handler?.GetType().Name + ")");
            }
        }

        private string GetCurrentAnalyticsProvider()
        {
            return _appContext?.ConfigSettings?.AnalyticsProvider;
        }

        // Cached per AppDomain: true when the current process is EXCEL.EXE.
        private static readonly Lazy<bool> ExcelProcess = new Lazy<bool>(() =>
        {
            try
            {
                // The name is compared ignoring case. If reading the process name fails, the host
                // counts as not Excel for the rest of the AppDomain's life.
                return string.Equals(System.Diagnostics.Process.GetCurrentProcess().ProcessName, "EXCEL", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        });
    }
}
