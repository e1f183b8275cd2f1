/*
 * Holds a settable trace id; ToString goes through ToStringOrEmpty.
 */
using DotNetUtils;

namespace Talvezo.DotNet.WinUtils
{
    public class TraceIdHolder
    {
        public string TraceId { get; set; }
        public override string ToString() => TraceId.ToStringOrEmpty();
    }
}
