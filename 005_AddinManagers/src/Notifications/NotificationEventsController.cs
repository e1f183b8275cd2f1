using System;
using System.Threading;
using DotNetUtils;

namespace AddinManagers.Notifications
{
    /// <summary>
    /// Keeps the notification listener in step with the feature flag and the observed health of
    /// the channel: starts and stops it, widens the poll backstop while the channel is broken,
    /// and restarts it when the observed identity changes.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The controller owns the health and heartbeat timers; the poll interval is applied through
    /// a callback so the controller never needs a WinForms reference.
    /// </para>
    /// <para>
    /// Events reach <see cref="NotificationEventDispatcher"/> when one is provided; without one
    /// they fall back to an unqueued request for a poll with no message-specific meaning.
    /// </para>
    /// </remarks>
    public sealed class NotificationEventsController : IDisposable
    {
        /// <summary>
        /// How often the channel is compared against the backstop policy.
        /// </summary>
        public static readonly TimeSpan HealthCheckPeriod = NotificationPollSchedule.FallbackInterval;

        private readonly Func<bool> _resolveFlag;
        private readonly Func<Action<NotificationEvent>, NotificationFileListener> _createListener;
        private readonly Action _requestPollNow;
        private readonly Action<TimeSpan> _applyInterval;
        private readonly bool _runHealthTimer;
        private readonly NotificationEventDispatcher _dispatcher;
        private readonly PresenceHeartbeat _heartbeat;

        private NotificationFileListener _listener;
        private Timer _healthTimer;
        private Timer _heartbeatTimer;
        private bool _eventsTrusted;
        private bool _disposed;
        private readonly object _sync = new object();
        private TimeSpan _interval = NotificationPollSchedule.FallbackInterval;

        public NotificationEventsController(
            Func<bool> resolveFlag,
            Func<Action<NotificationEvent>, NotificationFileListener> createListener,
            Action requestPollNow,
            Action<TimeSpan> applyInterval,
            bool runHealthTimer = true,
            NotificationEventDispatcher dispatcher = null,
            PresenceHeartbeat heartbeat = null)
        {
            _resolveFlag = resolveFlag ?? throw new ArgumentNullException(nameof(resolveFlag));
            _createListener = createListener ?? throw new ArgumentNullException(nameof(createListener));
            _requestPollNow = requestPollNow ?? throw new ArgumentNullException(nameof(requestPollNow));
            _applyInterval = applyInterval ?? throw new ArgumentNullException(nameof(applyInterval));
            _runHealthTimer = runHealthTimer;
            _dispatcher = dispatcher;

            // A null heartbeat means events are trusted as before.
            _heartbeat = heartbeat;
            if (_heartbeat != null)
            {
                // Stays subscribed for the controller's lifetime. The handler returns early
                // whenever no listener is running.
                _heartbeat.CadenceChanged += OnHeartbeatCadenceChanged;
            }
        }

        /// <summary>The interval last applied, for tests and the diagnostic log.</summary>
        public TimeSpan Interval
        {
            get
            {
                lock (_sync)
                {
                    return _interval;
                }
            }
        }

        /// <summary>True when the listener is running. Test and diagnostic access only.</summary>
        internal bool HasListener
        {
            get
            {
                lock (_sync)
                {
                    return _listener != null;
                }
            }
        }

        /// <summary>
        /// Re-applies the feature flag: starts the listener when the flag is on, tears it down
        /// when it is off, and re-applies the cadence policy. Safe to call repeatedly; a running
        /// listener is left untouched.
        /// </summary>
        public void Refresh()
        {
            // The flag resolver runs outside the lock.
            var flagOn = _resolveFlag();
            var catchUp = false;

            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                if (!flagOn)
                {
                    // Turning the flag off must never leave a hidden session or a healthcheck
                    // timer running: the widened backstop goes with the channel it was protecting.
                    StopListenerLocked();
                    ApplyLocked(NotificationPollSchedule.FallbackInterval, "flag_off");
                    return;
                }

                // A running listener is left as it is; only the cadence is re-evaluated.
                if (_listener == null)
                {
                    StartListenerLocked();
                }

                // True only for the first healthy evaluation of an episode.
                catchUp = EvaluateLocked();
            }

