using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DotNetUtils;

namespace AddinManagers.Notifications
{
    /// <summary>
    /// Turns parsed notifications into refreshes, coalescing bursts of events into one pass.
    /// </summary>
    /// <remarks>
    /// The merge is monotonic, so the order events arrive in does not matter: metric updates keep
    /// the highest <c>data_version</c>, table changes union, template statuses keep the latest
    /// answer, and a release keeps its version. Anything the add-in cannot trust -- unknown types
    /// and undecodable events -- is treated as "something changed" and falls back to the catalog
    /// poll rather than being guessed at. Dispatched on the notification threads and flushed on
    /// the Excel one.
    /// </remarks>
    public sealed class NotificationEventDispatcher : IDisposable
    {
        /// <summary>
        /// The trailing-edge window: the refresh runs once this long after the first event of a
        /// quiet spell, whatever arrives in between.
        /// </summary>
        public static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// How many times a metric refetch that failed is attempted with the same targeted ids
        /// before it is given up and left to the catch-up timer.
        /// </summary>
        public const int MaxRefetchAttempts = 3;

        /// <summary>
        /// Chains to the seam constructor for the sink check, then replaces its null schedule with
        /// the debounced timer. The seam constructor leaves _timer null, which is why Dispose uses
        /// a null-conditional.
        /// </summary>
        public NotificationEventDispatcher(INotificationEventSink sink, TimeSpan debounce)
            : this(sink, scheduleFlush: null)
        {
            // Created disarmed and only ever set one-shot, so nothing fires until the first event
            // arms it.
            _timer = new Timer(_ => OnTimer(), null, Timeout.Infinite, Timeout.Infinite);
            _scheduleFlush = () => {
                // Only the call that flips _armed from 0 to 1 starts the timer, so later events
                // inside the window never push it back. Events at 0, 200 and 450 ms all flush
                // together at 500 ms.
                if (Interlocked.Exchange(ref _armed, 1) == 0)
                {
                    _timer.Change(debounce, Timeout.InfiniteTimeSpan);
                }
            };
        }

        private readonly INotificationEventSink _sink;
        private readonly Action _scheduleFlush;
        private readonly Timer _timer;
        private readonly object _sync = new object();

        private int _armed;                  // 0 or 1, claimed with Interlocked.Exchange
        private volatile bool _disposed;

        private Batch _pending;
        private bool _flushing;              // true while a drain is running
        private bool _flushAgain;            // events arrived during the drain; schedule once it ends
        private int _generation;

        /// <summary>
        /// Injection seam for deterministic tests: the caller decides when the flush runs.
        /// </summary>
        public NotificationEventDispatcher(INotificationEventSink sink, Action scheduleFlush)
        {
            _sink = sink ?? throw new ArgumentNullException(nameof(sink));
            _scheduleFlush = scheduleFlush;
        }


        /// <summary>True when parsed notifications are waiting to be merged.</summary>
        public bool HasPendingWork
        {
            get
            {
                lock (_sync)
                {
                    return _pending != null && !_pending.IsEmpty;
                }
            }
        }

        /// <summary>Queues a notification for the next flush. Safe to call from any thread.</summary>
        public void Enqueue(NotificationEvent notification)
        {
            if (_disposed)
            {
                return;
            }

            var action = NotificationEventMap.Classify(notification.Json);

            // A metric fact is a claim about one organization's data. A frame without a readable
            // organization cannot support it, so it is collapsed to the "unknown" fallback BEFORE
            // anything else sees it -- otherwise its metric_ids reach the refetch and its data_version
            // reaches the shared high-water mark.
            if (notification.IsGlobal && IsMetricKind(action.Kind))
            {
                LogHelper.Debug($"Notification event not trusted: {action.Kind} without an organization");
                // The replacement is not malformed and carries no ids or version. It only counts
                // as Unknown, which turns into a poll.
                action = new NotificationAction(NotificationEventKind.Unknown);
            }

            LogHelper.Debug(
                $"Notification event classified. kind={action.Kind}, malformed={action.IsMalformed}");

            // The identity is read here, at the moment the frame arrives, rather than when the
            // batch leaves the queue. A login change clears the queue (OnLoginChanged), so nothing
            // addressed to the previous organization waits in here at all.
            var identity = _sink.CurrentIdentity();

            lock (_sync)
            {
                // PendingFor may replace a batch for another identity. The action always lands in
                // a batch stamped with the identity read above and the current generation.
                PendingFor(identity).Add(action);
            }

            // Scheduled outside the lock; the flush it leads to takes the same lock.
            _scheduleFlush();
        }

