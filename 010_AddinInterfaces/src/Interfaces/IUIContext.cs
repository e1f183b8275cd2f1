/*
 * BeginOperation and EndOperation bracket a long operation, and BeginOperation takes options for
 * the wait cursor, a cancel button, the cancellation source, the dialog text and screen updating.
 * StartMessageFilter takes a CancellationTokenSource as well, and StopMessageFilter is its
 * counterpart.
 */
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// The add-in's UI side: ribbon refresh, the busy dialog around long operations and the
    /// message pump.
    /// </summary>
    public interface IUIContext
    {
        IResourceManager ResourceManager { get; set; }
        IAddinManager AddinManager { get; set; }
        SynchronizationContext SynchronizationContext { get; set; }
        IMenuManager MenuManager { get; set; }
        bool IsRunningOperation { get; }
        IRefreshPerformanceTrace PerformanceTrace { get; }
        Icon AppIcon { get; set; }
        void CancelTasks();
        void StartMessageFilter(CancellationTokenSource cancellationSource);
        void StopMessageFilter();
        /// <summary>
        /// Every parameter is optional: by default the wait cursor is on, there is no cancel
        /// button, no cancellation source, no dialog text and no call context, and
        /// enableScreenUpdating is false.
        /// </summary>
        Task BeginOperation(bool waitCursor = true, bool showCancelDialogButton = false, CancellationTokenSource cancellationSource = null, string dialogText = null, bool enableScreenUpdating = false, ICallContext callContext = null);
        void EndOperation();
        void InvalidateRibbon();
        void SetLabelText(string str);
        void DoEvents();
        void SetEnded();
    }
}
