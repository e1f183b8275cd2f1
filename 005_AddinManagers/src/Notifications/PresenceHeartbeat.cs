/*
 * Sends a presence heartbeat listing the open version ids and applies the returned map of who has
 * each version open. Each tick numbers its request and sends it without holding any lock. Under
 * the caller's gate it then checks that the identity is unchanged and that no newer answer was
 * already handled before it records the state and applies the map. Only the Answering state allows
 * the slower events cadence; entering or leaving it raises CadenceChanged. Callbacks and logging
 * run after the locks are released.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AddinInterfaces.Models;
using DotNetUtils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AddinManagers.Notifications
{
    /// <summary>
    /// TickAsync builds one with both values null when the send throws.
    /// </summary>
    public sealed class HeartbeatResponse
    {
        public HeartbeatResponse(HttpStatusCode? status, IReadOnlyDictionary<int, OpenedUsers> openedBy)
        {
            Status = status;
            OpenedBy = openedBy;
        }

        public HttpStatusCode? Status { get; }

        public IReadOnlyDictionary<int, OpenedUsers> OpenedBy { get; }
    }

    public sealed class PresenceHeartbeat
    {
        public static readonly TimeSpan Period = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Compared with Equals before and after a send, to detect an identity change during the
        /// round trip.
        /// </summary>
        private readonly Func<object> _identity;

        /// <summary>
        /// Caller's lock; TickAsync takes it before _sync, never after.
        /// </summary>
        private readonly object _gate;

        /// <summary>
        /// Guards the two counters, the state and the warning flag.
        /// </summary>
        private readonly object _sync = new object();

        private readonly Func<IReadOnlyList<int>> _openVersions;

        private readonly Func<IReadOnlyList<int>, CancellationToken, Task<HeartbeatResponse>> _send;

        private readonly Func<IReadOnlyDictionary<int, OpenedUsers>, bool> _applyUnderGate;

        private readonly Action _onPresenceChanged;

        /// <summary>
        /// Number of the latest request; _lastHandled holds the highest number whose answer was
        /// applied.
        /// </summary>
        private long _sent;

        private long _lastHandled;

        private PresenceHeartbeatState _state;

        /// <summary>
        /// Limits the 404 warning to once per Reset.
        /// </summary>
        private bool _warnedNotFound;

        // Fired outside the locks when the cadence-relevant presence state flips, so the notification poll reschedules
        // instead of keeping a 10 s timer into a 120 s world (or the other way round).
        public event Action CadenceChanged;

        public PresenceHeartbeat(
            Func<object> identity,
            object gate,
            Func<IReadOnlyList<int>> openVersions,
            Func<IReadOnlyList<int>, CancellationToken, Task<HeartbeatResponse>> send,
            Func<IReadOnlyDictionary<int, OpenedUsers>, bool> applyUnderGate,
            Action onPresenceChanged)
        {
            _identity = identity ?? throw new ArgumentNullException(nameof(identity));
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
            _openVersions = openVersions ?? throw new ArgumentNullException(nameof(openVersions));
            _send = send ?? throw new ArgumentNullException(nameof(send));
            _applyUnderGate = applyUnderGate ?? throw new ArgumentNullException(nameof(applyUnderGate));
            _onPresenceChanged = onPresenceChanged ?? throw new ArgumentNullException(nameof(onPresenceChanged));
        }

        public PresenceHeartbeatState State
        {
            get
            {
                lock (_sync)
                {
                    return _state;
                }
            }
        }

        /// <summary>
        /// Only Answering allows the slow cadence; Unknown after a Reset does not.
        /// </summary>
        public bool AllowsEventsCadence => State == PresenceHeartbeatState.Answering;

        public async Task TickAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            long requested;
            lock (_sync)
            {
                // Numbered before sending, so a later tick always gets a larger number.
                requested = ++_sent;
            }

            object capturedIdentity = _identity();
            HeartbeatResponse response;
            try
            {
                // Exceptions from _openVersions, from the send or from cancellation all land in
                // the catch and count as a failed answer.
                response = await _send(_openVersions(), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NotificationLog.Failure("Presence heartbeat", ex);
                response = new HeartbeatResponse(null, null);
            }

            bool presenceChanged = false;
            PresenceHeartbeatState next = StateOf(response);
            PresenceHeartbeatState previous;
            bool warn;

            // The identity check and the sequence check must both pass before anything is
            // recorded.
            lock (_gate)
            {
                if (!Equals(capturedIdentity, _identity()))
                {
                    LogHelper.Debug("Presence heartbeat answer dropped: identity changed while it was in flight");
                    return;
                }

                lock (_sync)
                {
                    // For example, with ticks 1 and 2 in flight, if 2 answers first then
                    // _lastHandled becomes 2 and the late answer to 1 is dropped.
                    if (requested <= _lastHandled)
                    {
                        LogHelper.Debug("Presence heartbeat answer dropped: a newer one was already handled");
                        return;
                    }

                    _lastHandled = requested;
                    previous = SetStateLocked(next, out warn);
                }

                // Presence is applied only for a 200 answer that has a map, and while the gate is
                // still held, so it cannot interleave with an identity change.
                if (response != null
                    && response.Status == HttpStatusCode.OK
                    && response.OpenedBy != null)
                {
                    presenceChanged = _applyUnderGate(response.OpenedBy);
                }
            }

            if (presenceChanged)
            {
                // Outside the locks: any handler that reaches the gate must not deadlock against a poll holding it.
                _onPresenceChanged();
            }

            // Logging and CadenceChanged also run outside the locks.
            Announce(previous, next, response?.Status, warn);
        }

        // A stale answer, read after a fresh sign-in whose own heartbeat is still in flight, must not decide the first cadence.
        public void Reset()
        {
            bool change;
            lock (_sync)
            {
                // Only leaving Answering changes the cadence, because Unknown behaves like any
                // other state that is not Answering.
                change = _state == PresenceHeartbeatState.Answering;
                _state = PresenceHeartbeatState.Unknown;
                _warnedNotFound = false;
                // Raising _lastHandled to _sent drops answers still in flight: with 5 sent, the
                // answer to tick 5 is ignored and the answer to tick 6 is accepted.
                _lastHandled = _sent;
            }

            if (change)
            {
                // No lock held: the handler re-takes the poll gate.
                CadenceChanged?.Invoke();
            }
        }

        // Null when the answer or its opened_by map cannot be read; a row with a non-numeric key or without a user array is skipped.
        public static IReadOnlyDictionary<int, OpenedUsers> ParseOpenedBy(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                JObject envelope;
                // DateParseHandling.None keeps date-like strings as plain strings in the token
                // tree.
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    envelope = JToken.ReadFrom(reader) as JObject;
                }

                if (!(envelope?["opened_by"] is JObject openedMap))
                {
                    return null;
                }

                var result = new Dictionary<int, OpenedUsers>();
                foreach (JProperty row in openedMap.Properties())
                {
                    // NumberStyles.None rejects signs and whitespace, so "-3" and " 7" are
                    // skipped; "07" and "7" both map to 7, and the later row wins.
                    if (!int.TryParse(row.Name, NumberStyles.None, CultureInfo.InvariantCulture, out int versionId))
                    {
                        continue;
                    }

                    if (!(row.Value is JArray users))
                    {
                        continue;
                    }

                    var converted = new OpenedUsers();
                    // Entries in the user array that are not objects are ignored; an array with no
                    // objects still yields an empty entry.
                    foreach (JObject user in users.OfType<JObject>())
                    {
                        converted.Add(user.ToObject<SyncInterfaces.Models.OpenedUser>());
                    }

                    result[versionId] = converted;
                }

                return result;
            }
            catch (JsonException)
            {
                // Malformed JSON gives null, the same as a missing map.
                return null;
            }
        }

        private static PresenceHeartbeatState StateOf(HeartbeatResponse response)
        {
            // A 200 with a map is Answering and a 200 without one is Failing; a 404 is NotFound;
            // any other status, or no answer at all, is Failing.
            if (response != null && response.Status == HttpStatusCode.OK)
            {
                return response.OpenedBy != null
                    ? PresenceHeartbeatState.Answering
                    : PresenceHeartbeatState.Failing;
            }

            return response?.Status == HttpStatusCode.NotFound
                ? PresenceHeartbeatState.NotFound
                : PresenceHeartbeatState.Failing;
        }

        private PresenceHeartbeatState SetStateLocked(PresenceHeartbeatState next, out bool warn)
        {
            PresenceHeartbeatState previous = _state;
            _state = next;
            // Warns only on the first NotFound since the last Reset, even if other states come in
            // between.
            warn = next == PresenceHeartbeatState.NotFound && !_warnedNotFound;
            if (warn)
            {
                _warnedNotFound = true;
            }

            return previous;
        }

        private void Announce(PresenceHeartbeatState previous, PresenceHeartbeatState next, HttpStatusCode? status, bool warn)
        {
            if (warn)
            {
                // Once until the next reset, so repeated 404 answers do not repeat the warning.
                LogHelper.Warn("Presence heartbeat not available (404); keeping the 10 s poll");
            }

            if (previous == next)
            {
                return;
            }

            LogHelper.Info($"Presence heartbeat state changed. state={next}, was={previous}, status={(status == null ? "none" : ((int)status).ToString(CultureInfo.InvariantCulture))}");
            // Fires only when Answering is entered or left: NotFound to Failing logs but does not
            // fire, while Answering to Failing does.
            if ((previous == PresenceHeartbeatState.Answering) != (next == PresenceHeartbeatState.Answering))
            {
                CadenceChanged?.Invoke();
            }
        }
    }
}
