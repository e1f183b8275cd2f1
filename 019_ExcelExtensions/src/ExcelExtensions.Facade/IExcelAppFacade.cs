namespace ExcelExtensions.Facade
{
    /// <summary>
    /// The few Excel application settings a call turns off and back on around bulk work.
    /// </summary>
    public interface IExcelAppFacade
    {
        bool ScreenUpdating { get; set; }
    }
}
