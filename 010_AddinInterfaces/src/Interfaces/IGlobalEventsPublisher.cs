/*
 * Declares the raising side of the add-in's global events: login, file lifecycle, refresh,
 * filters, drill-down, sheets and settings. Most members take the ICallContext of the triggering
 * call and return void; RaiseNewSheetEvent is the one member that returns a Task.
 */
using System.Threading.Tasks;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Refresh;
using SyncInterfaces.Models;

namespace AddinInterfaces.Interfaces
{
    public interface IGlobalEventsPublisher
    {
        /// <summary>
        /// Its parameters match the FileBeforeSubmit delegate.
        /// </summary>
        void RaiseFileBeforeSubmit(ICallContext context, TagConfs tagConfs, TagsValues newTagValues, CycleValues scenarioCycleValues);
        /// <summary>
        /// The two login raises carry no call context, like the LoginStatusChanged delegate.
        /// </summary>
        void RaiseLoginStatusChanged(bool isLogged);
        void RaiseAfterLoginStatusChanged(bool isLogged);
        void RaiseFileConnectionChanged(ICallContext context, bool isConnected);
        void RaiseElectronGraphicWindowStateChanged(bool prevState, bool newState);
        void RaiseFileBeforeSave(ICallContext context);
        void RaiseFileAfterSave(ICallContext context);
        void RaiseFileBeforeLoad(ICallContext context);
        void RaiseFileAfterLoad(ICallContext context);
        void RaiseFileSaveAs(ICallContext context, string prevFileName);
        void RaiseWorksheetSelectionChange(ICallContext context);
        /// <summary>
        /// The before, after and ended refresh raises all take uiTriggered, which matches the
        /// RefreshDelegate parameters.
        /// </summary>
        void RaiseBeforeRefresh(ICallContext context, bool uiTriggered);
        void RaiseAfterRefresh(ICallContext context, bool uiTriggered);
        void RaiseRefreshEnded(ICallContext context, bool uiTriggered);
        void RaiseBeforeFilterApply(ICallContext context);
        void RaiseAfterFilterApply(ICallContext context);
        void RaiseAfterUpload(ICallContext context);
        void RaiseFileAfterLoadDocument(ICallContext context, bool success);
        /// <summary>
        /// Identified by a document path rather than a call context.
        /// </summary>
        void RaiseAfterDrillDownFavoritesChanged(string documentPath, FavoriteDrillDowns favorites);
        void RaiseFileBeforeDrillDown(ICallContext context);
        void RaiseFileAfterDrillDown(ICallContext context);
        void RaiseFileAfterOpen(ICallContext context);
        void RaiseFileRefreshTrigger(ICallContext context, string name);
        void RaiseFileAfterPeriodChanged(ICallContext context);
        /// <summary>
        /// Carries its details in a ShouldRefreshChangedEventArgs object rather than in separate
        /// parameters.
        /// </summary>
        void RaiseFileShouldRefreshChanged(ICallContext context, ShouldRefreshChangedEventArgs refreshEventArgs);
        void RaiseGetDocumentV2TaskEvent(ICallContext context);
        /// <summary>
        /// Returns a Task so callers can await the handling; it also takes isEmptySheet.
        /// </summary>
        Task RaiseNewSheetEvent(ICallContext context, string sheetName, bool isEmptySheet);
        void RaiseSettingsChanged(ICallContext context);
        void RaiseBeforeWorkbookClose(ICallContext context);
    }
}
