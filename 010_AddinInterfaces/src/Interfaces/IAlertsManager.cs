namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// User-facing messages at three levels; text comes through ResourceManager.
    /// </summary>
    public interface IAlertsManager
    {
        IResourceManager ResourceManager { get; set; }
        bool InfoMessage(string msg, bool useCancel = false, string okButtonCaption = null, string cancelButtonCaption = null, string title = null);

        bool WarnMessage(string msg, bool useCancel = false, string okButtonCaption = null, string cancelButtonCaption = null, string title = null);

        void ErrorMessage(string msg);

        /// <summary>
        /// With useCancel the user may decline; true when they confirm.
        /// </summary>
        bool ErrorMessage(string msg, bool useCancel, string okButtonCaption = null, string cancelButtonCaption = null, string title = null);
    }
}
