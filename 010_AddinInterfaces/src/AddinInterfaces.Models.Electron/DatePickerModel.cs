namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens the date picker.</summary>
    public class DatePickerModel : ElectronModel
    {
        public DatePickerModel() { }

        public DatePickerModel(string guid) : base(guid) { }
    }
}
