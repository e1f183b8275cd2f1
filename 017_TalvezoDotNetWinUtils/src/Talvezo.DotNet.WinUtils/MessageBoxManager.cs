/*
 * Installs a per-thread CBT hook through user32. Whenever a window on that thread is activated,
 * its controls with the OK and Cancel ids get the texts of the static OK and Cancel fields. The
 * hook handle is thread-static, so Register and Unregister must run on the same thread, while the
 * captions are shared by all threads.
 */
using System;
using System.Runtime.InteropServices;
using DotNetUtils;

namespace Talvezo.DotNet.WinUtils
{
    /// <summary>
    /// Gives the next message boxes of this thread other OK/Cancel captions: Register hooks the
    /// thread's window activation and relabels the buttons of each dialog, Unregister removes it.
    /// </summary>
    public static class MessageBoxManager
    {
        /// <summary>
        /// Public mutable fields read at each activation, so a change applies to the next dialog.
        /// The ampersand marks the keyboard mnemonic.
        /// </summary>
        public static string OK = "&OK";
        public static string Cancel = "&Cancel";

        private const int WH_CBT = 5;
        private const int HCBT_ACTIVATE = 5;
        private const int IDOK = 1;
        private const int IDCANCEL = 2;

        private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Held in a static field so the delegate is not garbage-collected while native code still
        /// calls it.
        /// </summary>
        private static readonly HookProc _hookProc = CbtProc;
        /// <summary>
        /// Each thread has its own handle, which stays zero until Register succeeds there.
        /// </summary>
        [ThreadStatic] private static IntPtr _hook;

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hInstance, int threadId);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr idHook);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr idHook, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetDlgItemText(IntPtr hDlg, int nIDDlgItem, string lpString);
        [DllImport("kernel32.dll")]
        private static extern int GetCurrentThreadId();

        public static void Register()
        {
            // A second Register on the same thread does nothing, so the hook is never installed
            // twice.
            if (_hook != IntPtr.Zero)
                return;
            try
            {
                // The current thread's id limits the hook to this thread. A failed call returns
                // zero, which leaves a later Register free to try again.
                _hook = SetWindowsHookEx(WH_CBT, _hookProc, IntPtr.Zero, GetCurrentThreadId());
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                LogHelper.Warn($"MessageBoxManager.Register -> captions stay the system's: {e.Message}");
            }
        }

        public static void Unregister()
        {
            if (_hook == IntPtr.Zero)
                return;
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }

        private static IntPtr CbtProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Any window activated on the thread is affected, not only message boxes, if it has
            // controls with these two ids.
            if (nCode == HCBT_ACTIVATE)
            {
                SetDlgItemText(wParam, IDOK, OK);
                SetDlgItemText(wParam, IDCANCEL, Cancel);
            }
            // Passing the call on keeps later hooks in the chain working, and their answer decides
            // whether activation proceeds.
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }
    }
}
