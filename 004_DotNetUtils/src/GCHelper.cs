using System;

namespace DotNetUtils
{
    /// <summary>
    /// Frees what is no longer referenced, COM wrappers of the Office host included: a collection,
    /// the finalizers it queued (which release the COM objects), then a second collection for
    /// what those finalizers freed.
    /// </summary>
    public static class GCHelper
    {
        public static void CleanUp()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
