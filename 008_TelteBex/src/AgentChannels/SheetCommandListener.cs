/*
 * Turns a hidden __dr_agent worksheet into a command channel between an outside agent and the
 * dispatcher. A timer tick posts a scan to the STA thread. The scan reads the doorbell names
 * dr_agent_seq and dr_agent_next, claims each inbox row that holds a request but has no outbox
 * reply, and passes it to DispatchInboxCell, which parses, gates and runs it. Direct edits to the
 * inbox or status cells take the same dispatch or cancel path through OnSheetChange. Progress,
 * results, timeouts and refusals all return through WriteOutbox and WriteStatus, which write
 * columns 2 and 3 of the row under _writeLock. Per-workbook state is keyed by FullName (or Name),
 * per-row state by key|row, and both are guarded by _claimedLock; a deadline sweep and the real
 * result race to answer each row first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;
using DotNetUtils;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.AgentChannels.Models;
using Newtonsoft.Json;

namespace TelteBex.AgentChannels
{
    /// <summary>
    /// Polls the __dr_agent sheet of every open workbook, dispatches new inbox
    /// rows, and writes the outbox response and a status for each row when the
    /// dispatcher completes.
    /// </summary>
    public partial class SheetCommandListener : ICommandTransport
    {
        private const int PollIntervalMs = 250;
        /// <summary>
        /// Lowest timeoutMs the deadline sweep enforces; smaller budgets are
        /// not tracked.
        /// </summary>
        private const int MinEnforceableTimeoutMs = 1000;

        /// <summary>
        /// Test seam: the poller's clock, in Stopwatch ticks.
        /// </summary>
        internal Func<long> ElapsedTicks { get; set; } = () => System.Diagnostics.Stopwatch.GetTimestamp();
        private readonly Excel.Application _app;
        private readonly ICommandDispatcher _dispatcher;
        private readonly IAgentControlSheet _controlSheet;
        /// <summary>
        /// Context of the STA thread; scans, terminal writes and the fallback macro queue all run
        /// Excel COM work there rather than on the timer thread.
        /// </summary>
        private readonly System.Threading.SynchronizationContext _staSyncContext;
        /// <summary>
        /// Decides per workbook whether commands may run; a refusal is answered with PrivacyRefused
        /// and also keeps layout adoption away from the workbook.
        /// </summary>
        private readonly AgentPresenceGate _gate;
        /// <summary>
        /// Raised while this listener writes cells so that OnSheetChange ignores the Change events
        /// its own writes raise; always lowered in a finally block.
        /// </summary>
        private volatile bool _writingResult;
        /// <summary>
        /// Set when enumerating workbooks throws one of the two disconnect HRESULTs, so the error
        /// is logged once and the recovery line is logged once.
        /// </summary>
        private volatile bool _comUnreachable;
        /// <summary>
        /// Once-only latch for unexpected whole-scan failures; re-armed after any tick on which
        /// every workbook scanned cleanly.
        /// </summary>
        private volatile bool _scanFailureWarned;
        /// <summary>
        /// Latch for failures on a workbook whose name cannot be read; once set, it is not reset
        /// anywhere in this class.
        /// </summary>
        private volatile bool _unkeyedScanWarned;
        private bool _started;
        private System.Timers.Timer _pollTimer;
        /// <summary>
        /// How long a pending or failed layout adoption waits before it is
        /// tried again.
        /// </summary>
        internal const int AdoptRetryMs = 5000;
        /// <summary>
        /// Latch for the warning that the STA context is not ready; it is never reset, so the
        /// warning appears at most once per instance.
        /// </summary>
        private bool _staMarshalWarned;
        /// <summary>
        /// Serialises every cell write (outbox, status, heartbeat) together with the _writingResult
        /// flag around it.
        /// </summary>
        private readonly object _writeLock = new object();
        /// <summary>
        /// Guards every collection below; readers and writers on the timer, STA and continuation
        /// threads all take it.
        /// </summary>
        private readonly object _claimedLock = new object();
        /// <summary>
        /// Row keys currently claimed. A row is claimed once before dispatch and released when it
        /// is answered or refused, so neither the poll nor a sheet edit dispatches it twice.
        /// </summary>
        private readonly HashSet<string> _claimedRows = new HashSet<string>();
        /// <summary>
        /// Per-workbook dr_agent_seq at the last completed inbox scan; the inbox is read again only
        /// when the doorbell rises above this watermark.
        /// </summary>
        private readonly Dictionary<string, int> _lastSeenSeq = new Dictionary<string, int>();
        /// <summary>
        /// Request ids already dispatched in this session; TryMark returning false makes
        /// DispatchInboxCell refuse the row with DuplicateRequest.
        /// </summary>
        private readonly RequestIdLedger _requestLedger = new RequestIdLedger();
        private readonly PollLivenessTracker _liveness = new PollLivenessTracker(10000L);
        /// <summary>
        /// Time of the last heartbeat write per workbook, used for the two-second throttle in
        /// MaybeWriteHeartbeat.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastHeartbeatUtc = new Dictionary<string, DateTime>();
        /// <summary>
        /// Cancellation sources keyed by requestId; only requests with a non-blank id get one.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _inflightCts = new Dictionary<string, CancellationTokenSource>();
        /// <summary>
        /// Maps a row key to the requestId running there, linking a cancel-requested status cell to
        /// its source in _inflightCts.
        /// </summary>
        private readonly Dictionary<string, string> _rowRequestId = new Dictionary<string, string>();
        /// <summary>
        /// Pending deadlines keyed by row key, kept only for requests whose timeoutMs is at least
        /// MinEnforceableTimeoutMs.
        /// </summary>
        private readonly Dictionary<string, RowDeadline> _rowDeadlines = new Dictionary<string, RowDeadline>();
        /// <summary>
        /// Rows that the deadline sweep already answered with Timeout; their later progress and
        /// terminal result are dropped.
        /// </summary>
        private readonly HashSet<string> _timedOutRows = new HashSet<string>();
        /// <summary>
        /// Rows already warned about because their timeout envelope failed to land; cleared by
        /// ReleaseRow.
        /// </summary>
        private readonly HashSet<string> _writeFailureWarned = new HashSet<string>();
        /// <summary>
        /// Rows already warned about as answered timeout yet still claimed; cleared by ReleaseRow.
        /// </summary>
        private readonly HashSet<string> _abandonedRowWarned = new HashSet<string>();
        /// <summary>
        /// Per-workbook dr_agent_cancel_seq seen at the last cancel scan.
        /// </summary>
        private readonly Dictionary<string, int> _lastSeenCancelSeq = new Dictionary<string, int>();
        /// <summary>
        /// Workbooks whose gate refusal has already been logged; an allowed verdict removes the
        /// entry so a later refusal logs again.
        /// </summary>
        private readonly HashSet<string> _presenceRefusedWorkbooks = new HashSet<string>();
        /// <summary>
        /// Workbooks whose heartbeat cell this instance owes a clear for; ClearHeartbeat skips the
        /// COM write for any key not in this set.
        /// </summary>
        private readonly HashSet<string> _heartbeatStamped = new HashSet<string>();
        /// <summary>
        /// Per-workbook once-only latch for scan warnings; a clean scan of that workbook removes
        /// it.
        /// </summary>
        private readonly HashSet<string> _scanWorkbookWarned = new HashSet<string>();
        /// <summary>
        /// Per-workbook latch for heartbeat-clear failures, dropped after a successful clear.
        /// </summary>
        private readonly HashSet<string> _clearFailureWarned = new HashSet<string>();
        /// <summary>
        /// Stopwatch tick of the last layout-adoption attempt per workbook, driving the
        /// AdoptRetryMs backoff.
        /// </summary>
        private readonly Dictionary<string, long> _adoptAttemptedAt = new Dictionary<string, long>();
        /// <summary>
        /// Workbooks whose last EnsureLayout returned false; during the backoff they report
        /// LeftAlone rather than NotYet.
        /// </summary>
        private readonly HashSet<string> _adoptLeftAlone = new HashSet<string>();
        /// <summary>
        /// Workbooks opened while the bridge sheet's existence was unknown; the next scan runs
        /// Ensure on them once.
        /// </summary>
        private readonly HashSet<string> _pendingEnsure = new HashSet<string>();

        /// <summary>
        /// Converts milliseconds to Stopwatch ticks. With a frequency of 10,000,000 ticks per
        /// second this is 10000, so AdoptRetryMs of 5000 spans 50,000,000 ticks.
        /// </summary>
        private static readonly double StopwatchTicksPerMs = System.Diagnostics.Stopwatch.Frequency / 1000d;

        public SheetCommandListener(
            Excel.Application app,
            ICommandDispatcher dispatcher,
            IAgentControlSheet controlSheet,
            System.Threading.SynchronizationContext staSyncContext,
            AgentPresenceGate gate)
        {
            // Every dependency is required; any null argument throws ArgumentNullException.
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _controlSheet = controlSheet ?? throw new ArgumentNullException(nameof(controlSheet));
            _staSyncContext = staSyncContext ?? throw new ArgumentNullException(nameof(staSyncContext));
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        }

        private void OnWorkbookOpen(Excel.Workbook wb)
        {
            // Present and Unknown both count as a bridge here, so a workbook whose sheet could not
            // be checked still gets any stale heartbeat cleared.
            bool isBridge = EnsureIfBridgeWorkbook(wb, recordPending: true) != BridgePresence.Absent;
            // Same key rule as WorkbookKey, but with no placeholder; an empty key skips the reset
            // entirely.
            string key = wb?.FullName ?? wb?.Name;
            if (!string.IsNullOrEmpty(key))
            {
                lock (_claimedLock)
                {
                    // A reopened workbook starts its request line over: the
                    // watermark from the old session would block its rows.
                    _lastSeenSeq.Remove(key);
                }
                // Clear a heartbeat stamp left behind by an earlier session.
                if (isBridge)
                {
                    ForceClearHeartbeat(wb);
                }
            }
        }

        /// <summary>
        /// On activation only the layout is repaired, and an unknown answer is not queued for a
        /// later Ensure.
        /// </summary>
        private void OnWorkbookActivate(Excel.Workbook wb)
        {
            EnsureIfBridgeWorkbook(wb, recordPending: false, layoutOnly: true);
        }

        /// <summary>
        /// Asks the control sheet whether the workbook has a bridge sheet. When it does, runs full
        /// Ensure or, with layoutOnly, EnsureLayout; a null workbook counts as Absent.
        /// </summary>
        private BridgePresence EnsureIfBridgeWorkbook(
            Excel.Workbook wb,
            bool recordPending,
            bool layoutOnly = false)
        {
            if (wb == null)
            {
                return BridgePresence.Absent;
            }
            switch (_controlSheet.Exists(wb))
            {
                case false:
                    return BridgePresence.Absent;
                case true:
                    if (layoutOnly)
                    {
                        _controlSheet.EnsureLayout(wb);
                    }
                    else
                    {
                        _controlSheet.Ensure(wb);
                    }
                    return BridgePresence.Present;
                default:
                    // Unknown existence: remember the workbook so the next scan
                    // retries the layout.
                    if (recordPending)
                    {
                        // TryWorkbookKey swallows COM errors, so a workbook whose name cannot be
                        // read is not queued and gets no deferred Ensure.
                        string key = TryWorkbookKey(wb);
                        if (key != null)
                        {
                            lock (_claimedLock)
                            {
                                _pendingEnsure.Add(key);
                            }
                        }
                    }
                    return BridgePresence.Unknown;
            }
        }

        /// <summary>
        /// Lays out a bridge sheet whose doorbell names are missing. A failed
        /// attempt is recorded and retried only after AdoptRetryMs; a workbook
        /// with rows still in flight is not touched.
        /// </summary>
        private Adoption AdoptBridgeSheet(
            Excel.Workbook wb,
            string key,
            AgentWorkbookVerdict verdict)
        {
            // A gate refusal is logged and the sheet left untouched. No attempt time is recorded,
            // so the first allowed scan may adopt at once.
            if (!verdict.IsAllowed)
            {
                ReportPresenceVerdict(wb, key, verdict);
                return Adoption.LeftAlone;
            }
            long now = ElapsedTicks();
            lock (_claimedLock)
            {
                // Rows in flight block adoption. ScanWorkbook's switch has no InFlight case, so
                // that scan then fails with the 'did not resolve' reason.
                if (HasClaimedRows(key))
                {
                    return Adoption.InFlight;
                }
                // Backoff example: with an attempt at tick T and now T + 2 s, 2000 < 5000 ms holds
                // and the earlier outcome is reported again; from T + 5 s a new attempt runs.
                if (_adoptAttemptedAt.TryGetValue(key, out long attempted)
                    && now - attempted < (long)(AdoptRetryMs * StopwatchTicksPerMs))
                {
                    return _adoptLeftAlone.Contains(key) ? Adoption.LeftAlone : Adoption.NotYet;
                }
                // The attempt time is stamped before the COM call, so a layout call that throws
                // still waits out the backoff.
                _adoptAttemptedAt[key] = now;
            }
            LogHelper.Debug("AGENT-DIAG poll: laying out a bridge sheet whose names are missing");
            if (!_controlSheet.EnsureLayout(wb))
            {
                LogHelper.Debug("AGENT-DIAG poll: the bridge sheet is gone or holds content without a bridge stamp; left alone");
                lock (_claimedLock)
                {
                    _adoptLeftAlone.Add(key);
                }
                return Adoption.LeftAlone;
            }
            // EnsureLayout returning true is not enough: both doorbell names must now resolve, or
            // the result is NotYet and the backoff stays in force.
            bool resolved = TryGetNamedRange(wb, "dr_agent_seq") != null
                            && TryGetNamedRange(wb, "dr_agent_next") != null;
            lock (_claimedLock)
            {
                _adoptLeftAlone.Remove(key);
                if (!resolved)
                {
                    return Adoption.NotYet;
                }
                // A fresh layout resets the backoff and the watermarks.
                _adoptAttemptedAt.Remove(key);
                _lastSeenSeq.Remove(key);
                _lastSeenCancelSeq.Remove(key);
            }
            return Adoption.LaidOut;
        }

        /// <summary>
        /// Runs the Ensure that OnWorkbookOpen deferred, at most once per queued entry, because
        /// Remove both tests and dequeues. With rows claimed, only the layout is repaired.
        /// </summary>
        private void EnsurePendingWorkbook(Excel.Workbook wb, string key)
        {
            bool rowsClaimed;
            lock (_claimedLock)
            {
                if (!_pendingEnsure.Remove(key))
                {
                    return;
                }
                rowsClaimed = HasClaimedRows(key);
                // Counts as an adoption attempt, so AdoptBridgeSheet does not
                // lay out the same workbook again on this tick.
                _adoptAttemptedAt[key] = ElapsedTicks();
            }
            if (rowsClaimed)
            {
                _controlSheet.EnsureLayout(wb);
                return;
            }
            _controlSheet.Ensure(wb);
        }

        /// <summary>
        /// Whether the workbook has any claimed row still in flight.
        /// </summary>
        private bool HasClaimedRows(string workbookKey)
        {
            // The trailing bar keeps a workbook named Book1 from matching row keys of Book10.
            string prefix = workbookKey + "|";
            foreach (string rowKey in _claimedRows)
            {
                if (rowKey.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops layout-adoption state for workbooks that are no longer open.
        /// </summary>
        private void PruneLayoutStateOfClosedWorkbooks(string closingKey)
        {
            // Collects the keys of every open workbook except the one closing, then drops adoption
            // state for all other keys. If the workbook list cannot be enumerated, nothing is
            // pruned.
            HashSet<string> open = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                foreach (Excel.Workbook candidate in _app.Workbooks)
                {
                    string key = TryWorkbookKey(candidate);
                    if (key != null && key != closingKey)
                    {
                        open.Add(key);
                    }
                }
            }
            catch (Exception ex) when (ex is COMException || ex is InvalidComObjectException)
            {
                return;
            }
            lock (_claimedLock)
            {
                _pendingEnsure.RemoveWhere(k => !open.Contains(k));
                _adoptLeftAlone.RemoveWhere(k => !open.Contains(k));
                foreach (string k in new List<string>(_adoptAttemptedAt.Keys))
                {
                    if (!open.Contains(k))
                    {
                        _adoptAttemptedAt.Remove(k);
                    }
                }
            }
        }

        private void OnWorkbookBeforeClose(Excel.Workbook wb, ref bool cancel)
        {
            string key = wb?.FullName ?? wb?.Name;
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // The heartbeat is cleared while the sheet is still reachable, whether or not the
            // close goes ahead.
            ForceClearHeartbeat(wb);

            // Runs once the close has finished; a close cancelled at the save prompt leaves the
            // workbook open, and its commands and state are kept.
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
            try
            {
                // A workbook with the same key still open means the close was cancelled, so
                // nothing is dropped. A failure to read the list keeps the state as well.
                foreach (Excel.Workbook stillOpen in _app.Workbooks)
                {
                    if (TryWorkbookKey(stillOpen) == key)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex) when (ex is COMException || ex is InvalidComObjectException)
            {
                return;
            }

            // Cancel every command still running in the closing workbook and
            // drop its bookkeeping.
            string prefix = key + "|";
            CancellationTokenSource[] toCancel;
            lock (_claimedLock)
            {
                _claimedRows.RemoveWhere(k => k.StartsWith(prefix, StringComparison.Ordinal));
                _lastSeenSeq.Remove(key);
                _lastHeartbeatUtc.Remove(key);
                _lastSeenCancelSeq.Remove(key);
                _presenceRefusedWorkbooks.Remove(key);
                _scanWorkbookWarned.Remove(key);
                _adoptAttemptedAt.Remove(key);
                _adoptLeftAlone.Remove(key);
                _pendingEnsure.Remove(key);

                // The request ids of the closing workbook's rows are gathered first; their
                // cancellation sources are then taken out of _inflightCts while the lock is still
                // held.
                List<string> orphanRows = new List<string>();
                List<string> orphanIds = new List<string>();
                foreach (KeyValuePair<string, string> kv in _rowRequestId)
                {
                    if (kv.Key.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        orphanRows.Add(kv.Key);
                        if (!string.IsNullOrWhiteSpace(kv.Value))
                        {
                            orphanIds.Add(kv.Value);
                        }
                    }
                }
                foreach (string rk in orphanRows)
                {
                    _rowRequestId.Remove(rk);
                }
                List<CancellationTokenSource> collected = new List<CancellationTokenSource>();
                foreach (string id in orphanIds)
                {
                    if (_inflightCts.TryGetValue(id, out CancellationTokenSource cts))
                    {
                        collected.Add(cts);
                        _inflightCts.Remove(id);
                    }
                }
                toCancel = collected.ToArray();
            }

            // Cancel and Dispose run outside the lock, and each call's errors are swallowed so
            // every collected source is processed.
            foreach (CancellationTokenSource cts in toCancel)
            {
                try { cts.Cancel(); } catch { }
                try { cts.Dispose(); } catch { }
            }

            // Also prunes adoption state for any other workbook that is no longer open.
            PruneLayoutStateOfClosedWorkbooks(key);
            });
        }

        /// <summary>
        /// Runs on the timer thread. It records the tick and logs the liveness line when the
        /// tracker builds one, then posts the scan to the STA context. Watchdog errors are
        /// swallowed so they never stop the post.
        /// </summary>
        private void OnPollTick(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                _liveness.OnTickPosted();
                int claimed;
                int inFlight;
                lock (_claimedLock)
                {
                    claimed = _claimedRows.Count;
                    inFlight = _inflightCts.Count;
                }
                string watchdogLog = _liveness.TryBuildLog(DateTime.UtcNow, inFlight, claimed);
                if (watchdogLog != null)
                {
                    LogHelper.Info(watchdogLog);
                }
            }
            catch { }
            try
            {
                // Post, not Send: the scan runs on the STA thread.
                _staSyncContext.Post(
                    _ =>
                    {
                        ScanAllWorkbooksForQueuedRows();
                    },
                    null);
            }
            catch (ObjectDisposedException)
            {
                // A disposed context means the listener is being torn down, so this tick is
                // dropped silently.
                return;
            }
            catch (InvalidOperationException ex)
            {
                if (!_staMarshalWarned)
                {
                    LogHelper.Warn("AGENT-DIAG OnPollTick: STA sync context not ready (" + ex.Message + "); skipping until handle is up. Suppressing further warnings.");
                    _staMarshalWarned = true;
                }
                // Falls back to Excel-DNA's macro queue, which runs the same scan on Excel's main
                // thread; a failure to queue is ignored until the next tick.
                TryQueueAsExcelMacro();
            }
            catch (Exception ex)
            {
                LogHelper.Warn("AGENT-DIAG OnPollTick: unexpected post error: " + ex.Message);
            }
        }

        private void TryQueueAsExcelMacro()
        {
            try
            {
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    ScanAllWorkbooksForQueuedRows();
                });
            }
            catch { }
        }

        internal void ScanAllWorkbooksForQueuedRows()
        {
            // A lost COM channel is warned about once; any other failure is
            // warned about once as well, and polling continues either way.
            try
            {
                Excel.Workbooks workbooks = _app?.Workbooks;
                if (workbooks == null)
                {
                    return;
                }
                // Counts every workbook enumerated, failed ones included, and reports the number
                // to the liveness tracker.
                int seen = 0;
                bool channelUp = true;
                foreach (Excel.Workbook wb in workbooks)
                {
                    if (!ScanWorkbook(wb))
                    {
                        channelUp = false;
                    }
                    seen++;
                }
                _liveness.OnScanCompleted(DateTime.UtcNow, seen);
                // Only a tick on which every workbook scanned cleanly clears the lost-channel
                // state and re-arms the general warning.
                if (channelUp)
                {
                    if (_comUnreachable)
                    {
                        _comUnreachable = false;
                        LogHelper.Info("AGENT-DIAG ScanAllWorkbooksForQueuedRows: Excel COM channel recovered; scans resumed.");
                    }
                    _scanFailureWarned = false;
                }
            }
            catch (COMException comEx) when (comEx.HResult == unchecked((int)0x80010108)
                                              || comEx.HResult == unchecked((int)0x800706BA))
            {
                // Exceptions reach these handlers only from reading or enumerating the workbook
                // list or from the tracker, because ScanWorkbook catches its own failures.
                if (!_comUnreachable)
                {
                    _comUnreachable = true;
                    LogHelper.Error(
                        "AGENT-DIAG ScanAllWorkbooksForQueuedRows: Excel COM channel " +
                        $"unreachable (HRESULT=0x{comEx.HResult:X8}); pausing scans, " +
                        "retrying every poll tick. Suppressing further warnings.");
                }
            }
            catch (Exception ex)
            {
                if (!_scanFailureWarned)
                {
                    _scanFailureWarned = true;
                    LogHelper.Warn("AGENT-DIAG ScanAllWorkbooksForQueuedRows: " + ex.GetType().Name
                        + "; retrying every poll tick. Suppressing further warnings.");
                }
            }
        }

        /// <summary>
        /// Returns true when the workbook was scanned (or has no bridge sheet);
        /// false when the scan of this workbook failed.
        /// </summary>
        private bool ScanWorkbook(Excel.Workbook wb)
        {
            Excel.Worksheet ws = null;
            try
            {
                // A lookup error that is not a channel fault is taken to mean the workbook has no
                // bridge sheet, so it counts as a clean scan.
                try
                {
                    ws = (Excel.Worksheet)wb.Sheets["__dr_agent"];
                }
                catch (Exception sheetEx)
                {
                    if (!IsComChannelFault(sheetEx))
                    {
                        return true;
                    }
                    return FailScan(wb, "bridge sheet unreadable (" + sheetEx.GetType().Name + ")");
                }
                if (ws == null)
                {
                    return true;
                }

                // Unlike TryWorkbookKey, this throws on an unreadable name; the outer catch then
                // handles the failure.
                string _wbKey = WorkbookKey(wb);

                // Deadlines are swept before the gate and the doorbell are read, so timeouts are
                // answered even when the doorbell is unchanged or the gate refuses.
                EnforceRowDeadlines(ws, wb, _wbKey);

                // The gate is evaluated once per scan; the same verdict serves reporting, adoption
                // and every row dispatched in this pass.
                AgentWorkbookVerdict _presenceVerdict = _gate.Evaluate(wb);
                EnsurePendingWorkbook(wb, _wbKey);

                // LookupName separates a missing name from a COM fault, which decides below
                // whether a layout repair may be tried.
                NameLookup seqLookup = LookupName(wb, "dr_agent_seq", out Excel.Range seqRange);
                NameLookup nextLookup = LookupName(wb, "dr_agent_next", out Excel.Range nextRange);
                if (seqRange == null || nextRange == null)
                {
                    // Only a name that is missing (not a COM fault) triggers a
                    // layout repair.
                    if (seqLookup != NameLookup.Fault && nextLookup != NameLookup.Fault)
                    {
                        switch (AdoptBridgeSheet(wb, _wbKey, _presenceVerdict))
                        {
                            case Adoption.LeftAlone:
                                return true;
                            case Adoption.NotYet:
                                return FailScan(wb, "bridge sheet not laid out yet; retrying the layout every " + AdoptRetryMs + " ms");
                            case Adoption.LaidOut:
                                seqRange = TryGetNamedRange(wb, "dr_agent_seq");
                                nextRange = TryGetNamedRange(wb, "dr_agent_next");
                                break;
                        }
                    }
                }
                if (seqRange == null || nextRange == null)
                {
                    return FailScan(wb, "doorbell named ranges did not resolve");
                }

                int seq;
                int next;
                object[,] inboxArr;
                object[,] outboxArr;
                int inboxStart;
                int inboxCount;
                int start;
                int end;
                try
                {
                    object seqRaw = seqRange.Value2;
                    object nextRaw = nextRange.Value2;
                    // Excel returns numbers as double, so 3.0 becomes 3. A blank doorbell reads as
                    // seq 0, and next 2 gives end = 1, so an inbox starting at row 2 or beyond
                    // yields no rows.
                    seq = seqRaw is double ? (int)(double)seqRaw : (seqRaw is int ? (int)seqRaw : 0);
                    next = nextRaw is double ? (int)(double)nextRaw : (nextRaw is int ? (int)nextRaw : 2);
                }
                catch (Exception ex)
                {
                    return FailScan(wb, "doorbell read threw (" + ex.GetType().Name + ")");
                }

                // These run on every successful doorbell read, before the watermark test, so
                // verdicts, heartbeats and cancels keep flowing while no new request arrives.
                ReportPresenceVerdict(wb, _wbKey, _presenceVerdict);
                MaybeWriteHeartbeat(wb, _wbKey, seq);
                ScanCancels(wb, _wbKey);
                int lastSeen;
                lock (_claimedLock)
                {
                    _lastSeenSeq.TryGetValue(_wbKey, out lastSeen);
                }

                // Doorbell unchanged or lowered: nothing new to read, and this clean pass re-arms
                // the workbook's scan warning.
                if (seq <= lastSeen)
                {
                    lock (_claimedLock)
                    {
                        _scanWorkbookWarned.Remove(_wbKey);
                    }
                    return true;
                }

                LogHelper.Debug($"AGENT-DIAG poll: doorbell triggered wb='{wb.Name}' lastSeenSeq={lastSeen} currentSeq={seq} currentNext={next}");

                Excel.Range inbox = TryGetNamedRange(wb, "dr_agent_inbox");
                Excel.Range outbox = TryGetNamedRange(wb, "dr_agent_outbox");
                if (inbox == null || outbox == null)
                {
                    return FailScan(wb, "inbox/outbox named ranges did not resolve");
                }
                // Value2 of a multi-cell range is a 1-based object[,]. A single-cell inbox yields
                // a scalar, so the pass ends here without moving the watermark.
                inboxArr = inbox.Value2 as object[,];
                outboxArr = outbox.Value2 as object[,];
                if (inboxArr == null)
                {
                    return true;
                }
                inboxStart = inbox.Row;
                inboxCount = inboxArr.GetLength(0);

                start = inboxStart;
                // Example: an inbox on rows 2 to 101 with next = 5 scans rows 2 to 4; next = 500
                // is clipped to row 101.
                end = Math.Min(next - 1, inboxStart + inboxCount - 1);

                for (int row = start; row <= end; row++)
                {
                    // Maps the sheet row to a 1-based array index; row 2 of an inbox that starts
                    // at row 2 is index 1.
                    int relativeRow = row - inboxStart + 1;
                    if (relativeRow < 1 || relativeRow > inboxCount)
                    {
                        continue;
                    }
                    // A row is queued when its inbox holds a request and its
                    // outbox is still empty.
                    if (!string.IsNullOrWhiteSpace(inboxArr[relativeRow, 1] as string)
                        && string.IsNullOrWhiteSpace(outboxArr?[relativeRow, 1] as string)
                        && TryClaimRow(wb, row))
                    {
                        LogHelper.Debug($"AGENT-DIAG poll: claimed wb='{wb.Name}' row={row}");
                        // The cell is taken from the live range rather than the array, because
                        // DispatchInboxCell reads its row and value directly.
                        Excel.Range inboxCell = inbox.Cells[relativeRow, 1] as Excel.Range;
                        if (inboxCell == null)
                        {
                            LogHelper.Warn($"AGENT-DIAG poll: null inbox cell wb='{wb.Name}' row={row}; releasing claim");
                            ReleaseRow(RowKey(wb, row));
                            continue;
                        }
                        try
                        {
                            // Passing the scan's verdict keeps DispatchInboxCell from evaluating
                            // and reporting the gate a second time.
                            DispatchInboxCell(ws, wb, inboxCell, _presenceVerdict);
                        }
                        catch (Exception dispatchEx)
                        {
                            LogHelper.Error($"AGENT-DIAG poll: DispatchInboxCell threw wb='{wb.Name}' row={row}: {dispatchEx.Message}; releasing claim");
                            ReleaseRow(RowKey(wb, row));
                        }
                    }
                }

                lock (_claimedLock)
                {
                    // The watermark advances only after every row in range was tried. An exception
                    // before this point leaves it unchanged, so the next tick rescans.
                    _lastSeenSeq[_wbKey] = seq;
                    _scanWorkbookWarned.Remove(_wbKey);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Warn once per workbook: re-warning on every tick floods the log.
                string wbKey = TryWorkbookKey(wb);
                if (wbKey == null)
                {
                    if (!_unkeyedScanWarned)
                    {
                        _unkeyedScanWarned = true;
                        LogHelper.Warn("AGENT-DIAG ScanWorkbook (workbook name unavailable): " + ex.GetType().Name + "; retrying every poll tick. Suppressing further warnings.");
                    }
                    return true;
                }
                bool warnThis;
                lock (_claimedLock)
                {
                    warnThis = _scanWorkbookWarned.Add(wbKey);
                }
                if (warnThis)
                {
                    LogHelper.Warn("AGENT-DIAG ScanWorkbook '" + wb?.Name + "': " + ex.GetType().Name + "; retrying every poll tick. Suppressing further warnings for this workbook.");
                }
                // false tells ScanAllWorkbooksForQueuedRows that this tick was not clean; the
                // unkeyed case above returns true.
                return false;
            }
        }

        /// <summary>A scan that bailed before examining its inbox: reported once, never claimed.</summary>
        private bool FailScan(Excel.Workbook wb, string reason)
        {
            string key = TryWorkbookKey(wb);
            bool warnThis;
            if (key == null)
            {
                // Without a key, the shared unkeyed latch stands in for the per-workbook set.
                warnThis = !_unkeyedScanWarned;
                if (warnThis)
                {
                    _unkeyedScanWarned = true;
                }
            }
            else
            {
                lock (_claimedLock)
                {
                    warnThis = _scanWorkbookWarned.Add(key);
                }
            }
            if (warnThis)
            {
                LogHelper.Warn("AGENT-DIAG ScanWorkbook '" + (key ?? "(name unavailable)") + "': "
                    + reason + "; queued rows are not being dispatched. Retrying every poll tick."
                    + " Suppressing further warnings for this workbook.");
            }
            return false;
        }

        /// <summary>
        /// True only for COM failures that say the connection to Excel is
        /// gone or unavailable; everything else is a per-workbook problem.
        /// </summary>
        private static bool IsComChannelFault(Exception ex)
        {
            if (ex is System.Runtime.InteropServices.InvalidComObjectException)
            {
                return true;
            }
            if (!(ex is COMException ce))
            {
                return false;
            }
            // The HRESULT is compared as unsigned, so the hex literals match without unchecked
            // casts.
            uint hr = (uint)ce.HResult;
            return hr == 0x80010108u || hr == 0x8001010Au || hr == 0x8001010Bu
                || hr == 0x800706BAu || hr == 0x800706BEu;
        }

        /// <summary>
        /// FullName falling back to Name, or null when neither is readable.
        /// </summary>
        private static string TryWorkbookKey(Excel.Workbook wb)
        {
            try
            {
                return wb?.FullName ?? wb?.Name;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads FullName directly, so a COM error here propagates to the caller, unlike in
        /// TryWorkbookKey.
        /// </summary>
        private static string RowKey(Excel.Workbook wb, int row)
        {
            return RowKey(wb.FullName ?? wb.Name, row);
        }

        private static string RowKey(string workbookFullName, int row)
        {
            // Row keys take the form workbookKey|row; prefix matching on key plus the bar selects
            // one workbook's rows.
            return $"{workbookFullName}|{row}";
        }

        /// <summary>FullName falling back to Name: the key per-workbook state uses.</summary>
        private static string WorkbookKey(Excel.Workbook wb)
        {
            // The placeholder keeps the key non-null for dictionary and prefix use.
            return wb.FullName ?? wb.Name ?? "<unnamed>";
        }

        /// <summary>
        /// Reports a workbook's presence verdict: one log line per refusal per workbook.
        /// </summary>
        private void ReportPresenceVerdict(Excel.Workbook wb, string key, AgentWorkbookVerdict verdict)
        {
            if (verdict.IsAllowed)
            {
                lock (_claimedLock)
                {
                    _presenceRefusedWorkbooks.Remove(key);
                }
                return;
            }
            bool first;
            lock (_claimedLock)
            {
                // Add returns false for a workbook already refused, so a refusal is logged once
                // until an allowed verdict resets it.
                first = _presenceRefusedWorkbooks.Add(key);
            }
            if (first)
            {
                LogHelper.Warn(
                    $"AGENT-DIAG presence gate refused '{wb.Name}' " +
                    $"({verdict.OpenedByDisplayNames.Count} other user(s) have it open)");
            }
        }

        private bool TryClaimRow(Excel.Workbook wb, int row)
        {
            string key = RowKey(wb, row);
            // The test and the add happen under one lock, so the poll and OnSheetChange cannot
            // both claim the same row.
            lock (_claimedLock)
            {
                if (_claimedRows.Contains(key))
                {
                    return false;
                }
                _claimedRows.Add(key);
                return true;
            }
        }

        /// <summary>
        /// Drops every per-row bookkeeping entry the claim pinned.
        /// </summary>
        private void ReleaseRow(string rowKey)
        {
            // Leaves _rowRequestId and _inflightCts alone; UnregisterInflight or the close handler
            // drops those.
            lock (_claimedLock)
            {
                _claimedRows.Remove(rowKey);
                _timedOutRows.Remove(rowKey);
                _rowDeadlines.Remove(rowKey);
                _writeFailureWarned.Remove(rowKey);
                _abandonedRowWarned.Remove(rowKey);
            }
        }

        /// <summary>
        /// Handles edits on __dr_agent. Inbox edits are claimed and dispatched at once without
        /// waiting for the doorbell; status edits may request cancellation. Every failure is
        /// logged, never thrown to Excel.
        /// </summary>
        private void OnSheetChange(object sh, Excel.Range target)
        {
            string sheetNameForLog = null;
            string targetAddrForLog = null;
            try { targetAddrForLog = target?.Address[false, false]; } catch { }
            try { sheetNameForLog = (sh as Excel.Worksheet)?.Name; } catch { }
            LogHelper.Debug($"AGENT-DIAG OnSheetChange entered: sheet='{sheetNameForLog}' target='{targetAddrForLog}' writingResult={_writingResult}");
            if (_writingResult) { LogHelper.Debug("AGENT-DIAG OnSheetChange: early-return (writingResult guard)"); return; }
            var ws = sh as Excel.Worksheet;
            if (ws == null) { LogHelper.Debug("AGENT-DIAG OnSheetChange: early-return (sh is not a Worksheet)"); return; }
            if (!string.Equals(ws.Name, "__dr_agent", StringComparison.OrdinalIgnoreCase))
            {
                LogHelper.Debug($"AGENT-DIAG OnSheetChange: early-return (sheet name '{ws.Name}' != '__dr_agent')");
                return;
            }

            try
            {
                var wb = ws.Parent as Excel.Workbook;
                if (wb == null) { LogHelper.Debug("AGENT-DIAG OnSheetChange: early-return (ws.Parent is not a Workbook)"); return; }

                Excel.Range inbox = TryGetNamedRange(wb, "dr_agent_inbox");
                Excel.Range status = TryGetNamedRange(wb, "dr_agent_status");
                LogHelper.Debug($"AGENT-DIAG OnSheetChange: wb='{wb.Name}' inboxRange={inbox?.Address[false, false]} statusRange={status?.Address[false, false]}");
                if (inbox == null || status == null)
                {
                    LogHelper.Warn("AGENT-DIAG OnSheetChange: early-return (named range missing). Did AgentControlSheet.Ensure run for this workbook?");
                    return;
                }

                // Intersect returns null when the change misses the inbox. A change touching both
                // inbox and status is handled as an inbox edit only, because of the return below.
                Excel.Range inboxIntersect = _app.Intersect(target, inbox);
                LogHelper.Debug($"AGENT-DIAG OnSheetChange: inboxIntersect={inboxIntersect?.Address[false, false]}");
                if (inboxIntersect != null)
                {
                    foreach (Excel.Range cell in inboxIntersect.Cells)
                    {
                        // Claim each row once, so repeated edits do not dispatch it again.
                        if (!TryClaimRow(wb, cell.Row))
                        {
                            LogHelper.Debug($"AGENT-DIAG OnSheetChange: row {cell.Row} already claimed, skipping");
                            continue;
                        }
                        LogHelper.Debug($"AGENT-DIAG OnSheetChange: dispatching inbox cell row={cell.Row}");
                        try
                        {
                            // Unlike the poll, this path does not check the outbox, so an edit to
                            // an answered row runs again once its claim is free, subject to the
                            // requestId ledger.
                            DispatchInboxCell(ws, wb, cell);
                        }
                        catch (Exception dispatchEx)
                        {
                            LogHelper.Error($"AGENT-DIAG OnSheetChange: DispatchInboxCell threw row={cell.Row}: {dispatchEx.Message}; releasing claim");
                            ReleaseRow(RowKey(wb, cell.Row));
                        }
                    }
                    return;
                }

                Excel.Range statusIntersect = _app.Intersect(target, status);
                LogHelper.Debug($"AGENT-DIAG OnSheetChange: statusIntersect={statusIntersect?.Address[false, false]}");
                if (statusIntersect != null)
                {
                    foreach (Excel.Range cell in statusIntersect.Cells)
                    {
                        HandleStatusEdit(ws, cell);
                    }
                    return;
                }

                LogHelper.Debug("AGENT-DIAG OnSheetChange: target intersected neither inbox nor status range");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"AGENT-DIAG SheetCommandListener.OnSheetChange threw: {ex}");
            }
        }

        /// <summary>
        /// Runs one claimed row. Empty, unparsable, invalid, refused or duplicate requests are
        /// answered failed or skipped, and the claim is released; otherwise the row goes to
        /// running, the dispatcher runs, and a continuation posts the terminal write to the STA
        /// thread. Every exit path releases the claim, directly or in the posted finally block.
        /// </summary>
        private void DispatchInboxCell(Excel.Worksheet ws, Excel.Workbook wb, Excel.Range cell, AgentWorkbookVerdict precomputedVerdict = null)
        {
            var row = cell.Row;
            var rowKey = RowKey(wb, row);
            var json = cell.Value2 as string;
            LogHelper.Debug($"AGENT-DIAG DispatchInboxCell row={row} jsonLen={(json?.Length ?? 0)}");
            if (string.IsNullOrWhiteSpace(json))
            {
                LogHelper.Debug($"AGENT-DIAG DispatchInboxCell: empty cell, skipping");
                // An empty cell gets no outbox reply or status; only the claim is dropped.
                ReleaseRow(rowKey);
                return;
            }

            AgentCommandRequest request;
            string paramValidationError;
            try
            {
                request = AgentRequestParser.Parse(json, out paramValidationError);
                LogHelper.Debug($"AGENT-DIAG DispatchInboxCell: parsed requestId='{request?.RequestId}' commandId='{request?.CommandId}'");
            }
            catch (Exception ex)
            {
                // Only the first 200 characters of the payload are logged.
                LogHelper.Warn($"AGENT-DIAG DispatchInboxCell: invalid JSON: {ex.Message}; payload preview='{json.Substring(0, Math.Min(json.Length, 200))}'");
                // A parse failure has no request, so the envelope carries null ids.
                WriteOutbox(ws, row, AgentCommandResponse.Failed(null, null, wb.Name,
                    sequence: 0, AgentErrorCode.InvalidRequest, $"Invalid JSON: {ex.Message}"));
                WriteStatus(ws, row, "failed");
                ReleaseRow(rowKey);
                return;
            }

            if (paramValidationError != null)
            {
                LogHelper.Warn($"AGENT-DIAG DispatchInboxCell: bad param for requestId='{request?.RequestId}': {paramValidationError}");
                WriteOutbox(ws, row, AgentCommandResponse.Failed(
                    request?.RequestId, request?.CommandId, wb.Name,
                    sequence: 0, AgentErrorCode.InvalidRequest, paramValidationError));
                WriteStatus(ws, row, "failed");
                ReleaseRow(rowKey);
                return;
            }

            // An OnSheetChange dispatch has no precomputed verdict, so the gate is evaluated and
            // reported here.
            AgentWorkbookVerdict presence = precomputedVerdict ?? _gate.Evaluate(wb);
            if (precomputedVerdict == null)
            {
                ReportPresenceVerdict(wb, WorkbookKey(wb), presence);
            }
            if (!presence.IsAllowed)
            {
                WriteOutbox(ws, row, AgentCommandResponse.Failed(
                    request?.RequestId, request?.CommandId, wb.Name,
                    sequence: 0, AgentErrorCode.PrivacyRefused, presence.Message));
                WriteStatus(ws, row, "failed");
                ReleaseRow(rowKey);
                return;
            }

            // Refuse a repeated requestId: re-executing it would double-write.
            if (!string.IsNullOrWhiteSpace(request.RequestId))
            {
                // The ledger is marked before execution. A request with a blank id skips the
                // ledger and can run again.
                if (!_requestLedger.TryMark(request.RequestId))
                {
                    LogHelper.Warn($"AGENT-DIAG DispatchInboxCell: duplicate requestId='{request.RequestId}' on row {row}; refusing re-dispatch");
                    WriteOutbox(ws, row, AgentCommandResponse.Failed(
                        request.RequestId, request.CommandId, wb.Name,
                        sequence: 0, AgentErrorCode.DuplicateRequest,
                        $"requestId '{request.RequestId}' was already dispatched this session; not re-executed."));
                    WriteStatus(ws, row, "failed");
                    ReleaseRow(rowKey);
                    return;
                }
            }

            LogHelper.Debug($"AGENT-DIAG DispatchInboxCell: marking row {row} as 'running' and dispatching");
            // The status goes to running before the dispatcher starts, so progress and terminal
            // writes replace it afterwards.
            WriteStatus(ws, row, "running");

            var origin = new CommandOrigin
            {
                Transport = "sheet",
                PreResolvedWorkbook = wb,
                CorrelationId = request.RequestId
            };

            // Registration precedes Execute, so the cancellation source and deadline exist before
            // the command can report or finish.
            CancellationToken cancelToken = RegisterInflight(rowKey, request, row);

            LogHelper.Debug($"AGENT-DIAG DispatchInboxCell: calling dispatcher.Execute for requestId='{request.RequestId}'");
            try
            {
                _dispatcher.Execute(request, origin, progress =>
                {
                    // Progress for a row already answered timeout is dropped so it cannot
                    // overwrite the timeout envelope.
                    if (WasTimedOut(rowKey))
                    {
                        return;
                    }
                    LogHelper.Debug($"AGENT-DIAG DispatchInboxCell: progress envelope seq={progress.Sequence} for requestId='{request.RequestId}'");
                    WriteOutbox(ws, row, progress);
                    WriteStatus(ws, row, "progress");
                }, cancelToken).ContinueWith(t =>
                {
                    // A fault becomes Internal with the base exception's message, and a cancelled
                    // task becomes Cancelled; otherwise the dispatcher's own terminal response is
                    // used.
                    AgentCommandResponse terminal;
                    if (t.IsFaulted)
                    {
                        LogHelper.Error($"AGENT-DIAG DispatchInboxCell: dispatcher Task faulted for requestId='{request.RequestId}': {t.Exception?.GetBaseException()}");
                        terminal = AgentCommandResponse.Failed(
                            request.RequestId, request.CommandId, wb.Name,
                            sequence: 0, AgentErrorCode.Internal, t.Exception?.GetBaseException().Message);
                    }
                    else if (t.IsCanceled)
                    {
                        terminal = AgentCommandResponse.Cancelled(
                            request.RequestId, request.CommandId, wb.Name, sequence: 0);
                    }
                    else
                    {
                        terminal = t.Result;
                        LogHelper.Debug($"AGENT-DIAG DispatchInboxCell: terminal status={terminal.Status} errorCode={terminal.ErrorCode} for requestId='{request.RequestId}'");
                    }

                    // The deadline sweep and the result race on the STA thread:
                    // whichever answers the row first wins.
                    try
                    {
                        _staSyncContext.Post(_ =>
                        {
                            try
                            {
                                if (!TryWinRaceWithDeadlineSweep(rowKey))
                                {
                                    LogHelper.Info($"SheetCommandListener: dropping late result for a timed-out row (row={row})");
                                    return;
                                }
                                var written = WriteOutbox(ws, row, terminal);
                                // null means serialisation or the cell write failed; a shorter
                                // fallback envelope is tried, and its own result is not checked.
                                if (written == null)
                                {
                                    var fallback = AgentCommandResponse.Failed(
                                        terminal.RequestId, terminal.CommandId, terminal.FileName,
                                        terminal.Sequence, AgentErrorCode.Internal,
                                        "Response serialization or outbox write failed");
                                    WriteOutbox(ws, row, fallback);
                                    WriteStatus(ws, row, "failed");
                                }
                                else
                                {
                                    // The status comes from the response actually written, which
                                    // may be a content_too_large substitute.
                                    WriteStatus(ws, row, MapTerminalStatus(written));
                                }
                            }
                            finally
                            {
                                // Release once the terminal envelope is delivered.
                                ReleaseRow(rowKey);
                            }
                        }, null);

                        // Runs on the continuation's thread right after posting, possibly before
                        // the posted write. Removing the deadline here keeps the sweep from timing
                        // out a row whose result is already on its way.
                        UnregisterInflight(rowKey, request.RequestId);
                    }
                    catch (Exception postEx)
                    {
                        LogHelper.Error($"AGENT-DIAG DispatchInboxCell: terminal Post failed for requestId='{request.RequestId}': {postEx.Message}");
                        UnregisterInflight(rowKey, request.RequestId);
                        ReleaseRow(rowKey);
                    }
                });
            }
            catch (Exception ex)
            {
                // A synchronous throw has no continuation, so the whole cleanup and a failed
                // envelope happen here.
                LogHelper.Error($"AGENT-DIAG DispatchInboxCell: dispatcher.Execute threw synchronously for requestId='{request.RequestId}': {ex.Message}");
                UnregisterInflight(rowKey, request.RequestId);
                WriteOutbox(ws, row, AgentCommandResponse.Failed(
                    request.RequestId, request.CommandId, wb.Name,
                    sequence: 0, AgentErrorCode.Internal, $"Dispatch failed to start: {ex.Message}"));
                WriteStatus(ws, row, "failed");
                ReleaseRow(rowKey);
            }
        }

        /// <summary>
        /// The deadline registered for one dispatched row.
        /// </summary>
        private sealed class RowDeadline
        {
            public readonly string RowKey;
            public readonly int Row;
            public readonly string RequestId;
            public readonly string CommandId;
            public readonly int TimeoutMs;
            /// <summary>
            /// Expiry is measured in ticks of ElapsedTicks, not wall-clock time, so changes to the
            /// system clock do not move it.
            /// </summary>
            public readonly long ExpiresAtTicks;
            public RowDeadline(string rowKey, int row, string requestId, string commandId, int timeoutMs, long expiresAtTicks)
            {
                RowKey = rowKey;
                Row = row;
                RequestId = requestId;
                CommandId = commandId;
                TimeoutMs = timeoutMs;
                ExpiresAtTicks = expiresAtTicks;
            }
        }

        /// <summary>
        /// Answers every row of the workbook whose timeoutMs ran out with a
        /// timeout response; the work itself is left running.
        /// </summary>
        private void EnforceRowDeadlines(Excel.Worksheet ws, Excel.Workbook wb, string key)
        {
            List<RowDeadline> expired = null;
            long now = ElapsedTicks();
            string prefix = key + "|";
            lock (_claimedLock)
            {
                if (_rowDeadlines.Count == 0)
                {
                    return;
                }
                // Only deadlines of this workbook are considered; other workbooks are swept during
                // their own scans.
                foreach (KeyValuePair<string, RowDeadline> kv in _rowDeadlines)
                {
                    if (!kv.Key.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // Example: timeoutMs 5000 registered at tick T expires once now reaches T +
                    // 5000 × StopwatchTicksPerMs.
                    if (now >= kv.Value.ExpiresAtTicks)
                    {
                        (expired ?? (expired = new List<RowDeadline>())).Add(kv.Value);
                    }
                }
                if (expired == null)
                {
                    return;
                }
                // Moving a row from _rowDeadlines to _timedOutRows under the lock is what makes
                // TryWinRaceWithDeadlineSweep refuse the late result.
                foreach (RowDeadline row in expired)
                {
                    _rowDeadlines.Remove(row.RowKey);
                    _timedOutRows.Add(row.RowKey);
                }
            }
            // The envelopes are written outside _claimedLock; only _writeLock is held for each
            // cell write.
            foreach (RowDeadline row in expired)
            {
                var timeoutBody = AgentCommandResponse.Failed(
                    row.RequestId, row.CommandId, wb.Name,
                    sequence: 0, AgentErrorCode.Timeout,
                    $"Command exceeded the caller's timeoutMs of {row.TimeoutMs} ms. " +
                    "It was NOT cancelled: the work may still be running and may still apply its " +
                    "changes. To stop it, write 'cancel-requested' into this row's status cell and " +
                    "bump dr_agent_cancel_seq. Re-read state before retrying a mutating command.");
                if (WriteOutbox(ws, row.Row, timeoutBody) == null)
                {
                    // The envelope did not land: re-arm the deadline so the
                    // next pass retries.
                    lock (_claimedLock)
                    {
                        _timedOutRows.Remove(row.RowKey);
                        _rowDeadlines[row.RowKey] = row;
                        if (_writeFailureWarned.Add(row.RowKey))
                        {
                            LogHelper.Warn($"SheetCommandListener: timeout envelope did not land; row left answerable (wb='{wb.Name}' row={row.Row})");
                        }
                    }
                    continue;
                }
                // The claim is kept here; it is released only when the dispatcher's result finally
                // arrives.
                WriteStatus(ws, row.Row, "failed");
                LogHelper.Info($"SheetCommandListener: row exceeded its timeoutMs; answered timeout, work left running (wb='{wb.Name}' row={row.Row} budgetMs={row.TimeoutMs})");
            }
        }

        /// <summary>Whether the deadline sweep already answered this row.</summary>
        private bool WasTimedOut(string rowKey)
        {
            lock (_claimedLock)
            {
                return _timedOutRows.Contains(rowKey);
            }
        }

        /// <summary>
        /// True when the result may be written; false when the deadline sweep
        /// already answered the row and the late result must be dropped.
        /// </summary>
        private bool TryWinRaceWithDeadlineSweep(string rowKey)
        {
            // Removing the deadline while the lock is held means the sweep can no longer answer
            // this row once the result has won.
            lock (_claimedLock)
            {
                if (_timedOutRows.Contains(rowKey))
                {
                    return false;
                }
                _rowDeadlines.Remove(rowKey);
                return true;
            }
        }

        private void HandleStatusEdit(Excel.Worksheet ws, Excel.Range cell)
        {
            // Only the exact string cancel-requested triggers a cancel; any other status edit is
            // ignored.
            if ((cell.Value2 as string) != "cancel-requested") return;
            var wb = ws.Parent as Excel.Workbook;
            if (wb == null) return;

            LogHelper.Info($"SheetCommandListener: cancel-requested on row {cell.Row}");
            RequestCancel(wb, cell.Row);
        }

        private CancellationToken RegisterInflight(string rowKey, AgentCommandRequest request, int row)
        {
            string requestId = request.RequestId;
            // Without a requestId the command can be neither cancelled nor timed out: it gets
            // CancellationToken.None and no deadline.
            if (string.IsNullOrWhiteSpace(requestId))
            {
                return CancellationToken.None;
            }
            var cts = new CancellationTokenSource();
            lock (_claimedLock)
            {
                _inflightCts[requestId] = cts;
                _rowRequestId[rowKey] = requestId;
                // Example: timeoutMs 500 is under the 1000 floor and gets no deadline, while 2000
                // expires 2000 ms' worth of ticks after now.
                if (request.TimeoutMs.HasValue
                    && request.TimeoutMs.Value >= MinEnforceableTimeoutMs)
                {
                    _rowDeadlines[rowKey] = new RowDeadline(
                        rowKey, row, requestId, request.CommandId, request.TimeoutMs.Value,
                        ElapsedTicks() + (long)(request.TimeoutMs.Value * StopwatchTicksPerMs));
                }
            }
            return cts.Token;
        }

        private void UnregisterInflight(string rowKey, string requestId)
        {
            CancellationTokenSource toDispose = null;
            lock (_claimedLock)
            {
                _rowRequestId.Remove(rowKey);
                _rowDeadlines.Remove(rowKey);
                if (!string.IsNullOrWhiteSpace(requestId)
                    && _inflightCts.TryGetValue(requestId, out toDispose))
                {
                    _inflightCts.Remove(requestId);
                }
            }
            // Disposal happens outside the lock; RequestCancel tolerates a source disposed between
            // its lookup and its Cancel call.
            toDispose?.Dispose();
        }

        private void RequestCancel(Excel.Workbook wb, int row)
        {
            string key = RowKey(wb, row);
            CancellationTokenSource cts = null;
            lock (_claimedLock)
            {
                if (_rowRequestId.TryGetValue(key, out string requestId)
                    && !string.IsNullOrWhiteSpace(requestId))
                {
                    // Only a row with a registered requestId can be cancelled; otherwise cts stays
                    // null.
                    _inflightCts.TryGetValue(requestId, out cts);
                }
            }
            if (cts == null)
            {
                return; // command already finished (or never was adopted here)
            }
            try
            {
                // Cancel only signals the token. The dispatcher decides when to stop, and the
                // terminal answer still arrives through the continuation.
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Finished concurrently; nothing left to cancel.
            }
        }

        /// <summary>
        /// Picks up cancel requests: when dr_agent_cancel_seq moved past its
        /// watermark, or the workbook has rows in flight, the status column is
        /// scanned and every row marked cancel-requested is cancelled.
        /// </summary>
        private void ScanCancels(Excel.Workbook wb, string key)
        {
            Excel.Range seqRange = TryGetNamedRange(wb, "dr_agent_cancel_seq");
            if (seqRange == null)
            {
                return;
            }
            int seq;
            try
            {
                object raw = seqRange.Value2;
                // A blank or non-numeric value reads as 0.
                seq = raw is double d ? (int)d : (raw is int i ? i : 0);
            }
            catch { return; }

            string prefix = key + "|";

            int last;
            bool ownRowMarked;
            lock (_claimedLock)
            {
                _lastSeenCancelSeq.TryGetValue(key, out last);
                ownRowMarked = false;
                // A row of this workbook with a registered requestId forces the status scan on
                // every tick, so a cancel-requested written without bumping the sequence is still
                // seen while it runs.
                foreach (string rk in _rowRequestId.Keys)
                {
                    if (rk.StartsWith(prefix, StringComparison.Ordinal)) { ownRowMarked = true; break; }
                }
            }
            if (seq <= last && !ownRowMarked)
            {
                return;
            }
            Excel.Range status = TryGetNamedRange(wb, "dr_agent_status");
            object[,] arr = status?.Value2 as object[,];
            if (arr != null)
            {
                int first = status.Row;
                int count = arr.GetLength(0);
                // The array is 1-based: index i maps to sheet row first + i − 1, so index 1 of a
                // status column starting at row 2 is row 2.
                for (int i = 1; i <= count; i++)
                {
                    if (arr[i, 1] as string == "cancel-requested")
                    {
                        RequestCancel(wb, first + i - 1);
                    }
                }
            }
            lock (_claimedLock)
            {
                // The watermark is stored even when the status range was unreadable, so a bump
                // seen then is not rescanned later unless rows are in flight.
                _lastSeenCancelSeq[key] = seq;
            }
        }

        /// <summary>
        /// Statuses other than Completed and Cancelled, including unknown ones, map to failed.
        /// </summary>
        private static string MapTerminalStatus(AgentCommandResponse response)
        {
            switch (response.Status)
            {
                case AgentCommandStatus.Completed: return "done";
                case AgentCommandStatus.Failed: return "failed";
                case AgentCommandStatus.Cancelled: return "cancelled";
                default: return "failed";
            }
        }

        /// <summary>
        /// Serialises the response and writes it to the row's outbox cell; an
        /// envelope over the cell cap is replaced by a content_too_large
        /// response. Returns the response written, or null when the write or
        /// the serialization failed.
        /// </summary>
        private AgentCommandResponse WriteOutbox(Excel.Worksheet ws, int row, AgentCommandResponse response)
        {
            lock (_writeLock)
            {
                try
                {
                    // The flag is raised before the write, so the Change event it triggers is
                    // ignored by OnSheetChange.
                    _writingResult = true;
                    string payload = JsonConvert.SerializeObject(response);
                    // 32000 characters is the outbox cap; an oversized envelope is replaced by a
                    // content_too_large response, which is serialised again and written instead.
                    if (OutboxGuard.IsOverCap(payload.Length, 32000))
                    {
                        LogHelper.Warn($"SheetCommandListener.WriteOutbox row={row}: envelope {payload.Length} chars over cap, substituting content_too_large");
                        response = OutboxGuard.BuildContentTooLarge(response, payload.Length, 32000);
                        payload = JsonConvert.SerializeObject(response);
                    }
                    // Column 2 of the row is the outbox cell; the caller gets back the response
                    // actually written.
                    ws.Cells[row, 2].Value2 = payload;
                    return response;
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"SheetCommandListener.WriteOutbox row={row}: {ex.Message}");
                    return null;
                }
                finally
                {
                    _writingResult = false;
                }
            }
        }

        private void WriteStatus(Excel.Worksheet ws, int row, string status)
        {
            lock (_writeLock)
            {
                try
                {
                    _writingResult = true;
                    // Column 3 holds the status. Failures are logged and swallowed, so callers
                    // cannot tell that a status write failed.
                    ws.Cells[row, 3].Value2 = status;
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"SheetCommandListener.WriteStatus row={row}: {ex.Message}");
                }
                finally
                {
                    _writingResult = false;
                }
            }
        }

        /// <summary>
        /// Writes a heartbeat at most every two seconds per workbook while it
        /// has open rows, and clears it once none are left. The workbook's
        /// saved state is preserved.
        /// </summary>
        private void MaybeWriteHeartbeat(Excel.Workbook wb, string key, int watermark)
        {
            string prefix = key + "|";
            int openRows;
            List<string> abandoned = null;
            lock (_claimedLock)
            {
                // Counts the workbook's claimed rows, including rows already answered timeout
                // whose work has not returned.
                openRows = 0;
                foreach (string rowKey in _claimedRows)
                {
                    if (rowKey.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        openRows++;
                    }
                }
            }
            // No open rows: the stamp is cleared instead of written.
            if (openRows == 0)
            {
                ClearHeartbeat(wb, key);
                return;
            }
            var now = DateTime.UtcNow;
            lock (_claimedLock)
            {
                // Throttle example: a write at t = 0.5 s and a tick at t = 2.0 s are 1500 ms
                // apart, so the write is skipped; at t = 2.6 s it goes ahead.
                if (_lastHeartbeatUtc.TryGetValue(key, out var last)
                    && (now - last).TotalMilliseconds < 2000)
                {
                    return;
                }
                _lastHeartbeatUtc[key] = now;
                // Marking the key stamped is what lets ClearHeartbeat perform the COM write once
                // the rows drain.
                _heartbeatStamped.Add(key);
                // Warn once per row that was answered with a timeout but is
                // still claimed.
                foreach (string rk in _timedOutRows)
                {
                    if (rk.StartsWith(prefix, StringComparison.Ordinal)
                        && _claimedRows.Contains(rk)
                        && _abandonedRowWarned.Add(rk))
                    {
                        (abandoned ?? (abandoned = new List<string>())).Add(rk);
                    }
                }
            }
            if (abandoned != null)
            {
                foreach (string rk in abandoned)
                {
                    LogHelper.Warn($"SheetCommandListener: heartbeat still counts a row answered `timeout`; its work never landed and the row stays claimed (wb='{wb.Name}' rowKey suffix={rk.Substring(rk.LastIndexOf('|') + 1)})");
                }
            }
            // watermark is the doorbell seq read this tick; openRows is the claim count computed
            // above.
            var payload = new
            {
                ts = now.ToString("o"),
                addinVersion = CapabilityDescriptor.Default.AddinVersion,
                protocolVersion = "1.0",
                watermark = watermark,
                openRows = openRows
            };
            lock (_writeLock)
            {
                try
                {
                    _writingResult = true;
                    Excel.Range heartbeatRange = TryGetNamedRange(wb, "dr_agent_listener_heartbeat");
                    if (heartbeatRange != null)
                    {
                        bool wasSaved;
                        // Saved is read before the write and restored after it, so a heartbeat
                        // alone never leaves the workbook marked as changed.
                        try { wasSaved = (bool)wb.Saved; } catch { wasSaved = false; }
                        heartbeatRange.Value2 = JsonConvert.SerializeObject(payload);
                        if (wasSaved) { try { wb.Saved = true; } catch { } }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Debug($"SheetCommandListener.MaybeWriteHeartbeat '{wb?.Name}': {ex.Message}");
                }
                finally
                {
                    _writingResult = false;
                }
            }
        }

        /// <summary>
        /// Clears a heartbeat this instance stamped once nothing is open.
        /// </summary>
        /// <remarks>
        /// Skips the COM write until this instance has actually stamped.
        /// </remarks>
        private void ClearHeartbeat(Excel.Workbook wb, string key)
        {
            lock (_claimedLock)
            {
                // Nothing owed: skip the COM call entirely.
                if (!_heartbeatStamped.Contains(key))
                {
                    return;
                }
            }
            bool cleared = false;
            lock (_writeLock)
            {
                try
                {
                    _writingResult = true;
                    Excel.Range heartbeatRange = TryGetNamedRange(wb, "dr_agent_listener_heartbeat");
                    if (heartbeatRange != null)
                    {
                        // A cell that is already empty still counts as cleared.
                        if (heartbeatRange.Value2 != null)
                        {
                            bool wasSaved;
                            try { wasSaved = (bool)wb.Saved; } catch { wasSaved = false; }
                            heartbeatRange.Value2 = null;
                            if (wasSaved) { try { wb.Saved = true; } catch { } }
                        }
                        // cleared stays false when the heartbeat name does not resolve or a call
                        // throws, so the owed clear is tried again on a later tick.
                        cleared = true;
                    }
                }
                catch (Exception ex)
                {
                    // Warned once per workbook.
                    if (_clearFailureWarned.Add(key))
                    {
                        LogHelper.Warn($"SheetCommandListener.ClearHeartbeat '{wb?.Name}': {ex.GetType().Name}; the stale stamp stays until a later tick clears it. Suppressing further warnings for this workbook.");
                    }
                }
                finally
                {
                    _writingResult = false;
                }
            }
            if (!cleared)
            {
                return;
            }
            lock (_claimedLock)
            {
                // Only after a confirmed clear are the debt, its throttle time and its warning
                // latch dropped.
                _heartbeatStamped.Remove(key);
                _lastHeartbeatUtc.Remove(key);
                _clearFailureWarned.Remove(key);
            }
        }

        /// <summary>
        /// Clears the workbook's heartbeat even when this instance did not
        /// stamp it.
        /// </summary>
        private void ForceClearHeartbeat(Excel.Workbook wb)
        {
            string key;
            try
            {
                key = wb?.FullName ?? wb?.Name;
            }
            catch
            {
                return;
            }
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            lock (_claimedLock)
            {
                // Marking the key stamped is what makes ClearHeartbeat write even when the stamp
                // was left by another session.
                _heartbeatStamped.Add(key);
            }
            ClearHeartbeat(wb, key);
        }

        /// <summary>
        /// Test seam: whether a claim is still held against the row.
        /// </summary>
        internal bool IsRowClaimed(string workbookFullName, int row)
        {
            lock (_claimedLock)
            {
                return _claimedRows.Contains(RowKey(workbookFullName, row));
            }
        }

        /// <summary>
        /// Test seam: whether a heartbeat clear is still owed for the workbook.
        /// </summary>
        internal bool IsHeartbeatClearOwed(string workbookFullName)
        {
            lock (_claimedLock)
            {
                return _heartbeatStamped.Contains(workbookFullName);
            }
        }

        /// <summary>
        /// Test seam: whether a deferred Ensure is still queued for the workbook.
        /// </summary>
        internal bool IsLayoutPending(string workbookKey)
        {
            lock (_claimedLock)
            {
                return _pendingEnsure.Contains(workbookKey);
            }
        }

        private Excel.Range TryGetNamedRange(Excel.Workbook wb, string name)
        {
            try
            {
                // Any failure, a missing name and a COM fault alike, yields null; LookupName is
                // used where the difference matters.
                return wb.Names.Item(name, Type.Missing, Type.Missing).RefersToRange;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves a workbook name, telling a missing or broken name apart
        /// from a COM fault.
        /// </summary>
        private static NameLookup LookupName(Excel.Workbook wb, string name, out Excel.Range range)
        {
            range = null;
            Excel.Name entry;
            try
            {
                entry = wb.Names.Item(name, Type.Missing, Type.Missing);
            }
            catch (COMException ex) when (!IsComChannelFault(ex))
            {
                // A COM error from Names.Item that is not a channel fault means the name does not
                // exist.
                return NameLookup.Missing;
            }
            catch
            {
                return NameLookup.Fault;
            }
            try
            {
                range = entry.RefersToRange;
                // A name that resolves to no range counts as a fault rather than missing, so it
                // does not trigger adoption.
                return range != null ? NameLookup.Resolved : NameLookup.Fault;
            }
            catch (Exception ex) when (!IsComChannelFault(ex))
            {
                try
                {
                    // A name whose reference became #REF! counts as missing, which lets the scan
                    // lay out the sheet again.
                    return ((entry.RefersTo as string)?.Contains("#REF!") ?? false) ? NameLookup.Missing : NameLookup.Fault;
                }
                catch
                {
                    return NameLookup.Fault;
                }
            }
            catch
            {
                return NameLookup.Fault;
            }
        }

        /// <summary>
        /// Outcomes of AdoptBridgeSheet. ScanWorkbook treats LeftAlone as a clean skip, NotYet as a
        /// failed scan and LaidOut as a cue to resolve the doorbell names again.
        /// </summary>
        private enum Adoption
        {
            LaidOut = 0,
            NotYet = 1,
            LeftAlone = 2,
            InFlight = 3
        }

        /// <summary>
        /// Result of EnsureIfBridgeWorkbook; Unknown means the control sheet could not say whether
        /// the bridge sheet exists.
        /// </summary>
        private enum BridgePresence
        {
            Absent = 0,
            Present = 1,
            Unknown = 2
        }

        /// <summary>
        /// Resolved carries a range; Missing permits a layout repair; Fault blocks the repair and
        /// fails the scan.
        /// </summary>
        private enum NameLookup
        {
            Resolved = 0,
            Missing = 1,
            Fault = 2
        }
    }
}
