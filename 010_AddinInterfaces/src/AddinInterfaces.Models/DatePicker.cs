namespace AddinInterfaces.Models
{
    /// <summary>
    /// The document's reference date as the date picker keeps it (Unix seconds) and its display format.
    /// </summary>
    public class DatePicker
    {
        public long Value { get; set; }
        public string Format { get; set; }
    }
}
