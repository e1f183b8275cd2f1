/*
 * Exports the latest performance summary for the call context as a JSON file in the user's
 * download folder, then opens that file. The summary comes from Ctrl.PerformanceManager, is
 * serialized through JsonUtils and is written under a timestamped name. If there is no summary or
 * no download folder, the click ends without output, and any exception along the way is only
 * logged.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using AddinMenu.MenuHandlers.Options;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.Json;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Options
{
    /// <summary>
    /// Get last perfromance summary
    /// </summary>
    [MenuHandler(Names = new[] { "performance_summary_ribbon" })]
    public class PerformanceSummary : MenuHandlerBase
    {
        private const string LastPerformanceSummaryPrefixFileName = "addin-refresh-performance";

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info(nameof(PerformanceSummary));
            try
            {
                var summary = Ctrl.PerformanceManager.GetLastSummary(context);
                if (summary != null)
                {
                    string summaryText = JsonUtils.Serialize(summary, true, true, true);
                    string directoryPath = DirectoryUtils.GetUserDownloadFolder();
                    if (Directory.Exists(directoryPath))
                    {
                        // The name is the prefix, a hyphen, then the UTC time as year, month, day,
                        // hour, minute and second joined by hyphens, then ".json". Because the
                        // time has one-second resolution, two exports in the same second get the
                        // same name.
                        string fileName = $"{LastPerformanceSummaryPrefixFileName}-{DateTime.UtcNow:yyyy-MM-dd-HH-mm-ss}.json";
                        string fullPath = Path.Combine(directoryPath, fileName);
                        // WriteAllText replaces an existing file of the same name, so an export
                        // made in the same second overwrites the earlier one.
                        File.WriteAllText(fullPath, summaryText);

                        // open the file in the default viewer
                        Process.Start(fullPath);
                    }
                }
            }
            catch (Exception ex) { ExceptionUtils.LogExceptionError(ex, nameof(PerformanceSummary)); }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("PerformanceSummaryButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            return true;
        }

        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }

    }
}
