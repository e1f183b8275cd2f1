// Stand-in for the WebView2 control (Edge renderer can't run here): the browser environment, a profile folder and its options.
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // The real environment keeps its browser profile in the user data folder.
            if (!string.IsNullOrEmpty(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
            }
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>No browser runs here to take the arguments.</summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
    }

    public class CoreWebView2CreationProperties { }
}
