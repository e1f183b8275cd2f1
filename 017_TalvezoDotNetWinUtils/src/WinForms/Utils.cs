/*
 * WinForms helpers. SafeBeginInvoke runs an action on a control's UI thread, and ControlItem pairs
 * a display name with a value for list controls. CheckedListBox extensions check, uncheck or count
 * items from a start index, and WindowWrapper presents a raw window handle as an IWin32Window. The
 * Safe close helpers shut down timers and forms and swallow any exceptions.
 */
using System;
using System.Windows.Forms;

namespace Talvezo.DotNet.WinUtils.WinForms
{
    public static class ControlExtension
    {
        /// <summary>
        /// A null control or action does nothing. On the UI thread without forceBeginInvoke the
        /// action runs synchronously; otherwise it is queued with BeginInvoke and this method
        /// returns before it runs.
        /// </summary>
        public static void SafeBeginInvoke(this Control? control, Action action, bool forceBeginInvoke)
        {
            if (control == null || action == null) return;
            if (control.InvokeRequired | forceBeginInvoke)
            {
                //if forceBeginInvoke is true then the control is already given and it does not have a backing handle. 
                //In this case we need to call the control.CreateControl method explicitly.  
                if (!control.IsHandleCreated)
                {
                    control.CreateControl();
                }

                control.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }

    public class ControlItem<T>
    {
        public string? FriendlyName { get; set; }
        public T? Value { get; set; }

        public ControlItem(string? friendlyName, T? value)
        {
            FriendlyName = friendlyName;
            Value = value;
        }
        /// <summary>
        /// List controls display ToString, so an item without a name shows as empty text.
        /// </summary>
        public override string ToString()
        {
            return FriendlyName ?? "";
        }

    }
    public static class ControlsExtensions
    {
        /// <summary>
        /// Counts only Checked items from index startCount on, so Indeterminate items are left out;
        /// for example, startCount 1 skips item 0.
        /// </summary>
        public static int GetCheckedItemsCount(this CheckedListBox list, int startCount = 0)
        {
            var c = 0;
            for (int i = startCount; i < list.Items.Count; i++)
            {
                if (list.GetItemCheckState(i) == CheckState.Checked) c++;
            }
            return c;
        }
        public static void CheckAllItems(this CheckedListBox list, int startCount = 0)
        {
            for (int i = startCount; i < list.Items.Count; i++)
            {
                list.SetItemCheckState(i, CheckState.Checked);
            }
        }
        public static void UnCheckAllItems(this CheckedListBox list, int startCount = 0)
        {
            for (int i = startCount; i < list.Items.Count; i++)
            {
                list.SetItemCheckState(i, CheckState.Unchecked);
            }
        }
    }
    /// <summary>
    /// Lets a raw window handle be passed where WinForms expects an owner window, such as
    /// Form.ShowDialog(IWin32Window).
    /// </summary>
    public class WindowWrapper : IWin32Window
    {
        private readonly IntPtr _hwnd;
        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        public IntPtr Handle { get { return _hwnd; } }
    }

    public static class WinFormsTimer
    {
        /// <summary>
        /// Each step has its own try, so a failing Stop still lets Dispose run.
        /// </summary>
        public static void SafeClose(this Timer? timer)
        {
            try
            {
                if (timer == null) return;
                try { timer.Enabled = false; } catch { }
                try { timer.Stop(); } catch { }
                try { timer.Dispose(); } catch { }
            }
            catch { }
        }

        public static void SafeEnable(this Timer? timer, bool enable)
        {
            try
            {
                if (timer == null) return;
                timer.Enabled = enable;
            }
            catch { }
        }
    }

    public static class WinFormsUtils
    {
        public static void SafeCloseAndDispose(this Form? form)
        {
            try
            {
                if (form == null) return;
                try { form.Close(); } catch { }
                try { form.Dispose(); } catch { }
            }
            catch { }
        }

        //useful for open listboxes referenced with databinding 
        public static void UpdateSelectedItem(this ListBox list, object item)
        {
            // Replaces the selected entry; with no selection SelectedIndex is -1 and the
            // assignment throws.
            list.Items[list.SelectedIndex] = item;
        }
    }

}
