using AddinInterfaces.Interfaces;

namespace TelteBex
{
    public partial class ExcelEvents
    {
        /// <summary>
        /// Attaches the handlers to Excel's application events, starts the closed-workbook monitor
        /// and then claims the workbooks that were already open when the add-in loaded.
        /// </summary>
        public void Init()
        {
            Application.WorkbookOpen += App_WorkbookOpen;
            Application.WorkbookBeforeSave += App_WorkbookBeforeSave;
            Application.WorkbookAfterSave += App_WorkbookAfterSave;
            Application.SheetActivate += Application_SheetActivate;
            Application.SheetChange += Application_SheetChange;
            Application.SheetSelectionChange += RibbonController_SheetSelectionChange;
            Application.SheetBeforeDelete += ApplicationOnSheetBeforeDelete;

            _wbClosedMonitor = new WorkbookClosedMonitor(Application, ControlObjects.NameRangesManager);
            _wbClosedMonitor.WorkbookClosed += _wbClosedMonitor_WorkbookClosed;

            // Posted, so the workbooks already open are claimed once the add-in manager has
            // finished its own Init (this runs early in it, before the data managers exist).
            ControlObjects.UI.SynchronizationContext.Post(_ => BootstrapAlreadyOpenWorkbooks(), null);
        }
    }
}
