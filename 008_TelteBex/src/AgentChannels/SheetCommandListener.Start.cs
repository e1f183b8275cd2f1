using System;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace TelteBex.AgentChannels
{
    public partial class SheetCommandListener
    {
        /// <summary>
        /// Attaches to Excel's workbook and sheet events, takes in the workbooks already open and
        /// starts the poll that scans the control sheets every PollIntervalMs.
        /// </summary>
        public void Start()
        {
            if (_started)
            {
                return;
            }

            _started = true;
            _app.WorkbookOpen += OnWorkbookOpen;
            _app.WorkbookActivate += OnWorkbookActivate;
            _app.WorkbookBeforeClose += OnWorkbookBeforeClose;
            _app.SheetChange += OnSheetChange;

            foreach (Excel.Workbook wb in _app.Workbooks)
            {
                OnWorkbookOpen(wb);
            }

            _pollTimer = new System.Timers.Timer(PollIntervalMs) { AutoReset = true };
            _pollTimer.Elapsed += OnPollTick;
            _pollTimer.Start();
        }

        /// <summary>
        /// Stops the poll, detaches from Excel and cancels the commands still running.
        /// </summary>
        public void Stop()
        {
            if (!_started)
            {
                return;
            }

            _started = false;
            var timer = _pollTimer;
            _pollTimer = null;
            if (timer != null)
            {
                timer.Elapsed -= OnPollTick;
                timer.Stop();
                timer.Dispose();
            }

            _app.WorkbookOpen -= OnWorkbookOpen;
            _app.WorkbookActivate -= OnWorkbookActivate;
            _app.WorkbookBeforeClose -= OnWorkbookBeforeClose;
            _app.SheetChange -= OnSheetChange;

            lock (_claimedLock)
            {
                foreach (var cts in _inflightCts.Values.ToList())
                {
                    try { cts.Cancel(); } catch (ObjectDisposedException) { }
                }
            }
        }
    }
}
