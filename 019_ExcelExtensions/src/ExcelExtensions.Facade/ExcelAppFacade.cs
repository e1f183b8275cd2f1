using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions.Facade
{
    /// <summary>
    /// The Excel application's settings a call turns off and back on, read from and written to the application.
    /// </summary>
    public class ExcelAppFacade : IExcelAppFacade
    {
        private readonly Application _app;

        public ExcelAppFacade(Application app)
        {
            _app = app;
        }

        public bool ScreenUpdating
        {
            get => _app.ScreenUpdating;
            set => _app.ScreenUpdating = value;
        }

        /// <summary>
        /// Posts the setting to the calling thread's synchronization context (Excel's UI thread), so it
        /// runs once the current call has returned; false when the thread has none.
        /// </summary>
        public bool TryEnableScreenUpdatingAsync(bool screenUpdating)
        {
            var context = System.Threading.SynchronizationContext.Current;
            if (context == null)
                return false;
            context.Post(_ =>
            {
                try { _app.ScreenUpdating = screenUpdating; }
                catch (System.Exception ex) { DotNetUtils.LogHelper.Warn($"ExcelAppFacade: ScreenUpdating not restored: {ex.Message}"); }
            }, null);
            return true;
        }
    }
}
