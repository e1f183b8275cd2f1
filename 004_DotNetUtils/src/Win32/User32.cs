using System;
using System.Runtime.InteropServices;

namespace DotNetUtils.Win32;
public static class WindowMessages
{
	/// <summary>
	/// Value of the WM_CLOSE window message.
	/// </summary>
	public const int WM_CLOSE = 0x0010;
}

public static class User32
{
	[DllImport("User32.Dll")]
	public static extern bool SetForegroundWindow(IntPtr hWnd);

	/// <summary>
	/// Pass null for either argument to leave it out of the match; the result is IntPtr.Zero when
	/// no window is found.
	/// </summary>
	[DllImport("user32.dll", SetLastError = true)]
	public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

	/// <summary>
	/// True when a top-level window has one of the given titles (false where there is no user32).
	/// </summary>
	public static bool IsWindowOpen(System.Collections.Generic.List<string> windowTitles)
	{
		try
		{
			return windowTitles.Exists(t => !string.IsNullOrEmpty(t) && FindWindow(null, t) != IntPtr.Zero);
		}
		catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
		{
			return false;
		}
	}

	/// <summary>
	/// PostMessage only queues the message and returns without waiting for the window to handle it.
	/// </summary>
	[DllImport("User32.Dll", CharSet = CharSet.Unicode)]
	public static extern bool PostMessage(IntPtr hWnd, uint msg, int wParam, int lParam);

	/// <summary>
	/// The caller owns the region handle that is returned.
	/// </summary>
	[DllImport("Gdi32.dll")]
	public static extern IntPtr CreateRoundRectRgn
	(
		int nLeftRect,		// x-coordinate of upper-left corner
		int nTopRect,		// y-coordinate of upper-left corner
		int nRightRect,		// x-coordinate of lower-right corner
		int nBottomRect,	// y-coordinate of lower-right corner
		int nWidthEllipse,	// width of ellipse
		int nHeightEllipse	// height of ellipse
	);
}
