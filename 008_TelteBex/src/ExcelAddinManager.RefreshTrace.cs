using AddinInterfaces.Interfaces;

namespace TelteBex
{
    public partial class ExcelAddinManager
    {
        /// <summary>
        /// After a refresh failed: the trace's entry is closed as failed if it is still open, and an
        /// operation still shown to the user is ended.
        /// </summary>
        private void SetFailedIfStillRunning(ICallContext context)
        {
            if (UiContext?.PerformanceTrace?.IsRunning(context.RefreshId) == true)
            {
                UiContext.PerformanceTrace.RefreshFailed(context.FilePath, "ended without completing", context.RefreshId);
            }
            if (UiContext?.IsRunningOperation == true)
            {
                UiContext.EndOperation();
            }
        }
    }
}
