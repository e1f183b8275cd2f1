/*
 * Declares user messages: info, warning and error share one signature with an optional cancel
 * button, optional captions and an optional title, and each returns a bool.
 */
namespace AddinInterfaces.Interfaces
{
    public interface IAlertsManager
    {
        IResourceManager ResourceManager { get; set; }
        bool AllowShowErrorsToTheUser { get; set; }
        bool InfoMessage(string msg, bool useCancel = false, string okButtonCaption = null, string cancelButtonCaption = null, string title = null);

        bool WarnMessage(string msg, bool useCancel = false, string okButtonCaption = null, string cancelButtonCaption = null, string title = null);

        bool ErrorMessage(string msg, bool useCancel = false, string okButtonCaption = null, string cancelButtonCaption = null, string title = null);
    }
}
