using System;
using System.Threading;
using System.Threading.Tasks;
using DotNetUtils;

namespace AddinManagers.Telemetry
{
    // Lock-light control loop. Publishes a fully-resolved service
    // via volatile reference swap so the lazy accessor can read it without locking.
    // Init uses a small bounded retry (1s, 2s; total <= ~3s) for boot-race protection.
    // 401 arms a one-shot re-arm slot.
    public sealed class TelemetryControlLoop : IDisposable
    {
        /// <summary>
        /// Retry waits in milliseconds between credential attempts: three calls in all, about 3s of
        /// waiting before giving up.
        /// </summary>
        private static readonly int[] DefaultDelaysMs = { 1000, 2000 };
        private static readonly TimeSpan DefaultInitRetryCooldown = TimeSpan.FromMinutes(5);

        private readonly Func<bool> _isFlagEnabled;
        private readonly ITelemetryCredentialsClient _credentials;
        private readonly Func<TelemetrySettings, ITelemetryService> _serviceFactory;

        // Seam: tests replace these to avoid real-clock waits.
        internal int[] RetryDelaysMs { get; set; } = DefaultDelaysMs;
        internal TimeSpan InitRetryCooldown { get; set; } = DefaultInitRetryCooldown;

        /// <summary>
        /// Starts as the no-op service; the volatile write lets ActiveService read the swapped
        /// service from any thread without taking the gate.
        /// </summary>
        private volatile ITelemetryService _active = new NoOpTelemetryService();

        /// <summary>
        /// One permit serializes init and the 401 re-arm so the active service is swapped by one
        /// caller at a time.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set before the re-arm fetch, so a failed re-arm still uses up the single allowed
        /// attempt.
        /// </summary>
        private bool _reArmed;
        private int _initInFlight;
        /// <summary>
        /// Read and written with Interlocked because EnsureInitializeStarted checks it outside the
        /// gate.
        /// </summary>
        private long _cooldownUntilTimestamp; // 0 = no cooldown; otherwise Stopwatch tick deadline

        // Any failed/unavailable attempt arms the cooldown, so the next attempt comes after
        // InitRetryCooldown instead of on every tick.
        private void ArmCooldown()
        {
            // Converts the cooldown to Stopwatch ticks; with the 5 minute default and a frequency
            // of 10,000,000 that adds 3,000,000,000 ticks.
            long deadline = System.Diagnostics.Stopwatch.GetTimestamp()
                + (long)(InitRetryCooldown.TotalSeconds * System.Diagnostics.Stopwatch.Frequency);
            Interlocked.Exchange(ref _cooldownUntilTimestamp, deadline);
        }

        public TelemetryControlLoop(
            Func<bool> isFlagEnabled,
            ITelemetryCredentialsClient credentials,
            Func<TelemetrySettings, ITelemetryService> serviceFactory)
        {
            _isFlagEnabled = isFlagEnabled ?? throw new ArgumentNullException(nameof(isFlagEnabled));
            _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            _serviceFactory = serviceFactory ?? throw new ArgumentNullException(nameof(serviceFactory));
        }

        public ITelemetryService ActiveService => _active;

        public async Task InitializeAsync(CancellationToken ct)
        {
            bool acquired = false;
            try
            {
                // The wait can throw on cancellation; acquired stays false, so the finally does
                // not release a permit it never took.
                await _gate.WaitAsync(ct).ConfigureAwait(false);
                acquired = true;

                if (!_isFlagEnabled())
                {
                    return;
                }
                // Any non-no-op service means a prior init succeeded, so repeat calls do nothing.
                if (!(_active is NoOpTelemetryService))
                {
                    return; // already initialized
                }

                // Cooldown held after a failed/unavailable attempt: skip silently until it expires.
                long cooldownDeadline = Interlocked.Read(ref _cooldownUntilTimestamp);
                // Checked again under the gate because EnsureInitializeStarted's check and the
                // cooldown can change between callers.
                if (System.Diagnostics.Stopwatch.GetTimestamp() < cooldownDeadline)
                {
                    return;
                }

                TelemetrySettings settings = await FetchWithRetryAsync(ct).ConfigureAwait(false);
                if (settings != null)
                {
                    // The swap happens only after settings are fully fetched, so readers never see
                    // a half-built service.
                    _active = _serviceFactory(settings);
                    LogHelper.Info("DR Excel Addin telemetry connected");
                    return;
                }

                // All retries exhausted (transient outage or dead creds) → arm cooldown and stay Dormant.
                ArmCooldown();
                TelemetryDiag.Warn(string.Format(
                    "[Telemetry] credentials unavailable; next init attempt in {0:0.#} min",
                    InitRetryCooldown.TotalMinutes));
            }
            catch (Exception ex)
            {
                // Any unexpected exception is treated like "unavailable" — arm cooldown and stay Dormant.
                ArmCooldown();
                // The message is added only for assembly load failures; other exceptions log just
                // the type name.
                string broken = (ex is System.IO.FileLoadException || ex is System.IO.FileNotFoundException)
                    ? ": " + ex.Message
                    : string.Empty;
                TelemetryDiag.Warn("[Telemetry] init failed: " + ex.GetType().Name + broken);
            }
            finally
            {
                if (acquired) _gate.Release();
            }
        }