            // Outside the lock, like every other dispatcher entry.
            if (catchUp)
            {
                _dispatcher?.RequestCatchUp();
            }
        }

        /// <summary>
        /// Passes an identity change to the listener and drops events queued for the previous one.
        /// </summary>
        /// <remarks>
        /// The listener compares the observed identity against the one it connected under, so
        /// an unchanged refresh event costs nothing.
        /// </remarks>
        public void OnLoginChanged()
        {
            NotificationFileListener listener;

            lock (_sync)
            {
                // Read under the lock, but the listener is called outside it.
                listener = _listener;
            }

            listener?.OnIdentityChanged();

            // Only a running listener owns the cadence. A login settling while the flag is off
            // picks the cadence up when it next turns on.
            if (listener == null)
            {
                // Nothing is queued in this case, because stopping the listener already cleared
                // the dispatcher.
                return;
            }

            // Work queued under the previous organization must not apply to the new one, and the
            // cadence has to be decided from scratch: a window proven under the old organization
            // is no evidence about the new one.
            _dispatcher?.OnLoginChanged();
            _heartbeat?.Reset();

            if (_runHealthTimer)
            {
                // Without the health timer no tick is run here either, so tests drive the
                // heartbeat themselves.
                SafeHeartbeat();
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                // Repeat calls return above. The dispatcher and heartbeat are handed in and are
                // not disposed here.
                StopListenerLocked();
            }
        }

        /// <summary>Caller holds the lock.</summary>
        /// <remarks>
        /// The health timer is declined when a caller drives its own cadence (the unit tests).
        /// </remarks>
        private void StartListenerLocked()
        {
            // _listener is assigned before Start, and OnEvent checks it under the same lock. A
            // frame delivered as soon as the listener starts is therefore not dropped.
            _listener = _createListener(OnEvent);
            _listener.Start();

            if (_runHealthTimer)
            {
                // The first health tick comes one full period after start, not immediately.
                _healthTimer = new Timer(_ => OnHealthTick(), null, HealthCheckPeriod, HealthCheckPeriod);
            }

            // Immediately, then on the heartbeat period.
            if (_runHealthTimer && _heartbeat != null)
            {
                _heartbeatTimer = new Timer(_ => SafeHeartbeat(), null, TimeSpan.Zero, PresenceHeartbeat.Period);
            }
        }

        /// <summary>Caller holds the lock.</summary>
        private void StopListenerLocked()
        {
            // Timers go first. A tick already running waits for the lock and then finds _listener
            // null.
            _healthTimer?.Dispose();
            _healthTimer = null;

            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;

            _listener?.Dispose();
            _listener = null;

            // A fresh listener must earn its event trust again, whatever the old one had
            // reached -- across accounts as much as across enablings.
            _eventsTrusted = false;
            // Cleared inside the controller lock, so a new listener never inherits the old one's
            // queued events.
            _dispatcher?.Clear();

            // A restart or stop ends the heartbeat's knowledge too: the next start has to prove
            // a window of its own before events earn their cadence again.
            _heartbeat?.Reset();
        }

        private void OnHealthTick()
        {
            try
            {
                var catchUp = false;

                lock (_sync)
                {
                    if (_disposed || _listener == null)
                    {
                        return;
                    }

                    catchUp = EvaluateLocked();
                }

                // A newly healthy episode reads what the broken channel may have missed.
                // Outside the lock like every other dispatcher entry.
                if (catchUp)
                {
                    _dispatcher?.RequestCatchUp();
                }

                // A failed flush is retried on a quiet list.
                _dispatcher?.RetryPending();
            }
            catch (Exception ex)
            {
                // The timer fires on a thread pool thread; an unhandled exception would kill
                // the host process.
                NotificationLog.Failure("Notification health check", ex);
            }
        }

