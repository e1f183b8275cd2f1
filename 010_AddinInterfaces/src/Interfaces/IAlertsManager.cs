namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// User-facing messages at three levels; text comes through ResourceManager.
    /// </summary>
    public interface IAlertsManager
    {
        IResourceManager ResourceManager { get; set; }
        void InfoMessage(string msg);

        void WarnMessage(string msg);

        void ErrorMessage(string msg);

        /// <summary>
        /// With useCancel the user may decline; true when they confirm.
        /// </summary>
        bool ErrorMessage(string msg, bool useCancel, string okButtonCaption = null, string cancelButtonCaption = null, string title = null);
    }
}
