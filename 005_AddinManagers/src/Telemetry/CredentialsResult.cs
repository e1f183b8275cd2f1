namespace AddinManagers.Telemetry
{
    /// <summary>
    /// Result of a credentials fetch attempt. StatusCode==200 with Settings populated
    /// means "Available". Unauthorized==true means the caller should disable telemetry
    /// (credentials rejected). StatusCode==0 captures transport failure.
    /// </summary>
    public sealed class CredentialsResult
    {
        public TelemetrySettings Settings { get; }
        public int StatusCode { get; }
        /// <summary>
        /// Both 401 and 403 count as a rejection; any other status, including 0 for a transport
        /// failure, leaves telemetry on.
        /// </summary>
        public bool Unauthorized => StatusCode == 401 || StatusCode == 403;

        public CredentialsResult(TelemetrySettings settings, int statusCode)
        {
            Settings = settings;
            StatusCode = statusCode;
        }
    }
}