        /// <summary>
        /// Whether a notification kind is a claim about an organization's data, as opposed to a
        /// fact about templates or releases that holds wherever it arrives.
        /// </summary>
        private static bool IsMetricKind(NotificationEventKind kind)
        {
            return kind == NotificationEventKind.MetricDataUpdated
                || kind == NotificationEventKind.MetricDefinitionUpdated;
        }

        /// <summary>Requests a catch-up that reads all the ids rather than a changed few.</summary>
        public void RequestCatchUp()
        {
            if (_disposed)
            {
                return;
            }

            var identity = _sink.CurrentIdentity();

            lock (_sync)
            {
                PendingFor(identity).CatchUp = true;
            }

            _scheduleFlush();
        }

        /// <summary>
        /// Drops pending work without running it: the list the events were merged into no longer
        /// exists.
        /// </summary>
        public void Clear()
        {
            lock (_sync)
            {
                _pending = null;
                // Bumping the generation makes a batch already being handled fail its RunIfCurrent
                // and IsCurrent checks, so its remaining side effects are skipped as well.
                _generation++;
            }
        }

        /// <summary>
        /// Re-queues a metric refetch that could not be applied so the next flush retries it
        /// instead of losing the events behind it. A no-op once the generation or the pending
        /// identity has changed, since the ids are about an identity that is gone.
        /// </summary>
        private void Requeue(MetricRefetchRequest request, int failedAttempts, int generation)
        {
            lock (_sync)
            {
                // Both checks are needed. The generation catches a Clear or login change since the
                // batch left the queue; the identity catches a pending batch started for another
                // account.
                if (generation != _generation
                    || (_pending != null && !Equals(_pending.Identity, request.Identity)))
                {
                    return;
                }

                // With nothing pending, this starts a batch under the current generation for the
                // request's identity.
                var pending = PendingFor(request.Identity);
                // Merge also carries CatchUp over, so a requeued catch-up refetch stays a
                // catch-up.
                pending.Merge(request);
                // The higher count wins. Fresh ids already pending therefore share the retry
                // budget of the requeued ones rather than starting from zero.
                pending.FailedAttempts = Math.Max(pending.FailedAttempts, failedAttempts);
            }
        }

        /// <summary>
        /// Notifies the dispatcher that the signed-in organization changed: the old organization's
        /// queued events are dropped, and a catch-up is queued for the new identity.
        /// </summary>
        public void OnLoginChanged()
        {
            if (_disposed)
            {
                return;
            }

            var identity = _sink.CurrentIdentity();

            lock (_sync)
            {
                // The old batch is dropped and the generation bumped first. The CatchUp then lands
                // in a new batch stamped with the new generation and identity.
                _pending = null;
                _generation++;
                PendingFor(identity).CatchUp = true;
            }

            _scheduleFlush();
        }

        /// <summary>
        /// Runs the flush if there is anything to retry, asking the scheduler for another attempt.
        /// </summary>
        /// <remarks>
        /// The controller calls this on every health tick: without it a failed refetch would be
        /// stored but never retried on a quiet list.
        /// </remarks>
        public void RetryPending()
        {
            // HasPendingWork takes the lock, and the schedule runs after it is released.
            if (_disposed || !HasPendingWork)
            {
                return;
            }

            _scheduleFlush();
        }

