/*
 * Menu handler that opens the saved-as folder under the application storage path in Windows
 * Explorer, creating the folder first when it is missing. It extends MenuHandlerBase directly, so
 * ReportBase's enabling rules do not apply, and it stays visible when logged out.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System.Drawing;
using System.IO;
using ProcessUtils = Talvezo.DotNet.WinUtils.ProcessUtils;

namespace AddinMenu.MenuHandlers.Reports
{
    [MenuHandler(Names = new string[] { "saved_as_files", "saved_as_files_ribbon" })]
    public class SavedAsFiles : MenuHandlerBase
    {
        public override async System.Threading.Tasks.Task Do(ICallContext context)
        {
            LogHelper.Info("Saved as files entered");

            try
            {
                // The path is built on each call from the app context, so it uses whatever
                // AppStoragePath and SavedAsFolderName hold at click time.
                string savedAsPath = Path.Combine(AddinManager.AppContext.AppStoragePath, AddinManager.AppContext.SavedAsFolderName);
                if (!Directory.Exists(savedAsPath))
                {
                    LogHelper.Info($"Creating saved as directory at {savedAsPath}");
                    Directory.CreateDirectory(savedAsPath);
                }

                ProcessUtils.RunProcess(ProcessUtils.EXPLORER_EXE, savedAsPath);
            }
            catch (System.Exception e)
            {
                Ctrl.Alerts.ErrorMessage(e.Message);
            }
            finally
            {
                // This runs after success or failure, although this method never calls
                // BeginOperation itself.
                Ctrl.UI.EndOperation();
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("SavedAsFiles");
        }

        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }
    }
}
