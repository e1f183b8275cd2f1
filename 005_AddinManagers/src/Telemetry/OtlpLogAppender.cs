using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;

namespace AddinManagers.Telemetry
{
    public sealed class LogRecord
    {
        public string Body { get; set; }
        public string SeverityText { get; set; }
        public int SeverityNumber { get; set; }
        public DateTime TimestampUtc { get; set; }
        public string TraceId { get; set; }
    }

    /// <summary>
    /// Log4Net appender that buffers log records into a bounded queue and drains them
    /// to OTLP/JSON via an injected sender delegate.
    /// </summary>
    public sealed class OtlpLogAppender : AppenderSkeleton, IDisposable
    {
        private readonly Func<IReadOnlyList<LogRecord>, bool> _sendBatch;
        private readonly Thread _drainThread;
        /// <summary>
        /// Bounded to QueueCapacity so a stalled sender caps memory; Enqueue sheds the oldest
        /// record instead of blocking.
        /// </summary>
        private readonly BlockingCollection<LogRecord> _queue = new BlockingCollection<LogRecord>(new ConcurrentQueue<LogRecord>(), QueueCapacity);
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        private long _dropped;
        /// <summary>
        /// Drop total last carried by a rollup record that the sender accepted; touched only by the
        /// drain thread.
        /// </summary>
        private long _lastReportedToGc;
        /// <summary>
        /// Drop total last written to the local diagnostic, so each growth is warned once.
        /// </summary>
        private long _lastReportedToLog;  // last value we emitted via SafeDiag

        public int FlushBatchSize { get; set; } = 50;
        public TimeSpan FlushInterval { get; set; } = TimeSpan.FromSeconds(2);

        // Bounded queue size. When the network has flaky bursts we prefer to shed
        // the oldest events rather than block the logging thread.
        private const int QueueCapacity = 1000;

        /// <summary>
        /// Records dropped because the bounded queue was full at Enqueue-time, plus records
        /// whose batch failed to send.
        /// </summary>
        public long DroppedCount => Interlocked.Read(ref _dropped);

        public OtlpLogAppender(Func<IReadOnlyList<LogRecord>, bool> sendBatch)
            : this(sendBatch, true) { }

        internal OtlpLogAppender(Func<IReadOnlyList<LogRecord>, bool> sendBatch, bool startDrain)
        {
            _sendBatch = sendBatch ?? throw new ArgumentNullException(nameof(sendBatch));
            // Info threshold here matches the Info cut in ShouldForward, so Debug events are
            // filtered twice.
            base.Threshold = log4net.Core.Level.Info;
            // False lets tests drive Append without a background thread; nothing drains the queue
            // then.
            if (startDrain)
            {
                _drainThread = new Thread(DrainLoop)
                {
                    IsBackground = true,
                    Name = "OtlpLogDrain",
                };
                _drainThread.Start();
            }
        }

        #region Filter and convert helpers (static, testable)

        private const int BodyCap = 2000;

        public static bool ShouldForward(LoggingEvent e)
        {
            if (e == null) return false;
            if (e.Level < log4net.Core.Level.Info) return false;
            // Skip records flagged as telemetry-internal.
            var flag = e.LookupProperty("dr.telemetry_internal") as bool?;
            return flag != true;
        }

        public static LogRecord ToRecord(LoggingEvent e)
        {
            var body = e.RenderedMessage ?? "";
            // Bodies are cut to 2000 characters; e.g. a 5000-character message keeps only its
            // first 2000.
            if (body.Length > BodyCap) body = body.Substring(0, BodyCap);
            var (sev, num) = MapSeverity(e.Level);
            return new LogRecord
            {
                Body = body,
                SeverityText = sev,
                SeverityNumber = num,
                TimestampUtc = e.TimeStampUtc,
                TraceId = Talvezo.DotNet.Utils.TraceContext.Current,
            };
        }
        #endregion

        protected override void Append(LoggingEvent loggingEvent)
        {
            if (_disposed) return;
            if (!ShouldForward(loggingEvent)) return;
            Enqueue(ToRecord(loggingEvent));
        }

        /// <summary>
        /// Test seam — synchronous Append that doesn't need a LoggerManager.
        /// </summary>
        internal void AppendForTest(LoggingEvent e) => Append(e);

