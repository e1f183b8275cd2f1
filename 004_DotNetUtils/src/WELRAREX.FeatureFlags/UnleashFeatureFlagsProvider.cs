// Stand-in for the feature-flag service (Unleash): there is no flag server here, so every flag reads off.
namespace WELRAREX.FeatureFlags
{
    public static class UnleashFeatureFlagsProvider
    {
        public static bool IsEnabled(string flagName, FeatureFlagsContext context) => false;

        /// <summary>Reads a flag only from the cache; nothing is cached here, so it is never found.</summary>
        public static bool TryGetCachedEnabled(string flagName, FeatureFlagsContext context, out bool enabled)
        {
            enabled = false;
            return false;
        }

        /// <summary>The add-in hands its app context at start; with no flag server there is nothing to set up.</summary>
        public static void Initialize(object appContext)
        {
        }

        /// <summary>Drops cached flag values (sign-in changed); nothing is cached here.</summary>
        public static void InvalidateInstance()
        {
        }

        /// <summary>Fetches the named flags into the cache; with no flag server nothing is fetched, so nothing becomes cached.</summary>
        public static System.Threading.Tasks.Task PrefetchAsync(System.Collections.Generic.IEnumerable<string> flagNames, FeatureFlagsContext context, System.Threading.CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
