using System.Threading.Tasks;
using AddinUI.WebFormModels;

namespace AddinUI
{
    /// <summary>
    /// A dialog or pane whose content is a web page shown in an AddinWebView2.
    /// </summary>
    public interface IHtmlDialog
    {
        Task InitializeAsync(bool connectControl = true);
        string GetSource();
        void LoadData(object data);
        void EnableDisable(WindowsToWebEnableDisableData data);
        void Update(object data);
    }
}
