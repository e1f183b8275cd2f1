/*
 * Wraps Windows Forms clipboard text access so that failures are logged rather than thrown.
 */
using DotNetUtils;
using System;
using System.Windows.Forms;

namespace Talvezo.DotNet.WinUtils
{
    public static class ClipboardUtils
    {
        /// <summary>
        /// Failures are logged along with the text that could not be set, for example null or empty
        /// text, or a call from a non-STA thread.
        /// </summary>
        public static void TrySetText(string text)
        {
            try
            {
                Clipboard.SetText(text);
            }
            catch (Exception e) { e.LogExceptionError(string.Format("{0} - text = {1}", nameof(TrySetText), text)); }
        }

        public static string TryGetText()
        {
            try
            {
                return Clipboard.GetText();
            }
            catch (Exception e) 
            {
                e.LogExceptionError(nameof(TryGetText));
                // An empty clipboard and a failed read both give the same empty result.
                return string.Empty; 
            }
        }
    }
}
