/*
 * Holds what a telemetry service needs to connect: collector endpoint, API key, service name and
 * environment name. Values are fixed at construction and exposed read-only.
 */
namespace AddinManagers.Telemetry
{
    public sealed class TelemetrySettings
    {
        /// <summary>
        /// The collector's address, from the add-in's "TelemetryEndpoint" app setting; this machine when unset.
        /// </summary>
        public static readonly string DefaultEndpoint =
            System.Configuration.ConfigurationManager.AppSettings["TelemetryEndpoint"] ?? "http://localhost:4318";

        public string Endpoint { get; }
        public string ApiKey { get; }
        public string ServiceName { get; }
        public string EnvName { get; }

        /// <summary>
        /// Arguments are stored as given, with no null or blank checks. TelemetryCredentialsClient
        /// supplies a non-blank API key.
        /// </summary>
        public TelemetrySettings(string endpoint, string apiKey, string serviceName, string envName)
        {
            Endpoint = endpoint;
            ApiKey = apiKey;
            ServiceName = serviceName;
            EnvName = envName;
        }

        // apiKey redacted.
        public override string ToString()
        {
            return "TelemetrySettings{ Endpoint=" + Endpoint
                + ", ServiceName=" + ServiceName
                + ", EnvName=" + EnvName
                + ", ApiKey=*** }";
        }
    }
}
