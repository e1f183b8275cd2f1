/*
 * Hosts an AddinWebView2 that shows a fixed help page. On Load, InitializeAsync starts the web
 * view with a cache folder under the app storage path and the debugging port from the config
 * settings. Ctrl must be set before the control loads. The LoadData, EnableDisable and Update
 * members have empty bodies.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinInterfaces.Models;
using AddinUI;
using AddinUI.WebFormModels;

namespace AddinMenu.MenuHandlers.Help
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public partial class HelpControl : UserControl, IHtmlDialog
    {
        public ControlObjects Ctrl { get; set; }

        public HelpControl()
        {
            InitializeComponent();
            WebView2 = webView;
        }

        private async void HelpControl_Load(object sender, System.EventArgs e)
        {
            
            await InitializeAsync();
        }

        protected override void OnHandleDestroyed(System.EventArgs e)
        {
            
        }

        public AddinWebView2 WebView2 { get; set; }

        /// <summary>
        /// Passing false returns without starting the web view, leaving it uninitialized.
        /// </summary>
        public async Task InitializeAsync(bool connectControl = true)
        {
            if (!connectControl)
            {
                return;
            }

            // The cache folder is "edge_cache" under the app storage path.
            var cacheFolder = System.IO.Path.Combine(Ctrl.AppContext.AppStoragePath, "edge_cache");

            await WebView2.InitializeAsync(cacheFolder, GetSource(),
                Ctrl.AddinManager.AppContext.ConfigSettings.WebView2DebuggingPort);
        }

        public string GetSource()
        {
            return "addin-help/dynamic-ranges-help/index.html";
        }

        public void LoadData(object data)
        {

        }

        public void EnableDisable(WindowsToWebEnableDisableData data)
        { 
        }

        public void Update(object data)
        {

        }
    }
}