        /// <summary>
        /// Single-flight InitializeAsync. Returns at once while the cooldown holds or while
        /// another attempt is running.
        /// </summary>
        public async Task EnsureInitializeStarted(CancellationToken ct)
        {
            // Fast path without the gate or the in-flight flag, so per-tick callers during the
            // cooldown return at once.
            if (System.Diagnostics.Stopwatch.GetTimestamp() < Interlocked.Read(ref _cooldownUntilTimestamp))
            {
                return; // cooldown active — suppress per-tick retry attempts
            }
            // Only the caller that moves the flag from 0 to 1 runs init; a concurrent caller
            // returns without waiting for that attempt.
            if (Interlocked.CompareExchange(ref _initInFlight, 1, 0) != 0)
            {
                return;
            }
            try
            {
                await InitializeAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                // Cleared in finally so a throwing or cancelled init does not block later
                // attempts.
                Interlocked.Exchange(ref _initInFlight, 0);
            }
        }

        public async Task HandleGroundcoverUnauthorizedAsync(CancellationToken ct)
        {
            bool acquired = false;
            try
            {
                await _gate.WaitAsync(ct).ConfigureAwait(false);
                acquired = true;

                if (_reArmed)
                {
                    return; // one-shot only
                }
                // Re-arm applies only to a live service; before init there is nothing to replace.
                if (_active is NoOpTelemetryService)
                {
                    return;
                }
                _reArmed = true;

                TelemetrySettings settings = await FetchWithRetryAsync(ct).ConfigureAwait(false);
                // A failed refetch keeps the current service in place.
                if (settings == null)
                {
                    return;
                }

                // The new service is published before the old one is disposed, so readers switch
                // over before the old one goes away.
                var oldService = _active;
                _active = _serviceFactory(settings);
                if (oldService is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
            catch (Exception ex)
            {
                TelemetryDiag.Warn("[Telemetry] 401 re-arm failed: " + ex.GetType().Name);
            }
            finally
            {
                if (acquired) _gate.Release();
            }
        }

        // Returns null when unauthorized or when every attempt has been exhausted; fetched
        // settings stop retrying immediately.
        private async Task<TelemetrySettings> FetchWithRetryAsync(CancellationToken ct)
        {
            int attempt = 0;
            while (true)
            {
                // Exceptions from the client propagate to the caller's catch, which ends retrying
                // for this attempt.
                CredentialsResult result = await _credentials.GetCredentialsAsync(ct).ConfigureAwait(false);
                if (result.Settings != null)
                {
                    return result.Settings;
                }
                // Unauthorized is not retried; new credentials are not expected from repeating the
                // call.
                if (result.Unauthorized)
                {
                    return null;
                }
                // Checked after a failed call, so there is one more call than there are delays.
                if (attempt >= RetryDelaysMs.Length)
                {
                    return null; // exhausted
                }
                // A zero or negative delay retries at once, which lets tests skip real waits.
                if (RetryDelaysMs[attempt] > 0)
                {
                    await Task.Delay(RetryDelaysMs[attempt], ct).ConfigureAwait(false);
                }
                attempt++;
            }
        }

        public void Dispose()
        {
            try
            {
                (_active as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                TelemetryDiag.Warn("[Telemetry] dispose failed: " + ex.GetType().Name);
            }
            // Disposed after the service; later calls that wait on the gate will throw
            // ObjectDisposedException.
            _gate.Dispose();
        }
    }
}
