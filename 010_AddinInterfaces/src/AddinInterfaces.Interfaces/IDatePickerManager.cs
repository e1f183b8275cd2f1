namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// The workbook's reference date, as the date picker keeps it.
    /// </summary>
    public interface IDatePickerManager
    {
        bool IsDatePickerValueExists(ICallContext context);
        long GetDatePickerValueAsUnixTimestampLong(ICallContext context);
        bool IsDatePickerFormula(string formula);
        System.DateTime GetDatePickerValue(ICallContext context);
        bool ClearDatePickerValue(ICallContext context);
        void SetDatePickerValue(ICallContext context, System.DateTime? datePickerValue);
    }
}
