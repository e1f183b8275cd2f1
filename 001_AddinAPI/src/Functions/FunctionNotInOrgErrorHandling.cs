using AddinUI;
using System.Windows.Forms;

namespace AddinAPI.Functions
{
    /// <summary>
    /// Tells the user that a function of the file does not exist in the organization. The link
    /// closes the dialog with LinkClicked set, so the caller can open the function manager.
    /// </summary>
    public class FunctionNotInOrgErrorHandling : AddinBaseForm<EmptyClass, EmptyClasses>
    {
        private readonly LinkLabel _link = new LinkLabel { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        private readonly Button _close = new Button { Text = "Close", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };

        public bool LinkClicked { get; private set; }

        public FunctionNotInOrgErrorHandling(string functionId)
        {
            Text = "Function not found";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(400, 140);
            const string open = "Open the functions manager";
            _link.Text = $"The function {functionId} does not exist in your organization. {open} to add or replace it.";
            _link.LinkArea = new LinkArea(_link.Text.IndexOf(open), open.Length);
            _link.LinkClicked += (s, e) =>
            {
                LinkClicked = true;
                DialogResult = DialogResult.OK;
            };
            Controls.Add(_link);
            Controls.Add(_close);
            CancelButton = _close;
        }
    }
}
