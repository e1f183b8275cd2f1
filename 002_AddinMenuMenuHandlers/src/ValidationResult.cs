namespace AddinMenu.MenuHandlers
{
    /// <summary>
    /// Whether a handler may run now, with the reason (the flags that were checked) for the log.
    /// </summary>
    public class ValidationResult
    {
        public ValidationResult(bool result, string reason)
        {
            Result = result;
            Message = reason;
        }

        public bool Result { get; }
        public string Message { get; }
    }
}
