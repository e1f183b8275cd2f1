namespace AddinUI.WebFormModels.Controls
{
    /// <summary>
    /// State of one control on a web form, sent to the page with the form's data. A control is
    /// enabled and shown unless set otherwise.
    /// </summary>
    public class WebFormCtrlModelBase
    {
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public class WebFormTextCtrlModel : WebFormCtrlModelBase
    {
        public string Text { get; set; }
    }

    public class WebFormCheckBoxModel : WebFormCtrlModelBase
    {
        public bool Checked { get; set; }
    }

    /// <summary>
    /// Message line for the user; Level tells how the page shows it (e.g. "error").
    /// </summary>
    public class WebFormUserInfoCtrlModel : WebFormTextCtrlModel
    {
        public string Level { get; set; }
    }

    /// <summary>
    /// One entry of a list control on a web form.
    /// </summary>
    public class WebFormCtrlItemBase
    {
        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
    }
}
