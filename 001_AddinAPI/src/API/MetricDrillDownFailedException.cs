using System;

namespace AddinAPI.API
{
    /// <summary>A metric drill whose body (even inside a 200) is a refusal: its error code and the text to show, if any.</summary>
    public class MetricDrillDownFailedException : Exception
    {
        public MetricDrillDownFailedException(string code, string message) : base(message)
        {
            Code = code;
        }

        public string Code { get; }
    }
}
