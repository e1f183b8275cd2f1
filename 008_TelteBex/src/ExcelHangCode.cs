using System.Collections.Generic;

namespace TelteBex
{
    /// <summary>
    /// The HRESULTs Excel's COM server answers with while it is busy (in edit mode, a modal
    /// dialog or a long calculation) and cannot complete the add-in's call.
    /// </summary>
    public static class ExcelHangCode
    {
        private static readonly HashSet<int> Codes = new HashSet<int>
        {
            unchecked((int)0x800AC472), // VBA_E_IGNORE: Excel is in a state that ignores the call
            unchecked((int)0x8001010A), // RPC_E_SERVERCALL_RETRYLATER: Excel is busy
            unchecked((int)0x80010001), // RPC_E_CALL_REJECTED: Excel rejected the call
        };

        public static bool Contains(int hResult) => Codes.Contains(hResult);
    }
}
