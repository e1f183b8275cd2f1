/*
 * Copies files through the Windows shell's SHFileOperation. The function is declared via P/Invoke
 * with a struct laid out to match its Unicode parameter block, and each copy is repeated through
 * Retry.DoWithRetry.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DotNetUtils
{
    public class ShellUtils
    {
        /// <summary>
        /// Mixes the operation codes meant for wFunc with flag bits that are cast into fFlags.
        /// </summary>
        private enum FO_Func : uint
        {
            FO_MOVE = 0x0001,
            FO_COPY = 0x0002,
            FO_DELETE = 0x0003,
            FO_RENAME = 0x0004,
            FOF_ALLOWUNDO = 0x0040
            ,FOF_NOERRORUI = 0x0400
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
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

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        public static bool CopyFile(string from, string to, int attempts = 1)
        {
            return Retry.DoWithRetry(() =>
                {
                    // pFrom and pTo are path lists that must end in an extra null, and the
                    // appended '\0' plus the marshaller's own terminator supply it. FOF_NOERRORUI
                    // suppresses error dialogs. A 0 return counts as success, with a
                    // DateUtils.Seconds5 pause between attempts.
                    SHFILEOPSTRUCT fs = new SHFILEOPSTRUCT { wFunc = FO_Func.FO_COPY, fFlags = (ushort)FO_Func.FOF_NOERRORUI, pFrom = from + '\0', pTo = to + '\0' };
                    return (SHFileOperation(ref fs) == 0);
                },
                DateUtils.Seconds5, attempts
            );
        }
    }
}
