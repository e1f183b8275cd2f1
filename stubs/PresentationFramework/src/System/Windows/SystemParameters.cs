// Stand-in for WPF's System.Windows.SystemParameters (PresentationFramework is not part of Mono).
namespace System.Windows
{
    public static class SystemParameters
    {
        /// <summary>The primary screen's width in device-independent units (1/96 inch).</summary>
        public static double PrimaryScreenWidth
        {
            get
            {
                using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                    return System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width * 96.0 / g.DpiX;
            }
        }
    }
}
