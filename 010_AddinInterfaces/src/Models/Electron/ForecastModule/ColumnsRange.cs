namespace AddinInterfaces.Models.Electron.ForecastModule
{
    /// <summary>
    /// The first and last column (letters) of a forecast module's formula range.
    /// </summary>
    public class ColumnsRange
    {
        public string StartColumn { get; set; }

        public string EndColumn { get; set; }
    }
}
