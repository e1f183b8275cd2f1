namespace AddinUI.WebFormModels
{
    /// <summary>
    /// Envelope of every message the web page posts; MessageType picks the concrete model
    /// ("user_operation", "form_close").
    /// </summary>
    public class WebToWindowsModel
    {
        public string MessageType { get; set; }
    }

    /// <summary>
    /// The page asks to close its dialog; DialogResult "cancel" cancels, anything else confirms.
    /// Data is the page's result, handed on as JSON text.
    /// </summary>
    public class WebToWindowsCloseDialog : WebToWindowsModel
    {
        public string DialogResult { get; set; }
        public object Data { get; set; }
    }

    /// <summary>
    /// The user acted on a page control: Action names what was done, ControlId the control.
    /// </summary>
    public class WebToWindowsUserOperation : WebToWindowsModel
    {
        public string Action { get; set; }
        public string ControlId { get; set; }
        public string Data { get; set; }
    }
}
