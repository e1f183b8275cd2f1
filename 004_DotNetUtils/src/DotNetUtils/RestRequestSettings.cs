using System;

namespace DotNetUtils
{
    /// <summary>
    /// What every request of a client shares: whether bodies may be compressed and the format of
    /// the trace id each request carries ("{0}" takes a new id; a text without it is used as it is).
    /// </summary>
    public class RestRequestSettings
    {
        public bool AllowRestRequestCompression { get; set; }
        public string RestRequestTraceFormat { get; set; }

        public RestRequestSettings Clone() => (RestRequestSettings)MemberwiseClone();

        public string NewTraceId() => string.Format(string.IsNullOrWhiteSpace(RestRequestTraceFormat) ? "{0}" : RestRequestTraceFormat, Guid.NewGuid().ToString("N"));
    }
}
