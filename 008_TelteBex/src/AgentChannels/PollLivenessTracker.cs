using System;
using System.Threading;

namespace TelteBex.AgentChannels
{
    /// <summary>
    /// Watchdog of the control-sheet poll: the timer thread posts ticks, the STA thread completes
    /// scans. When ticks keep being posted but no scan has completed for longer than the stall
    /// threshold, the STA thread is stuck and one log line says so (again only after a scan).
    /// </summary>
    public class PollLivenessTracker
    {
        private readonly long _stallThresholdMs;
        private long _ticksPosted;
        private long _lastScanTicksUtc = DateTime.UtcNow.Ticks;
        private int _lastWorkbooksSeen;
        private int _stallLogged;

        public PollLivenessTracker(long stallThresholdMs)
        {
            _stallThresholdMs = stallThresholdMs;
        }

        public void OnTickPosted() => Interlocked.Increment(ref _ticksPosted);

        public void OnScanCompleted(DateTime nowUtc, int workbooksSeen)
        {
            Interlocked.Exchange(ref _lastScanTicksUtc, nowUtc.Ticks);
            Interlocked.Exchange(ref _ticksPosted, 0);
            _lastWorkbooksSeen = workbooksSeen;
            Interlocked.Exchange(ref _stallLogged, 0);
        }

        /// <summary>
        /// The stall log line, or null while scans keep up (or the stall was already logged).
        /// </summary>
        public string TryBuildLog(DateTime nowUtc, int inFlight, int claimed)
        {
            var sinceScanMs = (nowUtc.Ticks - Interlocked.Read(ref _lastScanTicksUtc)) / TimeSpan.TicksPerMillisecond;
            if (sinceScanMs <= _stallThresholdMs || Interlocked.Read(ref _ticksPosted) == 0)
            {
                return null;
            }

            if (Interlocked.Exchange(ref _stallLogged, 1) == 1)
            {
                return null;
            }

            return $"AGENT-DIAG poll watchdog: no scan completed for {sinceScanMs} ms, " +
                   $"{Interlocked.Read(ref _ticksPosted)} ticks posted since, inFlight={inFlight}, claimed={claimed}, " +
                   $"workbooks at last scan={_lastWorkbooksSeen}";
        }
    }
}
