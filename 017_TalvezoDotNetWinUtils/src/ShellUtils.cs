/*
 * Copies files with the Win32 SHFileOperation call from shell32.dll, wrapped in Retry.DoWithRetry
 * with the attempt count and DateUtils.Seconds5.
 */
using System;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Date;
using System.Runtime.InteropServices;

namespace Talvezo.DotNet.WinUtils
{
    /// <summary>
    /// There is a 260 character path limitation unless the paths are prefixed
    /// </summary>
    public class ShellUtils
    {
        public static bool CopyFile(string from, string to, int attempts = 1)
        {
            return Retry.DoWithRetry(() =>
            {
                SHFILEOPSTRUCT fileOp = new SHFILEOPSTRUCT();
                fileOp.wFunc = FO_Func.FO_COPY;
                fileOp.fFlags = (ushort)FO_Func.FOF_NOERRORUI;
                // pFrom and pTo are lists that must end with two null characters; the appended
                // '\0' plus the terminator the marshaler adds gives that ending.
                fileOp.pFrom = from + '\0';
                fileOp.pTo = to + '\0';
                // SHFileOperation returns 0 on success, and FOF_NOERRORUI keeps it from showing
                // error dialogs.
                return (SHFileOperation(ref fileOp) == 0);
            }, DateUtils.Seconds5, attempts);
        }
        // P Invoke Win32 api function...
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        private enum FO_Func : uint
        {
            FO_MOVE = 0x0001,
            FO_COPY = 0x0002,
            FO_DELETE = 0x0003,
            FO_RENAME = 0x0004,
            FOF_ALLOWUNDO = 0x0040,
            FOF_NOERRORUI = 0x0400

        }

        /// <summary>
        /// Field order and types follow the native structure layout, so fields must not be
        /// reordered.
        /// </summary>
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public FO_Func wFunc;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pFrom;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszProgressTitle;
        }
    }
}
