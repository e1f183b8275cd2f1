/*
 * Holds the name prefix that refresh trigger names start with.
 */
namespace AddinInterfaces.Models
{
    public static class RefreshTriggerNames
    {
        public static string TriggerRefreshPrefix = "DR_REFRESH_TRG_";
    }
}
