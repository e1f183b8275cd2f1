/*
 * Menu handler for the connect-file download command: it runs the inherited connect step and, only
 * when that step reports success, raises the file-connection-changed event before returning that
 * same result.
 */
using System;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinAPI;
using AddinInterfaces.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
namespace AddinExcelMenu.MenuHandlers
{
    [MenuHandler(Names = new string[] { "download_os_connect_file" })] public class ConnectFileForDownload : AddinMenu.MenuHandlers.ConnectFile
    {
        public async Task<bool> ConnectFileBeforeDownload(ICallContext context, AnalyticsData analytics)
        {
            bool noException = await ConnectFile(context, analytics);
            if (noException)
                Ctrl.GlobalEventsPublisher.RaiseFileConnectionChanged(context, true);
            return noException;
        }
    }
}
