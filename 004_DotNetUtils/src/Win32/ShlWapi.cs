/*
 * Imports StrCmpLogicalW, which compares strings with digit runs as numbers, so "file2" comes
 * before "file10". It returns a negative, zero or positive value.
 */
using System.Runtime.InteropServices;

namespace DotNetUtils.Win32;

public static class ShlWapi
{
	[DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
	public static extern int StrCmpLogicalW(string psz1, string psz2);
}
