using System;
using AddinInterfaces.Interfaces.Analytics;


namespace AddinAPI.Analytics
{
    /// <summary>
    /// Minimal session tracker. Lives on <see cref="AnalyticsFacade"/> so the rest of the
    /// stack can read the current session id.
    /// </summary>
    public class AnalyticsSession : IAnalyticsSession
    {
        private readonly object _lock = new object();
        private string _sessionId;

        public string CurrentSessionId
        {
            get
            {
                lock (_lock)
                    return _sessionId;
            }
        }

        /// <summary>
        /// Each call starts a new session with a fresh GUID, replacing the previous id.
        /// </summary>
        public string OnLogin()
        {
            lock (_lock)
            {
                _sessionId = Guid.NewGuid().ToString();
                return _sessionId;
            }
        }

        public void OnLogout()
        {
        }
    }
}
