/*
 * Ribbon button that records an analytics event and opens the Functions Management window, with
 * its visibility gated on a feature flag. IsVisible reads the functions_management flag only from
 * the UnleashFeatureFlagsProvider cache. On a cache miss it returns false and starts a single
 * background prefetch guarded by _warmInFlight. When that prefetch leaves the flag cached, the
 * ribbon is invalidated so a later visibility query can read the cached value.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinMenu.Properties;
using WELRAREX.FeatureFlags;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers
{
    [MenuHandler(Names = new string[] { "functions_management_connect" })]
    public class FunctionsManagementConnect : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
            // Returning here skips the finally block, so EndOperation is called only for runs that
            // got past this check.
            if (IsRunningOrLoading(context))
            {
                return;
            }

            try
            {
                LogHelper.Debug($"Start -> {nameof(FunctionsManagementConnect)}");

                AnalyticsData analyticsFunctionManagementButtonData = Analytics(context);
                Ctrl.API.SendTrackAnalytics(analyticsFunctionManagementButtonData, context.Cts.Token);

                // Each open gets a fresh GUID string as its model identifier, and the call honours
                // the context's cancellation token.
                await Ctrl.ExternalAppAPI.OpenFunctionsManagement(new ElectronModel(Guid.NewGuid().ToString()), context.Cts.Token);

                await Ctrl.UI.SynchronizationContext;
                LogHelper.Debug($"End -> {nameof(FunctionsManagementConnect)}");
            }
            catch (Exception e)
            {
                e.LogExceptionError($"{nameof(FunctionsManagementConnect)} -> {nameof(Do)}");
            }
            finally
            {
                // Runs after success and after a logged exception alike, so the UI operation is
                // closed once Do has passed the running check.
                Ctrl.UI.EndOperation();
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.FunctionsManagement_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("FunctionsManagementButton");
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            // A null result from the base falls back to an Excel analytics event for opening
            // Functions Management.
            return base.Analytics(context) ?? new AnalyticsDataExcel(AnalyticsConstants.OPEN_FUNCTIONS_MANAGEMENT, context);
        }

        public override bool IsEnabled(ICallContext context)
        {
            return true;
        }

        // Latch for the background flag warm: 0 when idle, 1 while a prefetch task runs. It is set
        // by CompareExchange and reset with Volatile.Write.
        private int _warmInFlight = 0;

        public override bool IsVisible(ICallContext context)
        {
            if (IsVisibleByRole())
            {
                return false;
            }

            if (IsEnabledCash())
            {
                return false;
            }

            return IsFunctionsManagementEnabled();
        }

        /// <summary>
        /// Resolves the <c>functions_management</c> feature flag from the cache only, warming it in the
        /// background on a cache miss. Returns false fail-closed when the config is missing or the flag
        /// is not cached yet.
        /// </summary>
        /// <returns><c>true</c> when the cached value is enabled.</returns>
        private bool IsFunctionsManagementEnabled()
        {
            try
            {
                var config = Ctrl?.AppContext?.ConfigSettings;
                // Without an organization id and a user id there is no context to look up, so the
                // flag reads as off.
                if (config == null || config.OrganizationId == 0 || config.UserId == 0)
                {
                    return false;
                }

                var ctx = new FeatureFlagsContext(config.OrganizationId, config.UserId, config.GetEnvironment());
                if (UnleashFeatureFlagsProvider.TryGetCachedEnabled("functions_management", ctx, out var cached))
                {
                    return cached;
                }

                // On a miss the button stays hidden for this query; the warm may later invalidate
                // the ribbon so the cached value gets picked up.
                WarmFunctionsManagementFlag(ctx);
                return false;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn($"{nameof(FunctionsManagementConnect)}.{nameof(IsFunctionsManagementEnabled)} — fail-closed to false");
                return false;
            }
        }

        /// <summary>
        /// Fire-and-forget background refresh of the Functions Management flag; the _warmInFlight latch
        /// allows only one warm at a time. The ribbon is invalidated once the flag is cached.
        /// </summary>
        /// <param name="ctx">The per-user context to warm with.</param>
        private void WarmFunctionsManagementFlag(FeatureFlagsContext ctx)
        {
            // Only the caller that moves the latch from 0 to 1 starts a task. For example, three
            // ribbon refreshes during one prefetch start a single warm, and the other two return
            // at once.
            if (Interlocked.CompareExchange(ref _warmInFlight, 1, 0) != 0)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                bool nowCached = false;
                try
                {
                    // The prefetch is cancelled after 10 seconds, so a hung request cannot keep
                    // the latch set.
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                    {
                        await UnleashFeatureFlagsProvider.PrefetchAsync(new[] { "functions_management" }, ctx, cts.Token).ConfigureAwait(false);
                        // The cache is read again because only a cached value can later be
                        // returned by IsFunctionsManagementEnabled.
                        nowCached = UnleashFeatureFlagsProvider.TryGetCachedEnabled("functions_management", ctx, out _);
                    }
                }
                catch (OperationCanceledException)
                {
                    LogHelper.Debug($"{nameof(FunctionsManagementConnect)}.{nameof(WarmFunctionsManagementFlag)} — warm timed out; will retry on next refresh");
                }
                catch (Exception e)
                {
                    e.LogExceptionWarn($"{nameof(FunctionsManagementConnect)}.{nameof(WarmFunctionsManagementFlag)}");
                }
                finally
                {
                    // The latch is cleared before invalidating, so a query triggered by the
                    // invalidation can start a new warm if it still misses. After a timeout or an
                    // error no invalidation happens, and the next query retries.
                    Volatile.Write(ref _warmInFlight, 0);
                    if (nowCached)
                    {
                        try { InvalidateRibbon(); }
                        catch (Exception inner) { inner.LogExceptionWarn($"{nameof(FunctionsManagementConnect)}.{nameof(WarmFunctionsManagementFlag)} — InvalidateRibbon"); }
                    }
                }
            });
        }

        public override bool IsLoggedOutVisible(ICallContext context)
        {
            // The button stays hidden for logged-out users whatever the flag says.
            return false;
        }

    }
}