        /// <summary>
        /// Snapshots and clears the pending work, then handles it.
        /// </summary>
        /// <remarks>
        /// Re-entrant calls join the drain already in progress rather than racing it, and events
        /// that arrive during the drain are picked up by a follow-up pass once it has finished.
        /// </remarks>
        public async Task FlushAsync()
        {
            Batch batch;

            lock (_sync)
            {
                // A second drain returns at once and leaves _pending alone. The running drain sees
                // _flushAgain and schedules one more pass, so work queued meanwhile does not wait
                // for a later event.
                if (_flushing)
                {
                    _flushAgain = true;
                    return;
                }

                // The batch is detached under the lock before handling. Events enqueued during
                // HandleAsync therefore build a fresh batch instead of changing the one being
                // read.
                batch = _pending;
                _pending = null;

                // An empty batch is still taken off _pending, since there is nothing in it to do.
                if (batch == null || batch.IsEmpty)
                {
                    return;
                }

                _flushing = true;
            }

            try
            {
                await HandleAsync(batch).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An exception that escapes HandleAsync outside the refetch's own catch loses the
                // batch: only the refetch path requeues.
                NotificationLog.Failure("Notification events", ex);
            }
            finally
            {
                bool again;

                lock (_sync)
                {
                    // Must be reset on every exit. Otherwise every later flush would only set
                    // _flushAgain and return.
                    _flushing = false;
                    again = _flushAgain;
                    _flushAgain = false;
                }

                if (again && !_disposed)
                {
                    _scheduleFlush();
                }
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _timer?.Dispose();
        }

        private void OnTimer()
        {
            // Disarm before flushing. An event that arrives while this flush runs then starts a
            // new window instead of finding the timer already claimed.
            Interlocked.Exchange(ref _armed, 0);
            if (!_disposed)
            {
                // FlushAsync re-schedules itself through the schedule delegate when it finds work
                // queued behind the one it is doing.
                _ = FlushAsync();
            }
        }

        /// <summary>
        /// Returns the pending batch if it is for this identity, starting a fresh one otherwise.
        /// Caller holds the lock.
        /// </summary>
        /// <remarks>
        /// An event that belongs to a different organization than the pending batch is never merged
        /// into it: the fresh batch replaces the old one, which is the same outcome
        /// <see cref="OnLoginChanged"/> produces.
        /// </remarks>
        private Batch PendingFor(object identity)
        {
            // Identities compare with their own Equals. A different identity discards the old
            // batch's events outright.
            if (_pending == null || !Equals(_pending.Identity, identity))
            {
                _pending = new Batch(identity, _generation);
            }

            return _pending;
        }

        /// <summary>
        /// Whether a batch's events are still wanted: its generation still matches.
        /// </summary>
        private bool IsCurrent(Batch batch)
        {
            lock (_sync)
            {
                return batch.Generation == _generation;
            }
        }

        /// <summary>
        /// Runs an action while still holding the event lock if the batch is still current.
        /// </summary>
        private bool RunIfCurrent(Batch batch, Action action)
        {
            lock (_sync)
            {
                // The action runs inside the lock, so Clear or OnLoginChanged cannot land between
                // this check and the side effect.
                if (batch.Generation != _generation)
                {
                    return false;
                }

                action();
                return true;
            }
        }

        private async Task HandleAsync(Batch batch)
        {
            // The account changed while the batch was waiting: none of it applies.
            if (!Equals(batch.Identity, _sink.CurrentIdentity()))
            {
                LogHelper.Debug("Notification events dropped: identity changed before they were handled");
                return;
            }

            // An unknown or malformed event always polls, because nothing in it can narrow the
            // refresh.
            var poll = batch.Unknown > 0 || batch.Malformed > 0;
            var scansCleared = 0;

            // A table change is a refresh worth doing when it is for a report the user has open,
            // and not otherwise.
            foreach (var templateId in batch.ChangedTables)
            {
                poll |= _sink.IsTemplateInUse(templateId);
            }

            foreach (var status in batch.Statuses)
            {
                // A finished status clears the scan flag by the notification's own verdict rather
                // than waiting for a poll response.
                if (IsFinished(status.Value))
                {
                    // A finished status for a template that is not scanning does nothing and does
                    // not poll.
                    if (_sink.IsTemplateScanning(status.Key))
                    {
                        // Once the generation moves, the rest of the batch is dropped too,
                        // including later statuses and the metric refetch.
                        if (!RunIfCurrent(batch, () => _sink.MarkTemplateScanFinished(status.Key, batch.Identity)))
                        {
                            LogHelper.Debug("Notification events dropped: the flag went off while they were handled");
                            return;
                        }

                        scansCleared++;
                    }

                    continue;
                }

                // A status that is not final polls only when its template is scanning or in use.
                poll |= _sink.IsTemplateScanning(status.Key)
                    || _sink.IsTemplateInUse(status.Key);
            }

            // A release the add-in is not already on is worth a poll.
            foreach (var version in batch.Releases)
            {
                // Ordinal match against the current version. One differing release is enough to
                // poll.
                poll |= !string.Equals(version, _sink.LatestReleaseVersion(), StringComparison.Ordinal);
            }

            // With a poll, RequestPoll runs under the lock only if the batch is still current.
            // Without one, the batch is still checked, so a stale metric refetch never starts.
            if (poll
                ? !RunIfCurrent(batch, _sink.RequestPoll)
                : !IsCurrent(batch))
            {
                LogHelper.Debug("Notification events dropped: the flag went off while they were handled");
                return;
            }

            var metrics = "none";
            // The request carries a currency check rather than a snapshot, so the sink can ask
            // again after its own awaits.
            var request = batch.MetricRequest(() => IsCurrent(batch));

            if (!request.IsEmpty)
            {
                try
                {
                    // While a refresh runs, the refetch is not attempted at all and counts as
                    // deferred.
                    var outcome = _sink.IsRefreshRunning()
                        ? MetricRefetchResult.Deferred
                        : await _sink.RefetchMetricsAsync(request).ConfigureAwait(false);

                    metrics = outcome == MetricRefetchResult.Deferred ? "deferred" : "done";

                    // A deferred request is kept for the next flush rather than applied now.
                    if (outcome == MetricRefetchResult.Deferred)
                    {
                        // A deferral requeues with the batch's own count, so deferrals never use
                        // up the retry budget. Requeue does not schedule a flush; the next event
                        // or a RetryPending tick picks it up.
                        Requeue(request, batch.FailedAttempts, batch.Generation);
                    }
                }
                catch (Exception ex)
                {
                    NotificationLog.Failure("Notification metric refetch", ex);

                    // A failed attempt goes back in front of the next flush carrying one more
                    // failed attempt, until the cap is reached; after that the catch-up timer
                    // closes whatever was missed.
                    var failedAttempts = batch.FailedAttempts + 1;

                    // With MaxRefetchAttempts at 3, a fresh batch fails and is requeued at 1,
                    // fails again at 2, then gives up at 3: three attempts in total.
                    metrics = failedAttempts < MaxRefetchAttempts ? "failed_retrying" : "failed_given_up";

                    if (failedAttempts < MaxRefetchAttempts)
                    {
                        Requeue(request, failedAttempts, batch.Generation);
                    }
                }
            }

            LogHelper.Info(
                $"Notification events handled. metric_data={batch.MetricData}, "
                + $"metric_definition={batch.MetricDefinition}, table_change={batch.TableChange}, "
                + $"template_status={batch.TemplateStatus}, release={batch.Release}, "
                + $"unknown={batch.Unknown}, malformed={batch.Malformed}, "
                + $"catch_up={batch.CatchUp}, poll={poll}, scans_cleared={scansCleared}, "
                + $"metrics={metrics}");
        }

        /// <summary>Whether a template scan status is a final one.</summary>
        private static bool IsFinished(string status)
        {
            // Only ACTIVE and ERROR end a scan, in any letter case. Every other value counts as
            // still in progress.
            return string.Equals(status, "ACTIVE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "ERROR", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The merged pending work. The metric maxima and the unions only grow, so the order events
        /// arrive in does not matter.
        /// </summary>
        private sealed class Batch
        {
            public Batch(object identity, int generation)
            {
                Identity = identity;
                Generation = generation;
            }

            public object Identity { get; }

            public int Generation { get; }

            // The number of failed refetch attempts behind this batch's metrics, so a requeued
            // refetch stops once the cap is reached instead of retrying forever.
            public int FailedAttempts { get; set; }

            public int MetricData { get; private set; }

            public int MetricDefinition { get; private set; }

            public int TableChange { get; private set; }

            public int TemplateStatus { get; private set; }

            public int Release { get; private set; }

            public int Unknown { get; private set; }

            public int Malformed { get; private set; }

            public bool CatchUp { get; set; }

            private long? _dataVersion;

            private readonly HashSet<int> _dataIds = new HashSet<int>();

            private readonly HashSet<int> _definitionIds = new HashSet<int>();

            public HashSet<int> ChangedTables { get; } = new HashSet<int>();

            public Dictionary<int, string> Statuses { get; } = new Dictionary<int, string>();

            public List<string> Releases { get; } = new List<string>();

            /// <summary>
            /// Metric counters are not part of this test, but the id sets are, and a metric action
            /// that is not malformed always has at least one id. Unknown and Malformed alone keep a
            /// batch non-empty, so they still reach the poll.
            /// </summary>
            public bool IsEmpty =>
                !CatchUp
                && _dataIds.Count == 0
                && _definitionIds.Count == 0
                && ChangedTables.Count == 0
                && Statuses.Count == 0
                && Releases.Count == 0
                && Unknown == 0
                && Malformed == 0;

            public void Add(NotificationAction action)
            {
                // A malformed action is only counted; none of its payload fields are read.
                if (action.IsMalformed)
                {
                    Malformed++;
                    return;
                }

                switch (action.Kind)
                {
                    case NotificationEventKind.MetricDataUpdated:
                        // The counters count every event, duplicates included, and feed only the
                        // log line.
                        MetricData++;
                        _dataIds.UnionWith(action.MetricIds);
                        // Only data updates move the version; definition updates carry none.
                        _dataVersion = Max(_dataVersion, action.DataVersion);
                        break;
                    case NotificationEventKind.MetricDefinitionUpdated:
                        MetricDefinition++;
                        _definitionIds.UnionWith(action.MetricIds);
                        break;
                    case NotificationEventKind.DataTableChange:
                        TableChange++;
                        // .Value relies on the map setting TemplateId on every well-formed
                        // table-change and status action. Malformed ones have already returned
                        // above.
                        ChangedTables.Add(action.TemplateId.Value);
                        break;
                    case NotificationEventKind.TemplateUpdatedStatus:
                        TemplateStatus++;
                        // Keyed by template, so a later status in the batch replaces an earlier
                        // one for the same template.
                        Statuses[action.TemplateId.Value] = action.TemplateStatus;
                        break;
                    case NotificationEventKind.ReleasePublished:
                        Release++;
                        // A list, so a version published twice is compared twice.
                        Releases.Add(action.ReleaseVersion);
                        break;
                    default:
                        // Anything the add-in does not know yet.
                        Unknown++;
                        break;
                }
            }

            public MetricRefetchRequest MetricRequest(Func<bool> isCurrent)
            {
                // The sets are copied, so the request and any batch it is merged back into never
                // share a set.
                return new MetricRefetchRequest(
                    new HashSet<int>(_dataIds),
                    _dataVersion,
                    new HashSet<int>(_definitionIds),
                    CatchUp,
                    Identity,
                    isCurrent);
            }

            /// <summary>Folds another request's metrics into this one, keeping the higher version.</summary>
            public void Merge(MetricRefetchRequest request)
            {
                _dataIds.UnionWith(request.DataIds);
                _dataVersion = Max(_dataVersion, request.DataVersion);
                _definitionIds.UnionWith(request.DefinitionIds);

                // Catch-up dominates: one read of everything is cheaper than per-id follow-ups.
                CatchUp |= request.CatchUp;
            }

            private static long? Max(long? a, long? b)
            {
                // A missing version never wins: Max(null, 7) is 7, and Max(9, 7) is 9.
                if (a == null) return b;
                if (b == null) return a;
                return Math.Max(a.Value, b.Value);
            }
        }
    }
}
