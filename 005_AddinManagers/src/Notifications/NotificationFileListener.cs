/*
 * Watches one subfolder of a root directory for .txt notification files, parses new or changed
 * files into events, and hands the accepted events to a callback. Start, CheckHealth, identity
 * changes and a one-shot timer all funnel into ScanNow, which runs under one lock. File-system
 * events re-arm the timer, so a burst of events leads to a single scan. Each scan first brings the
 * tracked identity up to date, attaches the watcher if one is wanted, then reads the folder and
 * filters files by fingerprint, organization and event id. Callbacks run only after the lock is
 * released, and a marker file in the root reports socket state for the health check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DotNetUtils;

namespace AddinManagers.Notifications
{
    public sealed class NotificationFileListener: IDisposable
    {
        public const string NotificationsFolderName = "notifications";

        public const string MarkerFileName = "socket_state.txt";

        internal const int DefaultDebounceMs = 250;

        /// <summary>
        /// Capacity shared by both bounded sets; once 8192 entries are held, each new entry evicts
        /// the oldest one.
        /// </summary>
        internal const int SeenCapacity = 8192;

        /// <summary>
        /// A marker file larger than 64 KiB is not read and counts as Unknown.
        /// </summary>
        internal const long MaxMarkerBytes = 64 * 1024;

        /// <summary>
        /// At most this many characters of an event file are read; a longer file is parsed from its
        /// prefix only and skips the whole-document check.
        /// </summary>
        internal const int MaxEventPrefixChars = 1024 * 1024;

        private readonly string _root;

        private readonly Func<NotificationIdentity> _currentIdentity;

        /// <summary>
        /// Lock shared with the identity source; it is taken while _scanLock is held, so the lock
        /// order is _scanLock first, then this gate.
        /// </summary>
        private readonly object _identityGate;

        private readonly Action<NotificationEvent> _onEvent;

        private readonly bool _watch;

        private readonly int _debounceMs;

        /// <summary>
        /// Guards _target, _watcher, _lastMarker and both bounded sets; event callbacks are invoked
        /// only after it is released.
        /// </summary>
        private readonly object _scanLock = new object();

        /// <summary>
        /// Event ids already delivered for the current identity; cleared when the identity changes.
        /// </summary>
        private readonly BoundedSet _seenIds = new BoundedSet(SeenCapacity);

        /// <summary>
        /// Fingerprints of files that need no further reading; cleared whenever the folder is
        /// forgotten, so a re-created folder is read afresh.
        /// </summary>
        private readonly BoundedSet _readFiles = new BoundedSet(SeenCapacity);

        /// <summary>
        /// One-shot timer; each time RequestScan arms it, SafeScan runs on a pool thread.
        /// </summary>
        private readonly Timer _scanTimer;

        /// <summary>
        /// The default value has zero ids, so it counts as signed out and the first signed-in scan
        /// is treated as an identity change.
        /// </summary>
        private NotificationIdentity _target;

        private FileSystemWatcher _watcher;

        private SocketMarkerState _lastMarker;

        /// <summary>
        /// Read outside the lock by RequestScan and CheckHealth.
        /// </summary>
        private volatile bool _disposed;

        public NotificationFileListener(
            string notificationsRoot,
            Func<NotificationIdentity> currentIdentity,
            object identityGate,
            Action<NotificationEvent> onEvent,
            bool watch = true,
            int debounceMs = DefaultDebounceMs)
        {
            _root = notificationsRoot ?? throw new ArgumentNullException(nameof(notificationsRoot));
            _currentIdentity = currentIdentity ?? throw new ArgumentNullException(nameof(currentIdentity));
            _identityGate = identityGate ?? throw new ArgumentNullException(nameof(identityGate));
            _onEvent = onEvent ?? throw new ArgumentNullException(nameof(onEvent));
            _watch = watch;
            _debounceMs = debounceMs;
            // Due time and period are both Infinite, so the timer stays idle until RequestScan
            // gives it a due time.
            _scanTimer = new Timer(_ => SafeScan(), null, Timeout.Infinite, Timeout.Infinite);
        }

        internal bool HasWatcher
        {
            get
            {
                lock (_scanLock)
                {
                    return _watcher != null;
                }
            }
        }

        public void Start()
        {
            ScanNow();
        }

        public void OnIdentityChanged()
        {
            // A zero delay fires the timer at once, so the rescan runs on a pool thread instead of
            // the caller's thread.
            RequestScan(0);
        }

        public NotificationHealth CheckHealth()
        {
            if (_disposed)
            {
                return NotificationHealth.NotSignedIn;
            }

            NotificationIdentity identity = ReadIdentity();
            SocketMarkerState marker = ReadMarker();
            bool folderExists = identity.IsSignedIn && Directory.Exists(FolderFor(identity));
            bool rescan;
            lock (_scanLock)
            {
                // Recovery means the previous check saw Disconnected and this one does not, for
                // example Disconnected followed by Connected or Absent; it forces a scan even if
                // nothing else changed.
                bool recovered = _lastMarker == SocketMarkerState.Disconnected
                    && marker != SocketMarkerState.Disconnected;
                if (marker != _lastMarker)
                {
                    LogHelper.Info($"Notification socket marker changed. state={marker}, was={_lastMarker}");
                    _lastMarker = marker;
                }

                // A vanished folder drops the watcher and the fingerprints now, so the folder is
                // re-attached and read in full once it returns.
                if (!folderExists)
                {
                    ForgetFolderLocked();
                }

                // A scan runs only if the folder exists and something is stale: a recovery, an
                // identity not yet adopted, or a wanted watcher that is missing after a failed
                // attach or a watcher error.
                rescan = folderExists
                    && (recovered || _target != identity || (_watch && _watcher == null));
            }

            if (rescan)
            {
                // Called after the lock is released; ScanNow takes the lock again and reads the
                // identity again.
                ScanNow();
            }

            // Health comes from the values read at the start of this call, not from what the scan
            // saw.
            return NotificationPollSchedule.Evaluate(identity.IsSignedIn, folderExists, marker);
        }

        public void ScanNow()
        {
            List<NotificationEvent> events;
            lock (_scanLock)
            {
                // Checked under the lock, so a scan that gets the lock after Dispose set the flag
                // does nothing.
                if (_disposed)
                {
                    return;
                }

                NotificationIdentity captured = ReadIdentity();
                // Any change in user, organization or session discards the old watcher,
                // fingerprints and seen ids before the new identity is adopted; a sign-out is
                // adopted too, and then the scan stops.
                if (captured != _target)
                {
                    ForgetFolderLocked();
                    _seenIds.Clear();
                    _target = captured;
                }

                if (!captured.IsSignedIn)
                {
                    return;
                }

                string folder = FolderFor(captured);
                if (!Directory.Exists(folder))
                {
                    ForgetFolderLocked();
                    return;
                }

                // The watcher is attached before the folder is read, so a file written during the
                // read still raises an event and a follow-up scan.
                if (_watch && _watcher == null)
                {
                    AttachLocked(folder);
                }

                events = ReadFolderLocked(folder, captured);
            }

            // A handler that throws is logged, and the remaining events are still delivered.
            foreach (NotificationEvent ev in events)
            {
                try
                {
                    _onEvent(ev);
                }
                catch (Exception ex)
                {
                    NotificationLog.Failure("Notification event handler", ex);
                }
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set before the lock is taken, so a scan waiting on the lock returns as soon as it
            // enters.
            _disposed = true;
            lock (_scanLock)
            {
                DetachLocked();
            }

            // The timer is disposed last; RequestScan tolerates a timer disposed between its flag
            // check and its Change call.
            _scanTimer.Dispose();
        }

        /// <summary>
        /// Caller holds _scanLock. Files are taken in case-insensitive name order, and each file
        /// must pass the fingerprint, parse, identity, organization and id checks in turn.
        /// </summary>
        private List<NotificationEvent> ReadFolderLocked(string folder, NotificationIdentity captured)
        {
            var found = new List<NotificationEvent>();

            FileInfo[] files;
            try
            {
                // Only the top level is read; if the folder can't be read, the scan yields no
                // events and the next scan tries again.
                files = new DirectoryInfo(folder).GetFiles("*.txt");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                LogHelper.Debug("Notification folder unreadable: " + ex.GetType().Name);
                return found;
            }

            foreach (FileInfo file in files.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            {
                // For example a.txt|120|5000: any change in size or write time gives a new
                // fingerprint, so the file is read again.
                string fingerprint = $"{file.Name}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
                if (_readFiles.Contains(fingerprint))
                {
                    continue;
                }

                NotificationParseResult parsed;
                NotificationEvent ev;
                if (!TryReadEvent(file.FullName, out parsed, out ev))
                {
                    // Retried on the next file event.
                    LogHelper.Debug("Notification file unreadable, retried on its next change. file=" + file.Name);
                    continue;
                }

                // Results other than Ok, Incomplete included, are recorded by fingerprint, so the
                // file is parsed again only after it changes.
                if (parsed != NotificationParseResult.Ok)
                {
                    LogHelper.Debug($"Notification file skipped: {parsed}. file={file.Name}");
                    _readFiles.Add(fingerprint);
                    continue;
                }

                // Checked for each file under the gate, so no event is delivered for an identity
                // that changed mid-scan; the fingerprint of such a file is not recorded.
                lock (_identityGate)
                {
                    if (ReadIdentityUnderGate() != captured)
                    {
                        LogHelper.Debug("Notification event dropped: identity changed during the scan");
                        continue;
                    }
                }

                // Recorded before the organization and id checks, so a file dropped by either
                // check is not parsed again until it changes.
                _readFiles.Add(fingerprint);
                // Global events pass whatever their organization; all other events must match the
                // captured organization.
                if (!ev.IsGlobal && ev.OrganizationId != captured.OrganizationId)
                {
                    LogHelper.Debug("Notification event dropped: other organization");
                    continue;
                }

                // Events without a usable id are deduplicated only by fingerprint; a second file
                // that carries an id already seen is dropped.
                if (ev.HasUsableId && !_seenIds.Add(ev.Id))
                {
                    LogHelper.Debug("Notification event dropped: already seen");
                    continue;
                }

                found.Add(ev);
            }

            return found;
        }

        /// <summary>
        /// Returns false only when the file can't be opened or read, which leaves it for a later
        /// scan; true means result holds the parse outcome.
        /// </summary>
        private static bool TryReadEvent(string path, out NotificationParseResult result, out NotificationEvent notification)
        {
            notification = null;
            result = NotificationParseResult.Invalid;

            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                // Sized from the byte length, capped at MaxEventPrefixChars, so a file within the
                // cap is read whole.
                var buffer = new char[(int)Math.Min(stream.Length, MaxEventPrefixChars)];
                int read = reader.ReadBlock(buffer, 0, buffer.Length);
                string content = new string(buffer, 0, read);

                result = NotificationEvent.Parse(content, out notification);
                // A successful parse of a file within the cap that is not a whole document becomes
                // Incomplete; files over the cap skip this check because only their prefix was
                // read.
                if (result == NotificationParseResult.Ok
                    && stream.Length <= MaxEventPrefixChars
                    && !NotificationEvent.IsWholeDocument(content))
                {
                    // A genuine trailing half-write settles later; a complete body with rogue bytes after it never will.
                    result = NotificationParseResult.Incomplete;
                    notification = null;
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// A missing file or an I/O failure reads as Absent; a file that is too large reads as
        /// Unknown.
        /// </summary>
        private SocketMarkerState ReadMarker()
        {
            try
            {
                string path = Path.Combine(_root, MarkerFileName);
                if (!File.Exists(path))
                {
                    return SocketMarkerState.Absent;
                }

                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (stream.Length > MaxMarkerBytes)
                {
                    return SocketMarkerState.Unknown;
                }

                using var reader = new StreamReader(stream);
                return NotificationPollSchedule.ParseMarker(reader.ReadToEnd());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return SocketMarkerState.Absent;
            }
        }

        /// <summary>
        /// Also used on an identity change; the next scan that finds the folder attaches a new
        /// watcher.
        /// </summary>
        private void ForgetFolderLocked()
        {
            DetachLocked();
            _readFiles.Clear();
        }

        /// <summary>
        /// Caller holds _scanLock. Created, Changed and Renamed all re-arm the debounce timer; on
        /// failure _watcher stays null, so CheckHealth keeps requesting scans that retry the
        /// attach.
        /// </summary>
        private void AttachLocked(string folder)
        {
            try
            {
                var watcher = new FileSystemWatcher(folder, "*.txt")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    IncludeSubdirectories = false,
                };
                watcher.Created += OnFileEvent;
                watcher.Changed += OnFileEvent;
                watcher.Renamed += OnFileEvent;
                watcher.Error += OnWatcherError;
                watcher.EnableRaisingEvents = true;
                _watcher = watcher;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException)
            {
                // Polling still drains the folder; only the push is unavailable.
                LogHelper.Debug("Notification watcher attach failed: " + ex.GetType().Name);
                _watcher = null;
            }
        }

        /// <summary>
        /// The field is cleared before teardown, so the watcher counts as gone even if Dispose
        /// throws.
        /// </summary>
        private void DetachLocked()
        {
            FileSystemWatcher watcher = _watcher;
            if (watcher == null)
            {
                return;
            }

            _watcher = null;
            try
            {
                watcher.EnableRaisingEvents = false;
                watcher.Created -= OnFileEvent;
                watcher.Changed -= OnFileEvent;
                watcher.Renamed -= OnFileEvent;
                watcher.Error -= OnWatcherError;
                watcher.Dispose();
            }
            catch (Exception ex)
            {
                LogHelper.Debug("Notification watcher detach failed: " + ex.GetType().Name);
            }
        }

        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            RequestScan(_debounceMs);
        }

        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            // Overflow or a lost volume: polling drains whatever was missed, and the next scan re-attaches.
            LogHelper.Debug("Notification watcher error: " + e.GetException()?.GetType().Name);
            lock (_scanLock)
            {
                // Only the current watcher is torn down; an error from a watcher that has already
                // been replaced is ignored.
                if (sender == _watcher)
                {
                    DetachLocked();
                }
            }
        }

        // A new request cancels the pending one, so a burst of file events causes a single scan.
        private void RequestScan(int delayMs)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                // With the 250 ms debounce, events at 0, 100 and 200 ms push the due time out to
                // 450 ms, giving one scan.
                _scanTimer.Change(delayMs, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Timer callback: a failed scan is logged here instead of escaping the pool thread, and
        /// the next request scans again.
        /// </summary>
        private void SafeScan()
        {
            try
            {
                ScanNow();
            }
            catch (Exception ex)
            {
                NotificationLog.Failure("Notification scan", ex);
            }
        }

        private NotificationIdentity ReadIdentity()
        {
            lock (_identityGate)
            {
                return ReadIdentityUnderGate();
            }
        }

        /// <summary>
        /// Caller must hold _identityGate.
        /// </summary>
        private NotificationIdentity ReadIdentityUnderGate()
        {
            return _currentIdentity();
        }

        private string FolderFor(NotificationIdentity identity)
        {
            // For example, user 42 maps to a subfolder named 42.
            return Path.Combine(_root, identity.UserId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Insertion-ordered set that forgets its oldest entries: with capacity 2, adding a, b and
        /// c leaves b and c. Comparison ignores case, so A.txt and a.txt fingerprints count as one
        /// entry.
        /// </summary>
        private sealed class BoundedSet
        {
            private readonly int _capacity;

            private readonly HashSet<string> _items = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            private readonly Queue<string> _order = new Queue<string>();

            public BoundedSet(int capacity)
            {
                _capacity = capacity;
            }

            public bool Contains(string item)
            {
                return _items.Contains(item);
            }

            // True when the item is new.
            public bool Add(string item)
            {
                if (!_items.Add(item))
                {
                    return false;
                }

                _order.Enqueue(item);
                // Evicting one entry per add is enough, because each add grows the set by one at
                // most.
                if (_order.Count > _capacity)
                {
                    _items.Remove(_order.Dequeue());
                }

                return true;
            }

            public void Clear()
            {
                _items.Clear();
                _order.Clear();
            }
        }
    }
}
