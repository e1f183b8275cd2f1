// Stand-in for the WebView2 control (Edge renderer can't run here): the browser environment, a profile folder and its options.
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            BrowserExecutableFolder = browserExecutableFolder;
            UserDataFolder = userDataFolder;
            Options = options ?? new CoreWebView2EnvironmentOptions();
        }

        public string BrowserExecutableFolder { get; }
        public string UserDataFolder { get; }
        public CoreWebView2EnvironmentOptions Options { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // The real environment keeps its browser profile in the user data folder.
            if (!string.IsNullOrEmpty(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
            }
            return Task.FromResult(new CoreWebView2Environment(browserExecutableFolder, userDataFolder, options));
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2CreationProperties
    {
        public string BrowserExecutableFolder { get; set; }
        public string UserDataFolder { get; set; }
        public string AdditionalBrowserArguments { get; set; }
    }
}