        private void Enqueue(LogRecord r)
        {
            try
            {
                // Non-blocking: if the queue is full we DROP the oldest record by first
                // consuming one slot, so a hot path can't accumulate a backlog under failure.
                while (!_queue.TryAdd(r))
                {
                    // After CompleteAdding TryAdd always fails; this exit stops an endless loop
                    // and counts the record as dropped.
                    if (_disposed || _queue.IsAddingCompleted)
                    {
                        Interlocked.Increment(ref _dropped);
                        return;
                    }
                    // Each record taken here is an older one lost to make room, so it adds to the
                    // drop count.
                    if (_queue.TryTake(out _))
                    {
                        Interlocked.Increment(ref _dropped);
                    }
                    else
                    {
                        // Producer beat consumer to the empty slot. Yield briefly and retry.
                        Thread.Yield();
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // Defensive: _queue freed (Dispose race) — drop and account.
                Interlocked.Increment(ref _dropped);
            }
            catch (InvalidOperationException)
            {
                // Defensive: TryAdd on a completed-adding collection — drop and account.
                Interlocked.Increment(ref _dropped);
            }
        }

        private void DrainLoop()
        {
            var buffer = new List<LogRecord>(FlushBatchSize);

            try
            {
                while (!_cts.IsCancellationRequested)
                {
                    // Waits up to FlushInterval for a record; on timeout a partial batch is sent,
                    // so records wait at most about 2 s once the queue goes idle.
                    if (_queue.TryTake(out var record, (int)FlushInterval.TotalMilliseconds, _cts.Token))
                    {
                        buffer.Add(record);
                        if (buffer.Count >= FlushBatchSize)
                        {
                            FlushBuffer(buffer);
                        }
                    }
                    else
                    {
                        // Timeout — flush partial batch.
                        if (buffer.Count > 0) FlushBuffer(buffer);
                    }
                }
            }
            catch (OperationCanceledException) { /* expected on Dispose */ }

            // Drain remaining queue.
            while (true)
            {
                // Runs after CompleteAdding, so the queue can only shrink and the loop ends.
                if (!_queue.TryTake(out var record)) break;
                buffer.Add(record);
            }
            if (buffer.Count > 0) FlushBuffer(buffer);
        }

        private void FlushBuffer(List<LogRecord> buffer)
        {
            var currentDrops = Interlocked.Read(ref _dropped);

            // Prepend a drop-rollup record when drops happened since the last successful report.
            bool reportDrops = currentDrops > _lastReportedToGc;
            // The rollup goes first in the batch and reports the running total, not the change
            // since the last report.
            if (reportDrops)
                buffer.Insert(0, DropReport(currentDrops));

            // A copy is sent so clearing the shared buffer cannot change what the sender sees.
            var snapshot = buffer.ToArray();
            bool ok = false;
            try
            {
                ok = _sendBatch(snapshot);
            }
            catch (Exception ex)
            {
                SafeDiag("[Telemetry] batch send error: " + ex.GetType().Name);
            }
            finally
            {
                // Cleared even on failure; unsent records are not retried, only counted below.
                buffer.Clear();
            }

            if (ok)
            {
                // Success — the rollup row inserted above (if any) was delivered, so mark those
                // drops as accounted.
                if (reportDrops)
                    _lastReportedToGc = currentDrops;
            }
            else
            {
                // Send failure — count the unsent records as dropped, excluding the rollup record.
                var unsentCount = snapshot.Length - (reportDrops ? 1 : 0);
                if (unsentCount > 0)
                    Interlocked.Add(ref _dropped, unsentCount);
            }

            // Local diagnostic warning whenever the dropped total has grown since the last
            // emission, independent of whether the OTLP rollup was accepted.
            var droppedNow = Interlocked.Read(ref _dropped);
            if (droppedNow > _lastReportedToLog)
            {
                // Updated before the warning is written, so a throwing diagnostic cannot cause
                // repeats.
                _lastReportedToLog = droppedNow;
                SafeDiag($"[Telemetry] dropped {droppedNow} logs total (queue overflow + send failures)");
            }
        }

        private static void SafeDiag(string msg)
        {
            // Swallows everything so diagnostics cannot kill the drain thread.
            try { TelemetryDiag.Warn(msg); } catch { /* ignore */ }
        }

        private static LogRecord DropReport(long total)
        {
            // Rollup record carrying the total dropped count.
            return new LogRecord
            {
                Body = $"[Telemetry] dropped {total} logs during degraded telemetry (queue overflow + send failures)",
                SeverityText = "WARN",
                SeverityNumber = 13,
                TimestampUtc = DateTime.UtcNow,
                TraceId = null,
            };
        }

        private static (string severityText, int severityNumber) MapSeverity(log4net.Core.Level level)
        {
            if (level >= log4net.Core.Level.Error) return ("ERROR", 17);
            if (level >= log4net.Core.Level.Warn) return ("WARN", 13);
            if (level >= log4net.Core.Level.Info) return ("INFO", 9);
            return ("DEBUG", 5);
        }

        /// <summary>
        /// log4net calls this when the appender is closed, routing shutdown through the same
        /// idempotent Dispose.
        /// </summary>
        protected override void OnClose()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                // CompleteAdding before Cancel so no new records get in while the drain thread
                // finishes the final drain.
                _queue.CompleteAdding();
                _cts.Cancel();
                // The queue and token source are freed only if the drain thread stopped within 5
                // s; otherwise they stay so the thread never touches disposed objects.
                if (_drainThread == null || _drainThread.Join(TimeSpan.FromSeconds(5)))
                {
                    _queue.Dispose();
                    _cts.Dispose();
                }
            }
            catch { /* best-effort on Dispose — log4net calls this during shutdown */ }
        }

        /// <summary>
        /// Volatile because Append on logging threads reads the flag Dispose sets on another
        /// thread.
        /// </summary>
        private volatile bool _disposed;
    }
}
