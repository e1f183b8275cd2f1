namespace ExcelExtensions.Facade
{
    /// <summary>
    /// The few Excel application settings a call turns off and back on around bulk work.
    /// </summary>
    public interface IExcelAppFacade
    {
        bool ScreenUpdating { get; set; }

        /// <summary>Queues setting ScreenUpdating for when Excel takes work again; false when it can not be queued.</summary>
        bool TryEnableScreenUpdatingAsync(bool screenUpdating);
    }
}
