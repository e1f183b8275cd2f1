using System;
using DotNetUtils;

namespace ExcelExtensions
{
    public static class SelectionHelpers
    {
        /// <summary>
        /// Ends a range selection (its events and highlight) if one is open; a failure is only logged.
        /// </summary>
        public static void SafeClose(IDisposable selectionHelper)
        {
            try
            {
                selectionHelper?.Dispose();
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("SelectionHelpers.SafeClose");
            }
        }
    }
}
