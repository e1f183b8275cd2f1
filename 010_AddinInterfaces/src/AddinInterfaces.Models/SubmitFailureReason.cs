namespace AddinInterfaces.Models
{
    /// <summary>
    /// Why a submit (upload of a new version) failed.
    /// </summary>
    public enum SubmitFailureReason
    {
        Unspecified,
        Unknown,
        Unhandled,
        ServerError,
        DateTagLocked,
        DimensionTagLocked,
        FileBoxLocked,
        LockedPeriod,
        UploadDateLocked,
        UploadPolicyLocked,
        WidgetNotCreated,
        OfficeJsOrgClaimed,
        OfficeJsOrgPolicy,
    }

    public static class SubmitFailureReasonExtensions
    {
        /// <summary>
        /// True for a refusal because the server holds the file box, its period or its tags locked.
        /// </summary>
        public static bool IsServerLock(this SubmitFailureReason reason)
        {
            switch (reason)
            {
                case SubmitFailureReason.DateTagLocked:
                case SubmitFailureReason.DimensionTagLocked:
                case SubmitFailureReason.FileBoxLocked:
                case SubmitFailureReason.LockedPeriod:
                case SubmitFailureReason.UploadDateLocked:
                case SubmitFailureReason.UploadPolicyLocked:
                    return true;
                default:
                    return false;
            }
        }
    }
}
