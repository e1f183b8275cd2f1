using DotNetUtils;

namespace AddinAPI.API
{
    /// <summary>A failed metric drill that keeps the error code the server's body gave.</summary>
    public class MetricDrillFailedResult : MultiParamResultHttp
    {
        public string ErrorCode { get; set; }
    }
}
