using System;
using System.Runtime.InteropServices;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>Reads a window's on-screen bounds from its handle.</summary>
    public static class HostWindowRectReader
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        /// <summary>The window's bounds; null for no handle, a window that can't be read or one with no area.</summary>
        public static HostWindowRect Read(IntPtr handle)
        {
            if (handle == IntPtr.Zero || !GetWindowRect(handle, out RECT r))
                return null;

            int width = r.Right - r.Left, height = r.Bottom - r.Top;
            if (width <= 0 || height <= 0)
                return null;

            return new HostWindowRect { Left = r.Left, Top = r.Top, Width = width, Height = height };
        }
    }
}
