using System;
using AddinInterfaces.Interfaces;
using Microsoft.Office.Interop.Excel;

namespace TelteBex
{
    internal sealed partial class WorkbookClosedMonitor
    {
        private readonly INameRangesManager _NameRangesManager;

        /// <summary>
        /// Watches the application's workbook events; a close is reported once it went through
        /// (see the handlers), and each closing workbook's name cache is dropped.
        /// </summary>
        public WorkbookClosedMonitor(Application application, INameRangesManager nameRangesManager)
        {
            _application = application ?? throw new ArgumentNullException(nameof(application));
            _NameRangesManager = nameRangesManager;

            _application.WorkbookBeforeClose += Application_WorkbookBeforeClose;
            _application.WorkbookBeforeClose += ClearNameCacheBeforeClose;
            _application.WorkbookActivate += Application_WorkbookActivate;
            _application.WorkbookDeactivate += Application_WorkbookDeactivate;
        }

        public void Dispose()
        {
            _application.WorkbookBeforeClose -= Application_WorkbookBeforeClose;
            _application.WorkbookBeforeClose -= ClearNameCacheBeforeClose;
            _application.WorkbookActivate -= Application_WorkbookActivate;
            _application.WorkbookDeactivate -= Application_WorkbookDeactivate;
        }
    }
}
