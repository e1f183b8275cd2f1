/*
 * Builds the fixed ten-entry identity attribute list that the telemetry service uses both as its
 * SDK resource and as the resource block of every hand-built log payload.
 */
using System.Collections.Generic;

namespace AddinManagers.Telemetry
{
    /// <summary>
    /// Builds the OTel resource attribute set.
    /// Returns a list rather than ResourceBuilder so callers can compose with the SDK.
    /// </summary>
    public static class TelemetryAttributes
    {
        /// <summary>
        /// Null inputs become empty strings, so all ten keys are always present. Only serviceName
        /// gets a fallback, and only for null, empty or whitespace input: it then becomes
        /// "com-addin". application_platform is always "PC".
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, object>> Build(
            string serviceName,
            string serviceVersion,
            string deviceId,
            string userId,
            string userEmail,
            string orgId,
            string orgName,
            string orgDomain,
            string environment)
        {
            // Entries keep this order, and payload builders write the resource attributes in the
            // order they iterate.
            return new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("service.name", string.IsNullOrWhiteSpace(serviceName) ? "com-addin" : serviceName),
                new KeyValuePair<string, object>("service.version", serviceVersion ?? ""),
                new KeyValuePair<string, object>("device_id", deviceId ?? ""),
                new KeyValuePair<string, object>("user_id", userId ?? ""),
                new KeyValuePair<string, object>("user_email", userEmail ?? ""),
                new KeyValuePair<string, object>("organization_id", orgId ?? ""),
                new KeyValuePair<string, object>("organization_name", orgName ?? ""),
                new KeyValuePair<string, object>("organization_domain", orgDomain ?? ""),
                new KeyValuePair<string, object>("deployment.environment", environment ?? ""),
                new KeyValuePair<string, object>("application_platform", "PC"),
            };
        }
    }
}
