using System.Diagnostics;

namespace Talvezo.DotNet.Utils
{
    /// <summary>
    /// The ambient trace: the trace id of the activity open on the calling thread, or null.
    /// </summary>
    public static class TraceContext
    {
        public static string Current => Activity.Current?.TraceId.ToHexString();
    }
}
