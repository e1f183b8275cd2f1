// Second copies from ExcelAddinManager.RefreshTable.cs, kept out of the build (Compile Remove in the project file): the first commit's
// forms of members that another form, or nothing, replaced. Each block says where the built form stands.
using AddinInterfaces.Draw;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using AddinManagers;
using AddinManagers.Notifications;
using ExcelExtensions;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DotNetUtils.Interfaces;

namespace TelteBex
{
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {
        // another form of DriveOpenHandlingForReopenedWorkbook; the one built is in ExcelAddinManager.cs
        private async Task DriveOpenHandlingForReopenedWorkbook(string localPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(localPath)) return;
                // Replay needs the concrete ExcelEvents. With any other event source, the method
                // returns quietly.
                if (_events is not ExcelEvents excelEvents) return;
                if (_openReplayedByPath.ContainsKey(localPath))
                {
                    LogHelper.Warn("DriveOpenHandlingForReopenedWorkbook -> already replayed open handling for this file and the switch fired again; the downloaded version is still not Windows-compatible. Not replaying, to avoid a switch loop");
                    return;
                }

                var workbook = TryFindOpenWorkbook(localPath);
                if (workbook == null)
                {
                    LogHelper.Warn("DriveOpenHandlingForReopenedWorkbook -> reopened workbook not present yet; open handling not driven");
                    return;
                }

                // If widgets are already registered for this path, the open handling has already
                // run, and replaying it would load the widgets twice.
                if (ControlObjects.WP.Widgets.For(localPath).Count > 0)
                {
                    LogHelper.Info("DriveOpenHandlingForReopenedWorkbook -> registry already populated; nothing to drive");
                    return;
                }

                // The path is marked before the await, so a second switch that fires while the
                // open handling is still running sees the mark and returns early. Each file is
                // replayed at most once.
                _openReplayedByPath[localPath] = true;
                await excelEvents.DriveWorkbookOpen(workbook, "os-switch-reopen");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failed replay never reaches the caller.
                ExceptionUtils.LogExceptionError(ex, "DriveOpenHandlingForReopenedWorkbook");
            }
        }
    }
}
