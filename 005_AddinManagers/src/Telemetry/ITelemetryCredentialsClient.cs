/*
 * Contract for fetching telemetry credentials asynchronously, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AddinManagers.Telemetry
{
    public interface ITelemetryCredentialsClient
    {
        Task<CredentialsResult> GetCredentialsAsync(CancellationToken ct);
    }
}
