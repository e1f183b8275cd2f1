/*
 * Drives a ribbon control that reports the scan progress of table templates. The icon, label,
 * tooltip and visibility all come from the least advanced scanning entry, and a click opens a scan
 * progress modal that lists every scanning table. All reads go through ScanningStatuses, so
 * turning off the scan-indication feature flag shuts down every path at once. Each override
 * catches and logs its own exceptions and falls back to null, empty text, false or a completed
 * task.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinMenu.Properties;
using AddinUI;
using DotNetUtils;
using ExcelExtensions;
using ExcelExtensions.FeatureFlags;
using System;
using System.Linq;

namespace AddinMenu.MenuHandlers
{
    [MenuHandler(Names = new string[] { "scan_status_ribbon" })]
    public class ScanStatus : MenuHandlerBase
    {
        // Runs synchronously and returns an already completed task in every path, including after
        // a logged exception.
        public override System.Threading.Tasks.Task Do(ICallContext context)
        {
            try
            {
                TableTemplatesStatuses scanningStatuses = ScanningStatuses();
                // The null-conditional gives null when the feature is off or no statuses exist,
                // and the empty check below treats that like an empty list.
                var scanning = scanningStatuses?.Scanning.ToList();
                if (scanning.IsNullOrEmpty())
                {
                    LogHelper.Debug("[ScanStatus] click ignored: feature off or nothing scanning");
                    return System.Threading.Tasks.Task.CompletedTask;
                }

                // Do() also refuses to open for a role the modal is hidden from.
                if (IsHiddenByRole())
                {
                    LogHelper.Debug("[ScanStatus] click ignored: the role may not open the dialog");
                    return System.Threading.Tasks.Task.CompletedTask;
                }

                // Lowest progress comes first, with ties ordered by template key ordinally; for
                // example, progresses 40 for "b", 40 for "a" and 10 for "c" give c, a, b.
                var sortedTables = scanning
                    .OrderBy(entry => entry.Value.ScanProgress)
                    .ThenBy(entry => entry.Key, System.StringComparer.Ordinal)
                    .Select(entry => new ScanProgressTable
                    {
                        Id = entry.Key,
                        Name = entry.Value.Name,
                        Progress = entry.Value.ScanProgress.Value
                    })
                    .ToList();

                // Each opening gets a fresh GUID as the model id, and the details link points at
                // the first, least advanced table.
                var model = new ScanProgressModel(System.Guid.NewGuid().ToString())
                {
                    Tables = sortedTables,
                    ViewDetailsUrl = ViewDetailsUrl(sortedTables[0].Id)
                };

                LogHelper.Info($"[ScanStatus] opening scan progress: tables={model.Tables.Count}");

                // Analytics are recorded before the modal is opened.
                TrackOpened(context, sortedTables);

                Ctrl.ExternalAppAPI.OpenScanProgress(model);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "Do->ScanStatus");
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }

        // Reports the modal opening with the lowest progress and the table count, so tables must
        // not be empty because the first entry is read.
        private void TrackOpened(ICallContext context, System.Collections.Generic.List<ScanProgressTable> tables)
        {
            if (!ScanProgressAnalyticsFeatureFlags.IsEnabled)
            {
                return;
            }
            // The event is passed as a lambda so it is built only inside TrySend, which also
            // receives its own log tag.
            AddinAPI.Analytics.ScanProgressAnalytics.TrySend(
                Ctrl.API,
                () => AddinAPI.Analytics.ScanProgressAnalytics.ModalOpened(
                    context, "scan_progress", tables[0].Progress, tables.Count),
                System.Threading.CancellationToken.None,
                "TrackOpened->ScanStatus");
        }

        /// <summary>
        /// Where "View details" should go: the scan monitor page of the template,
        /// or null when no host is configured.
        /// </summary>
        private string ViewDetailsUrl(string templateId)
        {
            // A missing link anywhere in the chain gives a null host and so a null URL.
            string host = AddinManager?.AppContext?.ConfigSettings?.Host;
            return host.IsNullOrWhiteSpace()
                ? null
                : AddinInterfaces.Models.ScanMonitorUrls.ScanMonitor(AddinInterfaces.Models.ScanMonitorUrls.WebClientRootFor(host), templateId);
        }

        private static bool IsFeatureEnabled => ScanIndicationFeatureFlags.IsScanInProgressIndicationEnabled;

        // Returns null when the scan-indication flag is off, so every caller treats a disabled
        // feature as nothing scanning.
        private TableTemplatesStatuses ScanningStatuses()
        {
            if (!IsFeatureEnabled)
            {
                return null;
            }

            return AddinManager?.TableTemplatesStatuses;
        }

        private TableTemplateStatus LowestScanning()
        {
            var statuses = ScanningStatuses();
            if (statuses == null)
            {
                return null;
            }

            // The statuses object already supplies the least advanced entry, and only its value is
            // returned.
            var lowest = statuses.LowestScanning;
            return lowest?.Value;
        }

        public override System.Drawing.Bitmap GetBitmap(ICallContext context)
        {
            try
            {
                // No icon is returned unless some table is scanning.
                if (LowestScanning() == null)
                {
                    return null;
                }

                return Resources.ScanInProgress_32x32;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "GetBitmap->ScanStatus");
            }

            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            try
            {
                var lowest = LowestScanning();
                if (lowest == null)
                {
                    return "";
                }

                // The localized format string receives the lowest table's progress as its first
                // argument.
                return string.Format(Ctrl.RM.GetString("DataIsScanning"), lowest.ScanProgress);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "GetLabel->ScanStatus");
            }

            return "";
        }

        public override string GetToolTip(ICallContext context)
        {
            try
            {
                var lowest = LowestScanning();
                if (lowest == null)
                {
                    return "";
                }

                // Joins the localized tooltip text and the table name with a space and limits the
                // result to 75 characters.
                return $"{Ctrl.RM.GetString("DataIsScanningTooltip")} {lowest.Name}".CutStringAndTrimIfNeeded(75);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "GetToolTip->ScanStatus");
            }

            return "";
        }

        /// <summary>
        /// Hidden for the Viewer and Collaborator roles.
        /// </summary>
        private bool IsHiddenByRole() => IsViewerRole() || IsCollaboratorRole();

        public override bool IsEnabled(ICallContext context)
        {
            try
            {
                // Unlike IsVisible, this does not require a scan in progress; it needs only the
                // flag on, an allowed role, and a versioned file that is not loading.
                return IsFeatureEnabled && !IsHiddenByRole() && IsCurrentFileVersionedAndNotLoading(context);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "IsEnabled->ScanStatus");
            }

            return false;
        }

        public override bool IsVisible(ICallContext context)
        {
            try
            {
                // The control shows only while at least one table is scanning, for an allowed
                // role, on a versioned file that is not loading.
                return LowestScanning() != null && !IsHiddenByRole() && IsCurrentFileVersionedAndNotLoading(context);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "IsVisible->ScanStatus");
            }

            return false;
        }
    }
}
