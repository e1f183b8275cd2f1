// Stand-in for the Excel-DNA host library (ExcelDna.Integration.CustomUI): task panes holding a control, shown as a window
// owned by the application's main window.
using System;
using System.Windows.Forms;

namespace ExcelDna.Integration.CustomUI
{
    public enum MsoCTPDockPosition { msoCTPDockPositionRight = 2 }

    public delegate void CTPVisibleStateChangeEventHandler(CustomTaskPane CustomTaskPaneInst);
    public delegate void CTPDockPositionStateChangeEventHandler(CustomTaskPane CustomTaskPaneInst);

    public interface CustomTaskPane
    {
        object ContentControl { get; }
        bool Visible { get; set; }
        int Width { get; set; }
        MsoCTPDockPosition DockPosition { get; set; }
        event CTPVisibleStateChangeEventHandler VisibleStateChange;
        event CTPDockPositionStateChangeEventHandler DockPositionStateChange;
        void Delete();
    }

    /// <summary>The pane's content as the host hands it out.</summary>
    public interface ICustomTaskPane
    {
        object ContentControl { get; }
    }

    public static class CustomTaskPaneFactory
    {
        public static CustomTaskPane CreateCustomTaskPane(object userControl, string title) => new TaskPane(userControl, title);
    }

    /// <summary>
    /// A pane of the host: the same object answers as Office's own task pane type, as the host's pane does. While visible,
    /// its control is shown in a window owned by the application's main window (its Hwnd); closing that window hides the pane.
    /// </summary>
    public class TaskPane : CustomTaskPane, ICustomTaskPane, Microsoft.Office.Core.CustomTaskPane
    {
        private bool _visible;
        private MsoCTPDockPosition _dock = MsoCTPDockPosition.msoCTPDockPositionRight;
        private readonly string _title;
        private Form _window;

        public TaskPane(object control, string title) { ContentControl = control; _title = title; }

        public object ContentControl { get; }
        public int Width { get; set; } = 300;
        public event CTPVisibleStateChangeEventHandler VisibleStateChange;
        public event CTPDockPositionStateChangeEventHandler DockPositionStateChange;

        public bool Visible
        {
            get => _visible;
            set { if (_visible == value) return; _visible = value; Show(); VisibleStateChange?.Invoke(this); }
        }

        private void Show()
        {
            if (_window == null && ContentControl is Control control)
            {
                _window = new Form { Text = _title, Width = Width, ShowInTaskbar = false };
                control.Dock = DockStyle.Fill;
                _window.Controls.Add(control);
                _window.FormClosing += (s, e) => { e.Cancel = true; Visible = false; };
            }
            if (_visible)
                _window?.Show(Control.FromHandle(new IntPtr(((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).Hwnd)));
            else
                _window?.Hide();
        }

        public MsoCTPDockPosition DockPosition
        {
            get => _dock;
            set { if (_dock == value) return; _dock = value; DockPositionStateChange?.Invoke(this); }
        }

        public void Delete() => Visible = false;
    }
}
