/*
 * Detects when a workbook has really closed by pairing a before-close record with a later activate
 * or deactivate callback, then raises WorkbookClosed with that workbook's full name. The
 * before-close handler stores the name and the current workbook count in _pendingRequests. The
 * activate handler raises the event only when the count has dropped since then, and clears the
 * record either way. The deactivate handler covers a single remaining workbook, which no other
 * workbook will follow by activating.
 */
using DotNetUtils;
using Microsoft.Office.Interop.Excel;
using System;

namespace TelteBex
{
    /// <summary>
    /// Class to monitors Close and Activate Workbook events for purpose of raising a <see cref="WorkbookClosed"/> event for the last to-be-closed Workbook.
    /// </summary>
    internal sealed partial class WorkbookClosedMonitor : IDisposable
    {
        private readonly Application _application;

        private CloseRequestInfo _pendingRequests = null;


        /// <summary>
        /// Inform of a Workbook instance that Excel disposed of.
        /// </summary>
        public event Action<string> WorkbookClosed;



        private void Application_WorkbookDeactivate(Workbook wb)
        {
            if (_application.Workbooks.Count == 1)
            {
                // clear the workbook flag because the last workbook was closed
                _pendingRequests = null;
                RaiseWorkbookClosed(wb.FullName);
            }
        }

        private void RaiseWorkbookClosed(string workbookFullName)
        {
            this.WorkbookClosed?.Invoke(workbookFullName);
        }

        private void Application_WorkbookBeforeClose(Microsoft.Office.Interop.Excel.Workbook wb, ref bool cancel)
        {
            if (!cancel)
            {
                try
                {
                    // The count is taken before the close happens, so a later activation that sees
                    // fewer workbooks confirms the close went through. If the close does not
                    // happen, the count is unchanged and nothing is raised.
                    _pendingRequests = new CloseRequestInfo(wb.FullName, _application.Workbooks.Count);
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, nameof(Application_WorkbookBeforeClose));
                }
            }
        }


        private void Application_WorkbookActivate(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            // For example, with three workbooks open the record holds 3. After the close, the next
            // workbook activates with Count 2, and since 2 < 3 the recorded name is reported.
            if (_pendingRequests != null && _application.Workbooks.Count < _pendingRequests.WorkbookCount)
            {
                string workbookFullName = _pendingRequests.WorkbookFullName;
                _pendingRequests = null;

                RaiseWorkbookClosed(workbookFullName);
                return;
            }

            // Any other activation discards the record, so a stale request cannot fire on a later,
            // unrelated drop in the count.
            _pendingRequests = null;
        }

        private void ClearNameCacheBeforeClose(Workbook wb, ref bool cancel)
        {
            _NameRangesManager.ClearNameCache(wb);
        }

        private class CloseRequestInfo
        {
            public CloseRequestInfo(string name, int count)
            {
                this.WorkbookFullName = name;
                this.WorkbookCount = count;
            }

            public string WorkbookFullName { get; set; }
            public int WorkbookCount { get; set; }
        }
    }
}
