using System;

namespace AddinMenu.MenuHandlers
{
    [Flags]
    internal enum FormulaWriteOptions
    {
        /// <summary>
        /// Flag values are powers of two so options combine with bitwise OR.
        /// </summary>
        None = 0,
        /// <summary>Also put the edit into the Excel clipboard (send_to_excel).</summary>
        CopyToClipboard = 1,
        /// <summary>Clear stale CELL/REF error markers in each touched table.</summary>
        ClearDataErrors = 2
    }
}
