/*
 * Severity levels for telemetry traces, ordered from Verbose up to Error.
 */
namespace AddinManagers.Telemetry
{
    public enum TelemetrySeverity
    {
        Verbose,
        Information,
        Warning,
        Error
    }
}
