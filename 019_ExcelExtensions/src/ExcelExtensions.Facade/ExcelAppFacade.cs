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
    }
}
