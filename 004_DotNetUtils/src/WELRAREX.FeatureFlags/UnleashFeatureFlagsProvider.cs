// Stand-in for the feature-flag service (Unleash): there is no flag server here, so every flag reads off.
namespace WELRAREX.FeatureFlags
{
    public static class UnleashFeatureFlagsProvider
    {
        public static bool IsEnabled(string flagName, FeatureFlagsContext context) => false;
    }
}
