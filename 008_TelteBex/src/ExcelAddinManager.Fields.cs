using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelteBex.AI;
using AddinErrorsManager;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Widgets;
using AddinManagers;
using AddinManagers.Notifications;
using AddinManagers.Telemetry;
using Excel = Microsoft.Office.Interop.Excel;
using SyncInterfaces.Interfaces;
using DotNetUtils.Interfaces;

namespace TelteBex
{
    /// <summary>
    /// The state the other pieces of ExcelAddinManager share, and its constructor.
    /// </summary>
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {
        // Workbooks with at least this many names are offered the name cleanup on open.
        private const int NameCleanupThreshold = 10000;
        // Estimated cleanup cost per name, shown in the prompt.
        private const int NameCleanupMsPerName = 2;
        // A cleanup is saved only when fewer names than this remain.
        private const int NameCleanupSaveMaxRemaining = NameCleanupThreshold;

        protected Excel.Application _app;

        // Workbooks whose open was already replayed, by full path (set up in the static constructor).
        private static readonly ConcurrentDictionary<string, bool> _openReplayedByPath;

        // Sheet names of each open workbook, by full path.
        private readonly Dictionary<string, List<string>> _sheets = new Dictionary<string, List<string>>();

        private TagsManager _tagsManager;
        private AIQueryProcessor _aiQueryProcessor;
        private SystemEventsHandler _systemEventsHandler;
        private DataErrorsTester _dataErrorsTester;

        // Polling: the timer, the running poll's cancellation and the schedule flags, read and
        // written under _pollScheduleGate.
        private System.Timers.Timer _pollingTimer;
        private CancellationTokenSource _pollingCts;
        private readonly object _pollScheduleGate = new object();
        private bool _pollInFlight;
        private bool _pollNowRequested;
        private TimeSpan _pollInterval = NotificationPollSchedule.FallbackInterval;
        private long _lastPollStartedAt;

        // Scan state shared with the presence heartbeat and the notification listener.
        private readonly object _scanStateGate = new object();
        private int _scanPollFailures;
        private int _scanMalformedCount;

        private NotificationEventDispatcher _notificationDispatcher;
        private PresenceHeartbeat _presenceHeartbeat;
        private NotificationEventsController _notificationEvents;

        private TelemetryControlLoop _telemetryLoop;
        private Func<bool> _telemetryFlag;
        private OtlpLogAppender _telemetryAppender;

        private bool _hasTalvezoOfficeJs;
        private bool _dumpedOtherAddins;

        /// <summary>
        /// Whether Init starts the polling timer and the notification channel.
        /// </summary>
        protected virtual bool CreatePollingTimer => true;

        public ExcelAddinManager(IAppContext context, IUIContext uiContext, object app) : base(context, uiContext)
        {
            _app = (Excel.Application)app;
        }

        /// <summary>
        /// The widgets of one open file; "All" (the only type asked for) gives every one of them.
        /// </summary>
        internal Widgets WidgetManager_GetWidgetsByFilenameAndType(ICallContext context, string file, string type) =>
            Widgets.For(context).GetWidgetsByFileName(file);

        /// <summary>
        /// Excel keeps no per-object refresh (the PowerPoint add-in refreshes one slide): the
        /// workbook's tables and functions are refreshed.
        /// </summary>
        public override Task<bool> RefreshObject(ICallContext context, object o, AnalyticsData analytics = null) =>
            RefreshTablesAndFunctions(context, analytics);
    }
}
