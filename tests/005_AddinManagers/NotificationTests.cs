/*
 * Tests the notification poll schedule's static functions and the event dispatcher. The schedule
 * tests cover health from sign-in, folder and socket-marker state, the interval each health gives,
 * and the delay before a requested poll. The dispatcher tests enqueue JSON events and then flush
 * them into a recording Sink. A table change triggers a poll only for a template in use, and a
 * finished scan is marked without a poll. A batch is dropped when the account changes before or
 * during the flush. A new release version, or an event that isn't JSON, requests a poll.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AddinManagers.Notifications;
using Xunit;

namespace Tests.AddinManagers
{
    public class NotificationPollScheduleTests
    {
        static NotificationPollScheduleTests() => global::DotNetUtils.LogHelper.InitLogger("Tests", System.IO.Path.GetTempPath());

        [Fact]
        public void PollsSlowlyOnlyWhileEventsAreHealthy()
        {
            // Only a signed-in user with the folder present and a connected socket gets the slower
            // events interval.
            Assert.Equal(NotificationPollSchedule.EventsInterval,
                NotificationPollSchedule.IntervalFor(true, NotificationPollSchedule.Evaluate(true, true, SocketMarkerState.Connected)));
            Assert.Equal(NotificationPollSchedule.FallbackInterval,
                NotificationPollSchedule.IntervalFor(true, NotificationPollSchedule.Evaluate(true, true, NotificationPollSchedule.ParseMarker(" Disconnected\n"))));
            // Signed in, but the second flag false and no marker, gives FolderMissing.
            Assert.Equal(NotificationHealth.FolderMissing, NotificationPollSchedule.Evaluate(true, false, SocketMarkerState.Absent));
            Assert.Equal(NotificationHealth.NotSignedIn, NotificationPollSchedule.Evaluate(false, true, SocketMarkerState.Connected));
            // With the first flag false, even Healthy gets the fallback interval.
            Assert.Equal(NotificationPollSchedule.FallbackInterval, NotificationPollSchedule.IntervalFor(false, NotificationHealth.Healthy));
        }

        [Fact]
        public void PollNowWaitsOutTheCoalesceWindow()
        {
            var interval = NotificationPollSchedule.EventsInterval;
            // With no poll requested, the full interval applies.
            Assert.Equal(interval, NotificationPollSchedule.NextDelay(false, TimeSpan.Zero, interval));
            // A poll requested 0.5 s in waits 1.5 s more; once 5 s have passed the delay drops to
            // 100 ms.
            Assert.Equal(TimeSpan.FromSeconds(1.5), NotificationPollSchedule.NextDelay(true, TimeSpan.FromSeconds(0.5), interval));
            Assert.Equal(TimeSpan.FromMilliseconds(100), NotificationPollSchedule.NextDelay(true, TimeSpan.FromSeconds(5), interval));
        }
    }

    public class NotificationEventDispatcherTests
    {
        static NotificationEventDispatcherTests() => global::DotNetUtils.LogHelper.InitLogger("Tests", System.IO.Path.GetTempPath());

        private sealed class Sink : INotificationEventSink
        {
            /// <summary>
            /// Changing the identity away from "u1" plays a switch to another account.
            /// </summary>
            public object Identity = "u1";
            public HashSet<int> InUse = new HashSet<int>();
            public HashSet<int> Scanning = new HashSet<int>();
            public List<int> Finished = new List<int>();
            public int Polls;
            public Action Checking;
            public object CurrentIdentity() => Identity;
            public bool IsRefreshRunning() => false;
            /// <summary>
            /// The Checking hook runs inside the in-use check, so a test can act in the middle of a
            /// flush.
            /// </summary>
            public bool IsTemplateInUse(int templateId) { Checking?.Invoke(); return InUse.Contains(templateId); }
            public bool IsTemplateScanning(int templateId) => Scanning.Contains(templateId);
            public void MarkTemplateScanFinished(int templateId, object identity) => Finished.Add(templateId);
            public string LatestReleaseVersion() => "1.0";
            public void RequestPoll() => Polls++;
            public Task<MetricRefetchResult> RefetchMetricsAsync(MetricRefetchRequest request) => Task.FromResult(MetricRefetchResult.Applied);
        }

        private static NotificationEvent Event(string json) => new NotificationEvent("e1", 7, json);

        [Fact]
        public async Task TableChangePollsOnlyForTemplatesInUse()
        {
            var sink = new Sink { InUse = { 5 } };
            var dispatcher = new NotificationEventDispatcher(sink, () => { });
            // Template 6 isn't in use, so no poll follows.
            dispatcher.Enqueue(Event("{\"type\":\"data_table_change\",\"template\":{\"id\":6}}"));
            await dispatcher.FlushAsync();
            Assert.Equal(0, sink.Polls);

            dispatcher.Enqueue(Event("{\"type\":\"data_table_change\",\"template\":{\"id\":5}}"));
            await dispatcher.FlushAsync();
            Assert.Equal(1, sink.Polls);
        }

        [Fact]
        public async Task FinishedScanIsMarkedWithoutAPoll()
        {
            var sink = new Sink { Scanning = { 9 } };
            var dispatcher = new NotificationEventDispatcher(sink, () => { });
            // An ACTIVE status for template 9, which is scanning, marks its scan finished.
            dispatcher.Enqueue(Event("{\"type\":\"template_updated_status\",\"status\":\"ACTIVE\",\"template\":{\"id\":9}}"));
            await dispatcher.FlushAsync();
            Assert.Equal(new[] { 9 }, sink.Finished);
            Assert.Equal(0, sink.Polls);
        }

        [Fact]
        public async Task BatchFromAnotherAccountIsDropped()
        {
            var sink = new Sink { InUse = { 5 } };
            var dispatcher = new NotificationEventDispatcher(sink, () => { });
            dispatcher.Enqueue(Event("{\"type\":\"data_table_change\",\"template\":{\"id\":5}}"));
            // The account changes after the enqueue but before the flush, so the batch is dropped.
            sink.Identity = "u2";
            await dispatcher.FlushAsync();
            Assert.Equal(0, sink.Polls);
        }

        [Fact]
        public async Task AccountSwitchDuringAFlushDropsTheOldAccountsPoll()
        {
            var sink = new Sink { InUse = { 5 } };
            var dispatcher = new NotificationEventDispatcher(sink, () => { });
            // The switch and OnLoginChanged happen while the flush is checking template 5, so its
            // poll is dropped.
            sink.Checking = () => { sink.Identity = "u2"; dispatcher.OnLoginChanged(); };
            dispatcher.Enqueue(Event("{\"type\":\"data_table_change\",\"template\":{\"id\":5}}"));
            await dispatcher.FlushAsync();
            Assert.Equal(0, sink.Polls);
        }

        [Fact]
        public async Task NewReleaseOrMalformedEventPolls()
        {
            var sink = new Sink();
            var dispatcher = new NotificationEventDispatcher(sink, () => { });
            // "1.0" equals the sink's latest release, so no poll follows; "1.1" polls, and so does
            // a payload that isn't JSON.
            dispatcher.Enqueue(Event("{\"type\":\"release_published\",\"version\":\"1.0\"}"));
            await dispatcher.FlushAsync();
            Assert.Equal(0, sink.Polls);
            dispatcher.Enqueue(Event("{\"type\":\"release_published\",\"version\":\"1.1\"}"));
            await dispatcher.FlushAsync();
            Assert.Equal(1, sink.Polls);
            dispatcher.Enqueue(Event("not json"));
            await dispatcher.FlushAsync();
            Assert.Equal(2, sink.Polls);
        }
    }
}
