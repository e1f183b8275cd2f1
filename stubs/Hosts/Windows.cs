// Stand-in for the person at the add-in's own windows, shared by both host programs (linked into each, as Session.cs is)
// and the tests: the application's main window (a hidden form standing for Excel's or PowerPoint's window; its handle is
// the Office stand-in's Hwnd/HWND, so the add-in's windows take it as owner), and a timer on the UI thread that finds
// each window the add-in opens (message boxes, modal and modeless forms, on any thread), prints it (title, text, buttons,
// check boxes, list items) and answers it with the next reply given, else with its accept button (OK/Yes), as a user
// taking the first offer. The Office stand-in's file dialogs take the next reply too (Cancel cancels, else OK).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Hosts
{
    internal static class Windows
    {
        /// <summary>The application's main window (made by Start, never shown).</summary>
        public static Form Main { get; private set; }

        /// <summary>Each window as printed, with the answer given, in order.</summary>
        public static readonly List<string> Shown = new List<string>();

        /// <summary>Selects a range as a user does ("Sheet1!A1:B4"), for a select: reply; the Excel host sets it.</summary>
        public static Action<string> Select;

        private static readonly Queue<string> Replies = new Queue<string>();
        private static readonly Dictionary<Form, Seen> Open = new Dictionary<Form, Seen>();
        private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(400), Wait = TimeSpan.FromSeconds(10), GiveUp = TimeSpan.FromSeconds(5);

        private class Seen
        {
            public DateTime First = DateTime.Now, Changed = DateTime.Now, Answered = DateTime.MaxValue;
            public string Text;
            public bool Done;
        }

        /// <summary>Makes the main window and starts answering windows: call on the UI thread. Gives the main window's handle.</summary>
        public static int Start(string title)
        {
            Main = new Form { Text = title, ShowInTaskbar = false };
            var handle = Main.Handle.ToInt32();
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) => Look();
            timer.Start();
            Microsoft.Office.Core.FileDialogObject.Person = FileDialog;
            return handle;
        }

        public static bool IsReply(string arg) => arg.StartsWith("window:") || arg.StartsWith("select:");

        /// <summary>Queues replies (window:Yes, window:North,OK, select:Sheet1!A1:B4) for the next windows, in order.</summary>
        public static void Reply(params string[] replies)
        {
            lock (Replies)
                foreach (var reply in replies)
                    Replies.Enqueue(reply);
        }

        /// <summary>
        /// The command line's steps: each argument but a reply, with the replies that follow it queued while it runs.
        /// Replies no window took by the end of the step are dropped (a select: still selects).
        /// </summary>
        public static IEnumerable<string> Steps(IList<string> args)
        {
            for (int i = 0; i < args.Count; i++)
            {
                var step = IsReply(args[i]) ? null : args[i];
                int next = step == null ? i : i + 1;
                while (next < args.Count && IsReply(args[next]))
                    Reply(args[next++]);
                i = next - 1;
                if (step != null)
                    yield return step;
                Drop();
            }
        }

        private static void Drop()
        {
            lock (Replies)
                while (Replies.Count > 0)
                {
                    var reply = Replies.Dequeue();
                    if (reply.StartsWith("select:"))
                        DoSelect(reply);
                    else
                        Print($"no window took {reply}");
                }
        }

        private static void DoSelect(string reply)
        {
            Print($"select {reply.Substring(7)}");
            Select?.Invoke(reply.Substring(7));
        }

        private static void Print(string text)
        {
            lock (Shown)
                Shown.Add(text);
            Console.WriteLine(text);
        }

        /// <summary>The Office stand-in's file dialog: printed, then answered by the next reply (Cancel cancels), else OK.</summary>
        private static bool FileDialog(string title, string offered)
        {
            string reply = null;
            lock (Replies)
            {
                while (Replies.Count > 0 && Replies.Peek().StartsWith("select:"))
                    DoSelect(Replies.Dequeue());
                if (Replies.Count > 0)
                    reply = Replies.Dequeue().Substring(7);
            }
            Print($"file dialog '{title}' offers {offered}\n  answered: {reply ?? "OK"}");
            return !string.Equals(Clean(reply), "Cancel", StringComparison.OrdinalIgnoreCase);
        }

        private static void Look()
        {
            var forms = Application.OpenForms.Cast<Form>().Where(f => f != Main && f.Visible && !f.IsDisposed).ToList();
            foreach (var gone in Open.Keys.Except(forms).ToList())
                Open.Remove(gone);
            foreach (var form in forms)
            {
                if (!Open.TryGetValue(form, out var seen))
                    Open[form] = seen = new Seen();
                try
                {
                    Look(form, seen);
                }
                catch (Exception ex)
                {
                    Print($"window '{form.Text}' could not be answered: {ex.Message}");
                    seen.Done = true;
                }
            }
        }

        private static void Look(Form form, Seen seen)
        {
            var now = DateTime.Now;
            if (seen.Done)
            {
                // A modeless window stays open after its answer: it is printed again each time it has changed.
                if (!form.Modal && seen.Answered < DateTime.MaxValue && Describe(form) is var again && again != seen.Text)
                    Print(seen.Text = again);
                // A modal window still open after its answer, with none opened since: the user closes it.
                if (form.Modal && now - seen.Answered > GiveUp && !Open.Values.Any(o => o.First > seen.First))
                {
                    Print($"window '{form.Text}' still open: closed");
                    seen.Answered = DateTime.MaxValue;
                    OnThread(form, form.Close);
                }
                return;
            }
            // A window is read once it has stopped changing (its lists fill in after it opens).
            var text = Describe(form);
            if (text != seen.Text)
            {
                seen.Text = text;
                seen.Changed = now;
                return;
            }
            if (now - seen.Changed < Settle)
                return;
            seen.Done = true;
            string[] items = null;
            lock (Replies)
            {
                // A modeless window with nothing to press but Cancel (a progress window), or with no reply given and no
                // accept button (a task pane, a list to pick from), is only printed.
                if (!form.Modal && (Names(form).All(n => n == "Cancel") || Replies.Count == 0 && Accept(form) == null))
                {
                    Print(text);
                    return;
                }
                if (Replies.Count > 0 && Replies.Peek().StartsWith("select:"))
                {
                    // The range is selected while the window is open; the window is read again before it is answered.
                    DoSelect(Replies.Dequeue());
                    seen.Done = false;
                    seen.Changed = now;
                    return;
                }
                if (Replies.Count > 0)
                {
                    items = Replies.Peek().Substring(7).Split(',').Select(Clean).ToArray();
                    // What the reply names may still be loading.
                    if (now - seen.First < Wait && items.Any(i => !Names(form).Contains(i, StringComparer.OrdinalIgnoreCase)))
                    {
                        seen.Done = false;
                        return;
                    }
                    Replies.Dequeue();
                }
            }
            Print($"{text}\n  answered: {(items == null ? Clean(Accept(form)?.Text) ?? "closed" : string.Join(", ", items))}");
            seen.Answered = now;
            OnThread(form, () => Answer(form, items));
        }

        /// <summary>
        /// Posted to the window's thread, to run after this tick: a window the action opens (a click's modal window) is
        /// then read and answered by the ticks that go on while it is open.
        /// </summary>
        private static void OnThread(Form form, Action action) => form.BeginInvoke(action);

        private static string Clean(string text) => text?.Replace("&", "").Trim();

        private static IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control parent) =>
            parent.Controls.Cast<System.Windows.Forms.Control>().Where(c => c.Visible).SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>The accept button: the window's AcceptButton, else its OK or Yes button.</summary>
        private static Button Accept(Form form) =>
            form.AcceptButton as Button is Button b && b.Visible && b.Enabled ? b
            : All(form).OfType<Button>().FirstOrDefault(x => x.Enabled && (Clean(x.Text) == "OK" || Clean(x.Text) == "Yes"));

        /// <summary>The items of a list (list box, combo box, grid or list view), with their ticked or selected state.</summary>
        private static List<(string Text, bool On)> Items(System.Windows.Forms.Control list)
        {
            switch (list)
            {
                case CheckedListBox c:
                    return c.Items.Cast<object>().Select((o, i) => (c.GetItemText(o), c.GetItemChecked(i))).ToList();
                case ListBox l:
                    return l.Items.Cast<object>().Select((o, i) => (l.GetItemText(o), l.GetSelected(i))).ToList();
                case ComboBox c:
                    return c.Items.Cast<object>().Select((o, i) => (c.GetItemText(o), c.SelectedIndex == i)).ToList();
                case ListView v:
                    return v.Items.Cast<ListViewItem>().Select(i => (RowText(i), v.CheckBoxes ? i.Checked : i.Selected)).ToList();
                case DataGridView g:
                    return g.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && r.Visible).Select(r => (RowText(r), Check(r)?.Value as bool? ?? r.Selected)).ToList();
                default:
                    return null;
            }
        }

        private static string RowText(DataGridViewRow row) =>
            row.Cells.Cast<DataGridViewCell>().Where(c => c.OwningColumn.Visible && !(c is DataGridViewCheckBoxCell)).Select(c => Convert.ToString(c.Value)).FirstOrDefault() ?? "";

        /// <summary>A list view row's text: its first column that holds any (an icon column holds none).</summary>
        private static string RowText(ListViewItem item) =>
            item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text).FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? "";

        private static DataGridViewCell Check(DataGridViewRow row) =>
            row.Cells.Cast<DataGridViewCell>().FirstOrDefault(c => c.OwningColumn.Visible && c is DataGridViewCheckBoxCell);

        private static IEnumerable<string> Names(Form form) =>
            All(form).SelectMany(c => c is ButtonBase ? new[] { Clean(c.Text) } : Items(c)?.Select(i => i.Text) ?? Enumerable.Empty<string>());

        private static string Describe(Form form)
        {
            var all = All(form).ToList();
            // Mono draws a message box's text itself.
            var message = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form) as string;
            var texts = message != null ? new[] { message } : all.Where(c => (c is Label || c is TextBoxBase) && !string.IsNullOrWhiteSpace(c.Text)).Select(c => c.Text.Trim());
            var lines = new List<string> { $"window '{form.Text}' ({form.GetType().Name}{(form.Modal ? ", modal" : "")}): {string.Join(" | ", texts)}" };
            var buttons = all.OfType<Button>().Select(b => Clean(b.Text)).ToList();
            if (buttons.Count > 0)
                lines.Add("  buttons: " + string.Join(", ", buttons));
            var checks = all.Where(c => c is CheckBox || c is RadioButton).Select(c => $"[{((c as CheckBox)?.Checked ?? ((RadioButton)c).Checked ? "x" : " ")}] {Clean(c.Text)}").ToList();
            if (checks.Count > 0)
                lines.Add("  check boxes: " + string.Join(", ", checks));
            foreach (var list in all.Select(Items).Where(i => i != null && i.Count > 0))
                lines.Add("  items: " + string.Join(", ", list.Select(i => $"[{(i.On ? "x" : " ")}] {i.Text}")));
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The reply's items in order: a button is clicked, a check box or option clicked; list items named are the ones
        /// ticked (or selected) in their list, the others not, and one named twice is double-clicked. No reply: the accept
        /// button, else the window is closed.
        /// </summary>
        private static void Answer(Form form, string[] items)
        {
            if (items == null)
            {
                if (Accept(form) is Button accept)
                    accept.PerformClick();
                else
                    form.Close();
                return;
            }
            var ticked = new Dictionary<System.Windows.Forms.Control, HashSet<string>>();
            foreach (var item in items)
            {
                var all = All(form).ToList();
                var control = all.FirstOrDefault(c => c is ButtonBase && string.Equals(Clean(c.Text), item, StringComparison.OrdinalIgnoreCase));
                if (control is Button button)
                {
                    // A person presses a button a moment (Settle) after what the reply did before it, the window meanwhile handling
                    // what that started: a filter grid's tick posts its label's update from a timer, which fails once the window is gone.
                    for (var until = DateTime.Now + (item == items[0] ? TimeSpan.Zero : Settle); DateTime.Now < until; System.Threading.Thread.Sleep(10))
                        Application.DoEvents();
                    button.PerformClick();
                }
                else if (control is CheckBox check)
                    check.Checked = !check.Checked;
                else if (control is RadioButton option)
                    option.Checked = true;
                else if (all.FirstOrDefault(c => Items(c)?.Any(i => string.Equals(i.Text, item, StringComparison.OrdinalIgnoreCase)) == true) is System.Windows.Forms.Control list)
                {
                    if (!ticked.TryGetValue(list, out var named))
                        ticked[list] = named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // An item named again is double-clicked, as a pane's row is.
                    if (named.Add(item))
                        Tick(list, named);
                    else
                        typeof(System.Windows.Forms.Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(list, new object[] { EventArgs.Empty });
                }
                else
                    Print($"  no '{item}' in window '{form.Text}'");
            }
        }

        private static void Tick(System.Windows.Forms.Control list, HashSet<string> named)
        {
            switch (list)
            {
                case CheckedListBox c:
                    for (int i = 0; i < c.Items.Count; i++)
                        c.SetItemChecked(i, named.Contains(c.GetItemText(c.Items[i])));
                    break;
                case ListBox l:
                    if (l.SelectionMode == SelectionMode.MultiSimple || l.SelectionMode == SelectionMode.MultiExtended)
                        l.ClearSelected();
                    for (int i = 0; i < l.Items.Count; i++)
                        if (named.Contains(l.GetItemText(l.Items[i])))
                            l.SetSelected(i, true);
                    break;
                case ComboBox c:
                    c.SelectedIndex = c.Items.Cast<object>().Select(c.GetItemText).ToList().FindIndex(named.Contains);
                    break;
                case ListView v:
                    foreach (ListViewItem i in v.Items)
                        if (v.CheckBoxes) i.Checked = named.Contains(RowText(i));
                        else i.Selected = named.Contains(RowText(i));
                    break;
                case DataGridView g:
                    foreach (var row in g.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && r.Visible).ToList())
                    {
                        var want = named.Contains(RowText(row));
                        var check = Check(row);
                        if (check == null ? want : (check.Value as bool? ?? false) != want)
                            Click(g, check ?? row.Cells.Cast<DataGridViewCell>().First(c => c.OwningColumn.Visible));
                        // A check box the grid's click leaves as it was is set as the user wanted it.
                        if (check != null && (check.Value as bool? ?? false) != want)
                            check.Value = want;
                    }
                    break;
            }
        }

        /// <summary>A user's click on a grid's cell: it becomes the current cell and the grid raises its mouse click.</summary>
        private static void Click(DataGridView grid, DataGridViewCell cell)
        {
            grid.CurrentCell = cell;
            typeof(DataGridView).GetMethod("OnCellMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(grid, new object[] { new DataGridViewCellMouseEventArgs(cell.ColumnIndex, cell.RowIndex, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)) });
        }
    }
}
