namespace WELRAREX.FeatureFlags
{
    /// <summary>
    /// Whom a feature flag is asked for: the organisation, the user and the environment.
    /// </summary>
    public class FeatureFlagsContext
    {
        public FeatureFlagsContext(int organizationId, int userId, string environment)
        {
            OrganizationId = organizationId;
            UserId = userId;
            Environment = environment;
        }

        public int OrganizationId { get; }
        public int UserId { get; }
        public string Environment { get; }
    }
}
