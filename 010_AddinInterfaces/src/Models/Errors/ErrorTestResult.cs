/*
 * A plain result holder with a success flag, error text, a summary and untyped extra data.
 */
namespace AddinInterfaces.Models.Errors
{
    public class ErrorTestResult
    {
        public bool Success { get; set; }

        public string Error { get; set; }

        public string Summary { get; set; }

        public object CustomInfo { get; set; }
    }
}
