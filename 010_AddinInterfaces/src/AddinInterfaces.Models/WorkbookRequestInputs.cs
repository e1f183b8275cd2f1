namespace AddinInterfaces.Models
{
    /// <summary>
    /// The workbook's reference date (Unix seconds) and reporting currency, as data requests send them; null when unset.
    /// </summary>
    public class WorkbookRequestInputs
    {
        public long? ReferenceDate { get; set; }
        public string CurrencyCode { get; set; }
    }
}