        /// <summary>
        /// Applies the backstop policy to the channel's observed health and the heartbeat's
        /// evidence.
        /// </summary>
        /// <remarks>
        /// Caller holds the lock.
        /// </remarks>
        /// <returns>
        /// True when the caller should queue a catch-up outside the lock: the first healthy
        /// observation of an episode.
        /// </returns>
        private bool EvaluateLocked()
        {
            // CheckHealth runs while the controller lock is held.
            var health = _listener.CheckHealth();
            var eventsInterval = NotificationPollSchedule.IntervalFor(true, health);
            var reason = NotificationPollSchedule.ReasonFor(health);

            // A healthy channel earns the longest cadence only while the heartbeat allows it.
            // Any other interval is already at least as short and is left alone.
            if (eventsInterval == NotificationPollSchedule.EventsInterval
                && _heartbeat != null
                && !_heartbeat.AllowsEventsCadence)
            {
                // Only the events cadence is downgraded; a shorter interval from the schedule
                // stands as it is.
                eventsInterval = NotificationPollSchedule.FallbackInterval;
                // The reason carries the heartbeat state name, lowercased.
                reason = "presence_heartbeat_" + _heartbeat.State.ToString().ToLowerInvariant();
            }

            ApplyLocked(eventsInterval, reason);

            var healthy = health == NotificationHealth.Healthy;
            // Trust drops on any reading that is not healthy. Healthy, unhealthy, healthy
            // therefore asks for a catch-up on the first and third readings only.
            var newEpisode = healthy && !_eventsTrusted;
            _eventsTrusted = healthy;

            return newEpisode;
        }

        /// <summary>
        /// Runs when the heartbeat's state changes and re-applies the cadence policy with current
        /// evidence.
        /// </summary>
        private void OnHeartbeatCadenceChanged()
        {
            try
            {
                var catchUp = false;

                lock (_sync)
                {
                    if (_disposed || _listener == null)
                    {
                        return;
                    }

                    catchUp = EvaluateLocked();
                }

                // Like a new health episode. Outside the lock like the rest of the dispatcher's
                // entry points.
                if (catchUp)
                {
                    _dispatcher?.RequestCatchUp();
                }
            }
            catch (Exception ex)
            {
                // Raised on the heartbeat's loop; an unhandled exception there would kill
                // the host process.
                NotificationLog.Failure("Notification heartbeat cadence", ex);
            }
        }

        /// <summary>
        /// Runs one heartbeat tick, logging its failure instead of throwing. No-op without a
        /// heartbeat.
        /// </summary>
        private void SafeHeartbeat()
        {
            try
            {
                // The null-conditional skips the whole chain when there is no heartbeat. The
                // continuation observes a faulted tick so its exception is logged, and
                // GetBaseException unwraps the AggregateException.
                _heartbeat?.TickAsync().ContinueWith(
                    t => NotificationLog.Failure("Presence heartbeat tick", t.Exception.GetBaseException()),
                    System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                // Catches a synchronous throw from TickAsync itself.
                NotificationLog.Failure("Presence heartbeat tick", ex);
            }
        }

        /// <summary>Caller holds the lock.</summary>
        private void ApplyLocked(TimeSpan interval, string reason)
        {
            // Equal intervals are ignored, so repeated Refresh calls do not re-run the callback.
            // _interval starts at FallbackInterval, so the callback only hears of a move away from
            // it.
            if (interval == _interval)
            {
                return;
            }

            // One sparse line per transition, logged before the callback so the switched
            // cadence sits above whatever the new interval's first pass writes.
            LogHelper.Info(
                $"Add-in polling interval changed. interval={(int)interval.TotalSeconds}s, "
                + $"was={(int)_interval.TotalSeconds}s, reason={reason}");

            _interval = interval;
            // The callback runs while the controller lock is held.
            _applyInterval(interval);
        }

        /// <remarks>
        /// Runs on the listener's thread when a frame parsed. Frames that arrive after the
        /// controller is disposed or the listener stopped are dropped.
        /// </remarks>
        private void OnEvent(NotificationEvent notification)
        {
            lock (_sync)
            {
                if (_disposed || _listener == null)
                {
                    return;
                }

                if (_dispatcher != null)
                {
                    // The listener check and the enqueue happen together under the controller
                    // lock.
                    _dispatcher.Enqueue(notification);
                    return;
                }
            }

            LogHelper.Debug("Notification event accepted; requesting a poll");
            // Without a dispatcher, every accepted frame asks for a poll, outside the lock.
            _requestPollNow();
        }
    }
}
