/*
 * Windows Forms helpers that close and dispose a form with any exception swallowed, and that
 * replace the selected ListBox entry.
 */
using System;
using System.Windows.Forms;

namespace DotNetUtils
{
    public static class WinFormsUtils
    {
        public static void SafeCloseAndDispose(this Form form)
        {
            try
            {
                if (form == null)
                {
                    return;
                }

                try
                {
                    // Close and Dispose each have their own catch, so the form is still disposed
                    // when Close throws.
                    form.Close();
                }
                catch
                {
                }

                try
                {
                    form.Dispose();
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        public static void UpdateSelectedItem(this ListBox list, Object item)
        {
           // Needs a selection: with none, SelectedIndex is -1 and the indexer throws
           // ArgumentOutOfRangeException.
           list.Items[list.SelectedIndex] = item; 
        }
    }
}
