/*
 * Static helpers that all read the shared AppContext: they build storage paths, load and save the
 * add-in's local JSON configuration, assemble a ConfigSettings from two JSON files in the user's
 * storage folder, write commands as delimited text into a commands file and check the current
 * user's role. AppContext must be assigned before any member that reads it is called, or those
 * members throw a NullReferenceException. GetConfig combines session credentials with user details
 * from a second file and returns null whenever any required piece is absent.
 */
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using System;
using System.Web;
using RestSharp;
using SyncInterfaces.Models;
using Newtonsoft.Json;
using System.IO;
using Path = System.IO.Path;
using Talvezo.DotNet.Utils.Logging;
using SyncInterfaces.Interfaces;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.Utils.Extensions;

namespace AddinAPI
{
    public static class AddinUtils
    {
        public static IAppContext AppContext { get; set; }
        /// <summary>
        /// Recomputed on each access, so it follows any later change to AppContext.AppStoragePath.
        /// </summary>
        public static string AddinLocalConfigurationFile { get { return Path.Combine(AppContext.AppStoragePath, "addinLocalConfig.json"); } }

        public static void DeleteSessionFile()
        {
            string sessionFilePath = GetSessionFilePath();
            LogHelper.Info("Deleting " + sessionFilePath);
            FilesUtils.SafeDeleteFile(sessionFilePath, 1);
        }

        public static string GetSessionFilePath()
        {
            return Path.Combine(DirectoryUtils.CurrentUserFolderPath(), "TalveZoSync\\storage\\sessionKey.json");
        }

        public static void SetLocalConfig(AddinLocalConfiguration conf)
        {
            FilesUtils.SaveAllTextToFile(AddinLocalConfigurationFile, JsonUtils.Serialize(conf, true, false, false), false);
        }

        public static AddinLocalConfiguration GetLocalConfig()
        {
            // A missing file yields a default instance rather than null, so first-time callers
            // still get a usable object.
            if (!File.Exists(AddinLocalConfigurationFile))
            {
                return new AddinLocalConfiguration();
            }

            return JsonUtils.Deserialize<AddinLocalConfiguration>(FilesUtils.GetAllFileText(AddinLocalConfigurationFile));
        }

        public static ConfigSettings GetConfig()
        {
            var sessionFilePath = GetSessionFilePath();
            var settingsPath = "";

            settingsPath = Path.Combine(DirectoryUtils.CurrentUserFolderPath(), "TalveZoSync\\storage\\addinParams.json");


            // The session file supplies SessionId, CsrfToken and Host; all three must be non-blank
            // or the method gives up with null.
            var settings = JsonUtils.Deserialize<ConfigSettings>(FilesUtils.GetAllFileText(sessionFilePath));

            if (settings == null)
            {
                LogHelper.Debug("Settings can not be found at " + sessionFilePath);
                return null;
            }

            if (settings.SessionId.IsNullOrWhiteSpace() || settings.CsrfToken.IsNullOrWhiteSpace() || settings.Host.IsNullOrWhiteSpace())
            {
                LogHelper.Debug("SessionId/CsrfToken/Username/Host can not be found at " + sessionFilePath);
                return null;
            }

            // The params file contributes only the user, organization and feature fields copied
            // below; everything else is kept from the session file.
            var newSettings = JsonUtils.Deserialize<ConfigSettings>(FilesUtils.GetAllFileText(settingsPath));

            if (newSettings == null)
            {
                LogHelper.Debug("Settings can not be found at " + settingsPath);
                return null;
            }

            settings.UserName = newSettings.UserName;
            settings.UserFirstName = newSettings.UserFirstName;
            settings.UserLastName = newSettings.UserLastName;
            settings.UserPermissions = newSettings.UserPermissions;
            settings.Features = newSettings.Features;
            settings.MixPanelIsActive = newSettings.MixPanelIsActive;
            settings.MixPanelToken = newSettings.MixPanelToken;
            settings.FiscalYear = newSettings.FiscalYear;
            settings.WebView2DebuggingPort = newSettings.WebView2DebuggingPort;
            settings.AnalyticsProvider = newSettings.AnalyticsProvider;
            settings.Role = newSettings.Role; // user role
            settings.Name = newSettings.Name; // user full name
            settings.OrganizationName = newSettings.OrganizationName;
            settings.OrganizationId = newSettings.OrganizationId;
            settings.IsSupportUser = newSettings.IsSupportUser;
            settings.ConnectFileBoxParentId = newSettings.ConnectFileBoxParentId;
            settings.IsSupportingManager = newSettings.IsSupportingManager;
            settings.IsLoggedAs = newSettings.IsLoggedAs;

            // UserName is checked only after the copy, so a blank name in the params file rejects
            // an otherwise valid session.
            if (settings.UserName.IsNullOrWhiteSpace())
            {
                LogHelper.Error("ServerUrl/Username can not be found at " + settingsPath);
                return null;
            }

            // Even with both files valid, no settings are returned unless the UI application's
            // process is running in the current session.
            if (!ProcessUtils.IsProcessRunningForCurrentSession(AppContext.UIAppExeName))
                return null;

            return settings;
        }

        public static void WriteCommandToCommandsFile(string command, ElectronModel data, bool preventDuplicates = false)
        {
            // Ensures the storage folder exists before the write; CreateDirectory does nothing if
            // it is already there.
            Directory.CreateDirectory(AppContext.AppStoragePath);

            var isNewLine = true;
            var filePath = Path.Combine(AppContext.AppStoragePath, AppContext.CommandsFile);
            // For command "open" this gives "open talvezo-delimiter " followed by the indented
            // JSON and the " -eol$" terminator.
            var newLine = command + " talvezo-delimiter " + JsonUtils.Serialize(data, true, false, false) + " -eol$";

            if (preventDuplicates)
            {
                // Compares against the whole file text, so a duplicate is detected only when the
                // file holds exactly this one entry.
                isNewLine = FilesUtils.GetAllFileText(filePath) != newLine;
            }

            if (isNewLine)
            {
                LogHelper.Info("WriteCommandToCommandsFile " + filePath);
                LogHelper.Info(newLine);

                FilesUtils.SaveAllTextToFile(filePath, newLine, false);
            }
        }

        public static bool HasRole(string role)
        {
            string userRole = AppContext.ConfigSettings?.Role;

            // A missing ConfigSettings or an empty role means no role matches.
            if (String.IsNullOrEmpty(userRole))
            {
                return false;
            }

            // Any match position from IndexNoCase at zero or above counts, so the role may appear
            // anywhere within the stored string.
            return userRole.IndexNoCase(role) >= 0;
        }
    }
}
