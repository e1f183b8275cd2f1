using System.Net;
using System.Threading;
using AddinInterfaces.Models;

namespace WELRAREX.Syncers
{
    /// <summary>
    /// A document upload that is sent again when it could not reach the server or the server failed
    /// (no status or 5xx); a refusal (4xx) is not repeated.
    /// </summary>
    public class DrDocumentSyncerWithRetry : DRDocumentSyncer
    {
        private const int Attempts = 3;
        private readonly AddinLocalConfiguration _config;

        public DrDocumentSyncerWithRetry(AddinLocalConfiguration config)
        {
            _config = config;
        }

        public override bool Sync()
        {
            for (var attempt = 1; ; attempt++)
            {
                if (base.Sync()) return true;
                var code = (int) LastHttpStatusCode;
                if (attempt >= Attempts || (code > 0 && code < 500) || Cts.IsCancellationRequested) return false;
                Thread.Sleep(1000 * attempt);
            }
        }
    }
}
