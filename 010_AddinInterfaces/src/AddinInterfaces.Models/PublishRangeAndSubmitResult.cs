namespace AddinInterfaces.Models
{
    /// <summary>
    /// What publishing a range and submitting the file gave: the widget created, or why not
    /// (the submit's failure reason and message, the server's code when it refused the file box,
    /// and whether a widget was created before the upload failed).
    /// </summary>
    public class PublishRangeAndSubmitResult
    {
        public PublishItemWidget Widget { get; set; }
        public SubmitFailureReason FailureReason { get; set; }
        public string FailureMessage { get; set; }
        public string FailureCode { get; set; }
        public bool WidgetCreated { get; set; }
        public int? CreatedWidgetId { get; set; }
    }
}
