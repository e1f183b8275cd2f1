using System;
using System.Collections.Concurrent;

namespace TelteBex
{
    /// <summary>
    /// The Office.js organisation notice is shown once per file in a session.
    /// </summary>
    internal sealed class OfficeJsOrgNoticeTracker
    {
        private readonly ConcurrentDictionary<string, bool> _shown =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>True the first time for a file, false after.</summary>
        public bool ShouldShowFor(string fileName) =>
            !string.IsNullOrEmpty(fileName) && _shown.TryAdd(fileName, true);
    }

    /// <summary>
    /// At most one Office.js migration invite in flight per file.
    /// </summary>
    internal sealed class JsMigrationInviteTracker
    {
        private readonly ConcurrentDictionary<string, bool> _inFlight =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Takes the file's slot; false while an invite for it is running.</summary>
        public bool TryBegin(string fileName) =>
            !string.IsNullOrEmpty(fileName) && _inFlight.TryAdd(fileName, true);

        public void Release(string fileName)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                _inFlight.TryRemove(fileName, out _);
            }
        }
    }
}
