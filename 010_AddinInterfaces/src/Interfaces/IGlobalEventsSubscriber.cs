/*
 * Events any component can subscribe to for add-in-wide happenings: login status, file connection,
 * loading, opening, saving, submit and upload, drill-downs, filters, refreshes, new sheets, period
 * and settings changes, and workbook close. Several use Action<ICallContext>, so their handlers
 * receive only the call context; the others use named delegate types.
 */
using System;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Refresh;

namespace AddinInterfaces.Interfaces
{
    public interface IGlobalEventsSubscriber
    {
        event LoginStatusChanged LoginStatusChanged;
        /// <summary>
        /// Has the same delegate type as LoginStatusChanged, so one handler method can be attached
        /// to both.
        /// </summary>
        event LoginStatusChanged AfterLoginStatusChanged;
        event FileConnectionChanged AfterFileConnectionChanged;
        event ElectronGraphicWindowStateChanged ElectronGraphicWindowStateChanged;
        event FileSavedAs FileSavedAs;
        event WorksheetSelectionChange WorksheetSelectionChange;
        /// <summary>
        /// RefreshBefore, RefreshAfter and RefreshEnded share RefreshDelegate, so a single handler
        /// can be attached to all three.
        /// </summary>
        event RefreshDelegate RefreshBefore;
        event RefreshDelegate RefreshAfter;
        event RefreshDelegate RefreshEnded;
        event FileBeforeLoad FileBeforeLoad;
        event FileAfterLoad FileAfterLoad;
        event FileBeforeSave FileBeforeSave;
        event Action<ICallContext> FileAfterSave;
        event BeforeFilterApply BeforeFilterApply;
        event AfterFilterApply AfterFilterApply;
        event FileBeforeSubmit FileBeforeSubmit;
        event FileAfterUpload FileAfterUpload;
        event FileAfterLoadDocument FileAfterLoadDocument;
        event Action<string, FavoriteDrillDowns> FileAfterDrillDownFavoriteChanged;
        event FileBeforeDrillDown FileBeforeDrillDown;
        event FileAfterDrillDown FileAfterDrillDown;
        event FileAfterOpen FileAfterOpen;
        event NewSheetAdded NewSheetAdded;
        event NewSheetAdded NewSheetWithDataAdded;
        event FileRefreshTriggerChanged FileRefreshTriggerChanged;
        event Action<ICallContext> FileAfterPeriodChanged;
        event Action<ICallContext, ShouldRefreshChangedEventArgs> FileShouldRefreshChanged;
        event Action<ICallContext> SettingsChanged;
        event Action<ICallContext> BeforeWorkbookClose;
        event Action<ICallContext> OnGetDocumentV2Task;
    }
}
