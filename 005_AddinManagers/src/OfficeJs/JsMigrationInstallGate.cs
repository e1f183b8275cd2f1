using System;
using System.Collections.Generic;
using DotNetUtils;

namespace AddinManagers.OfficeJs
{
    // The gate that decides whether the Office JS migration popup appears, based on the
    // entries the Office JS cache scan found.
    public static class JsMigrationInstallGate
    {
        /// <summary>
        /// True when no entry was found.
        /// </summary>
        public static bool ShouldInvite(int installedEntryCount)
        {
            // Any found entry, trusted or not, withholds the invite.
            return installedEntryCount == 0;
        }

        /// <summary>
        /// Runs the scan and decides. Invites when there is no scan, when the scan finds
        /// nothing, or when the scan throws; withholds the invite when entries were found.
        /// </summary>
        public static bool ShouldInviteAfterScan(Func<IReadOnlyList<OfficeJsCacheEntry>> scan)
        {
            // A missing scan counts as nothing found, so the invite is shown.
            if (scan == null)
            {
                return true;
            }

            try
            {
                var entries = scan();
                // A null result counts as zero entries and leads to an invite.
                int count = entries?.Count ?? 0;
                if (ShouldInvite(count))
                {
                    return true;
                }

                LogHelper.Info(string.Format(
                    "{0} - not inviting; {1} Office JS cache entries, allStale={2}",
                    nameof(JsMigrationInstallGate), count, !OfficeJsCacheScanner.HasActiveInstall(entries)));
                return false;
            }
            catch (Exception ex)
            {
                // Detection failed: log at debug level and invite anyway.
                ExceptionUtils.LogExceptionDebug(ex, nameof(JsMigrationInstallGate)
                    + " - install detection incomplete; inviting anyway", shouldRethrow: false);
                // Includes the incomplete-scan exception, so reaching the directory cap still
                // shows the invite.
                return true;
            }
        }
    }
}
