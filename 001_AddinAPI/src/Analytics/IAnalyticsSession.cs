/*
 * Contract that exposes a current session ID and login and logout hooks.
 */
namespace AddinAPI.Analytics
{
    public interface IAnalyticsSession
    {
        string CurrentSessionId { get; }

        string OnLogin();

        void OnLogout();
    }
}
