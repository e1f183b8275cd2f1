/*
 * Fully releases a COM object's runtime callable wrapper and swallows any exception, such as the
 * one raised for null or non-COM arguments.
 */
using System.Runtime.InteropServices;

namespace Talvezo.DotNet.WinUtils
{
    public static class MarshalHelpers
    {
        public static void ReleaseComObject(object o)
        {
            try
            {
                Marshal.FinalReleaseComObject(o);
            }
            catch
            {
            }
        }
    }
}
