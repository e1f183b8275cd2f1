/*
 * Decides whether an Excel workbook sits in a cloud-synced location by trying three checks in
 * order: a connected shared workspace, an http or https FullName, and a local path containing a
 * known sync-provider folder segment. The first check that holds answers true, and any exception
 * that escapes the checks is logged and answered as synced.
 */
using System;
using System.IO;
using DotNetUtils;

namespace TelteBex.AgentChannels
{
    /// <summary>
    /// Detects whether a workbook is cloud-synced (Microsoft 365 SharePoint/OneDrive shared
    /// workspace, Dropbox, Box, iCloud, Google Drive).
    ///
    /// Fail-closed on error: an uncertain answer is treated as synced.
    /// </summary>
    public static class SyncedWorkbookGate
    {
        public static bool IsSynced(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            // A null workbook counts as not synced and never reaches the fail-closed catch.
            if (wb == null)
            {
                return false;
            }

            try
            {
                if (IsSharedWorkspaceConnected(wb))
                {
                    return true;
                }

                string fullName = wb.FullName;
                if (string.IsNullOrWhiteSpace(fullName))
                {
                    return false;
                }

                // A URL FullName leaves no local disk path to inspect, so it counts as synced.
                if (LooksLikeHttpUrl(fullName))
                {
                    return true;
                }

                return PathLooksSynced(fullName);
            }
            catch (Exception ex)
            {
                LogHelper.Warn(
                    $"{nameof(SyncedWorkbookGate)}.{nameof(IsSynced)} threw for '{wb?.Name}': {ex.Message}; treating as synced (fail-closed)");
                return true;
            }
        }

        /// <summary>
        /// Errors reading SharedWorkspace become false here, so the URL and path checks still
        /// decide instead of the whole call failing closed.
        /// </summary>
        private static bool IsSharedWorkspaceConnected(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            try
            {
                return wb.SharedWorkspace != null && wb.SharedWorkspace.Connected;
            }
            catch
            {
                return false;
            }
        }

        private static bool LooksLikeHttpUrl(string fullName)
        {
            return fullName.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   fullName.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        private static bool PathLooksSynced(string fullName)
        {
            string normalized;
            try
            {
                // Resolves relative names to absolute paths; if that throws, the raw name is
                // matched instead.
                normalized = Path.GetFullPath(fullName);
            }
            catch
            {
                normalized = fullName;
            }

            // Unifies separators so that C:/Users/a/Dropbox/b.xlsx becomes
            // C:\Users\a\Dropbox\b.xlsx and hits \Dropbox.
            normalized = normalized.Replace('/', '\\');

            // Match the provider folder segment anywhere in the path, case-insensitively.
            string[] markers = new[]
            {
                @"\OneDrive",
                @"\OneDrive - ",
                @"\Dropbox",
                @"\Box",
                @"\iCloudDrive",
                @"\Google Drive",
                @"\GoogleDrive",
                @"\SharePoint - ",
                @"\My Drive",
            };

            foreach (string marker in markers)
            {
                // This is a substring search, so a marker also matches any longer segment it
                // begins, and the first hit returns.
                if (normalized.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
