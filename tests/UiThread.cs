using System.Threading;
using System.Windows.Forms;

// The add-ins keep process-wide state (AddinUtils.AppContext, the session files) and libgdiplus can't draw on two threads
// at once: the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>Lets the compiler emit a module initializer for net48, which lacks this attribute.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Tests
{
    /// <summary>
    /// Mono's WindowsFormsSynchronizationContext sends and posts every call through one control, made on the thread that
    /// first touches the type. Before any test runs, that thread is made here and pumps messages for the whole run, as
    /// an Office host's UI thread does; otherwise it would be a test's thread that stops pumping when its test ends.
    /// The application's main window is made there too, and the person answering the add-in's windows
    /// (stubs/Hosts/Windows.cs, as in the host programs), so that no window is left waiting. Needs a display (xvfb-run).
    /// </summary>
    public static class UiThread
    {
        public static SynchronizationContext Context;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Start()
        {
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(Context = new WindowsFormsSynchronizationContext());
                Hosts.Windows.Start("Excel");
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }
    }
}
