/*
 * Wraps Excel interop calls for a workbook-splitting session. CloseActiveWorkbook must be called
 * first, because it captures the running Excel application in _app, which OpenWorkbook then uses.
 * Closing calls run GCHelper cleanup afterwards.
 */
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using AddinInterfaces.Interfaces;
using Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers
{
    public class ExcelSplitWorkbookSession : ISplitWorkbookSession
    {
        Microsoft.Office.Interop.Excel.Application _app;

        public void CloseActiveWorkbook(ICallContext context)
        {
            // Captures the application before the document is closed, while the context still
            // refers to it.
            _app = context.RunningApp.App.AsExcelApp();
            context.RunningApp.Document.AsWorkbook().CloseAndClean();
            GCHelper.CleanUp();
        }

        public object OpenWorkbook(string path)
        {
            return _app.Workbooks.Open(path);
        }

        public void TryRefreshAll(object workbook)
        {
            workbook.AsWorkbook().TryRefreshAll();
        }

        public void SaveCopyAs(object workbook, string path)
        {
            ((Workbook)workbook.AsWorkbook()).SaveCopyAs(path);
        }

        public void CloseAndClean(object workbook)
        {
            workbook.AsWorkbook().CloseAndClean();
            GCHelper.CleanUp();
        }
    }
}
