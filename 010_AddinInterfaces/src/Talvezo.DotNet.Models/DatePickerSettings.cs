namespace Talvezo.DotNet.Models
{
    /// <summary>
    /// A document's date picker, as stored with the document: its title and date format.
    /// </summary>
    public class DatePickerSettings
    {
        public string Title { get; set; }
        public string Format { get; set; }
    }
}
