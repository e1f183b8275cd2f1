namespace TelteBex
{
    /// <summary>
    /// What the desktop app's reply to the Office.js migration invite means: switch now, switch
    /// later, or invite unavailable (the app could not show it); no reply means the user never
    /// answered before the wait ended.
    /// </summary>
    public static class JsMigrationInvitePolicy
    {
        public const string SwitchNow = "jsMigrationSwitchNow";
        public const string SwitchLater = "jsMigrationSwitchLater";
        public const string Unavailable = "jsMigrationInviteUnavailable";

        public static bool WentUnanswered(string replyCommand) => string.IsNullOrEmpty(replyCommand);

        /// <summary>The user answered, so the invite was on screen.</summary>
        public static bool WasDisplayed(string replyCommand) => replyCommand == SwitchNow || replyCommand == SwitchLater;

        /// <summary>The analytics event of the user's answer; null when there was none.</summary>
        public static string AnalyticsEventFor(string replyCommand)
        {
            switch (replyCommand)
            {
                case SwitchNow:
                    return "com_js_migration_invite_switch_now";
                case SwitchLater:
                    return "com_js_migration_invite_switch_later";
                default:
                    return null;
            }
        }

        public static bool OpensInstallGuide(string replyCommand) => replyCommand == SwitchNow;
    }
}
