using System.Threading;

namespace AddinManagers.Managers
{
    // One check per login session: every logout re-arms the check, and a user
    // change always re-checks. The session number lets a check that was cut
    // short by a logout end its duties.
    public sealed class AgentAnnouncementSessionGuard
    {
        private int _checked;
        /// <summary>
        /// Only ever incremented, so a check can compare the number it started under with the
        /// current one to see that a logout came in between.
        /// </summary>
        private int _sessionNumber;

        public int SessionNumber => Volatile.Read(ref _sessionNumber);

        public void EndSession()
        {
            Interlocked.Increment(ref _sessionNumber);
        }

        public void Logout()
        {
            EndSession();
            // The session number moves before the flag is cleared, so a check that sees the
            // cleared flag also sees the new session.
            Interlocked.Exchange(ref _checked, 0);
        }

        public bool ShouldCheck(bool loggedIn, bool userSwitched)
        {
            // Logged out or a user switch clears the mark, so the next logged-in call runs the
            // check again.
            if (!loggedIn || userSwitched)
            {
                Interlocked.Exchange(ref _checked, 0);
            }
            // The compare-exchange lets only one caller per session flip 0 to 1, so concurrent
            // calls run the check at most once.
            return loggedIn && Interlocked.CompareExchange(ref _checked, 1, 0) == 0;
        }
    }
}
