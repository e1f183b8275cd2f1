namespace AddinInterfaces.Models
{
    /// <summary>
    /// The outcome of a submit: success, or the reason and the message to show.
    /// </summary>
    public class SubmitFileResult
    {
        public bool Success { get; private set; }
        public SubmitFailureReason FailureReason { get; private set; }
        public string FailureMessage { get; private set; }

        public static SubmitFileResult Ok() => new SubmitFileResult { Success = true };

        public static SubmitFileResult Fail(SubmitFailureReason reason, string message = null)
            => new SubmitFileResult { FailureReason = reason, FailureMessage = message };

        public static implicit operator bool(SubmitFileResult result) => result != null && result.Success;
    }
}
