using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.WinUtils;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;

namespace AddinAPI
{
    public static class AddinUtils
    {
        public static IAppContext AppContext { get; set; }

        /// <summary>
        /// Local Addin configuration file location on disk
        /// </summary>
        public static string AddinLocalConfigurationFile
        {
            get
            {
                // AppContext must be set before any of these helpers run. Otherwise this path
                // throws a NullReferenceException.
                return Path.Combine(
                    AppContext.AppStoragePath,
                    "addinLocalConfig.json");
            }
        }

        /// <summary>
        /// Call to remove the session key file when the user logs out
        /// </summary>
        public static void DeleteSessionFile()
        {
            string filePath = GetSessionFilePath();
            // The session file is removed on logout, so the next GetConfig call returns null until
            // the desktop app writes a new one.
            LogHelper.Info("Deleting " + filePath);
            FilesUtils.SafeDeleteFile(filePath);
        }

        /// <summary>
        /// Gets the full local path to the shared sessionKey.json that stores
        /// user sessions from Excel and Electron (backoffice)
        /// </summary>
        /// <returns></returns>
        public static string GetSessionFilePath()
        {
            // The path is per Windows user and is shared with the desktop app, which reads and
            // writes the same file.
            return Path.Combine(
                    DirectoryUtils.CurrentUserFolderPath(),
                    "TalveZoSync\\storage\\sessionKey.json");
        }

        /// <summary>
        /// Save local (per-user) configuration settings
        /// </summary>
        /// <param name="conf">Config settings for the current/local user</param>
        public static bool SetLocalConfig(AddinLocalConfiguration conf)
        {
            return FilesUtils.SaveAllTextToFile(
                AddinLocalConfigurationFile,
                JsonUtils.Serialize(conf),
                false);
        }

        /// <summary>
        /// Get local (per-user) configuration settings
        /// </summary>
        public static AddinLocalConfiguration GetLocalConfig()
        {
            // A missing file yields fresh defaults and is not created here. It is first written by
            // SetLocalConfig.
            if (!File.Exists(AddinLocalConfigurationFile))
                return NewCurrentConfig();

            AddinLocalConfiguration conf;
            try
            {
                conf = JsonUtils.Deserialize<AddinLocalConfiguration>(
                    FilesUtils.GetAllFileText(AddinLocalConfigurationFile));
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                LogHelper.Warn("Malformed " + AddinLocalConfigurationFile + ": " + ex.Message);
                conf = null;
            }
            // conf can also be null without an exception, for example when the file is empty or
            // holds the JSON literal null.
            if (conf == null)
            {
                // File is malformed (e.g. wrote while Excel was still saving): fall back to
                // defaults in memory but leave the file in place rather than deleting it.
                LogHelper.Error(
                    "Could not read " + AddinLocalConfigurationFile
                    + "; using defaults and leaving the file in place.");
                // The defaults are only returned, never written, so the unreadable file stays
                // untouched on disk.
                return NewCurrentConfig();
            }

            // Rewrite the file once when its contents are on an older schema.
            if (conf.MigrateToCurrentSchema())
                PersistMigratedConfig(conf);

            return conf;
        }

        /// <summary>
        /// New configs start at SchemaVersion 1, so they need no migration on the next read.
        /// </summary>
        private static AddinLocalConfiguration NewCurrentConfig()
        {
            return new AddinLocalConfiguration
            {
                SchemaVersion = 1
            };
        }

        // Guards against re-writing the config file on every GetLocalConfig call after a
        // failed migration (e.g. a read-only disk). One failed attempt is enough to know we
        // can't persist; subsequent reads silently serve the in-memory migrated values.
        private static bool _migrationPersistFailed;

        private static void PersistMigratedConfig(AddinLocalConfiguration config)
        {
            // The flag is static and never reset. After one failed save, migrated configs are
            // served from memory for the rest of the process.
            if (_migrationPersistFailed) return;
            if (SetLocalConfig(config)) return;

            _migrationPersistFailed = true;
            LogHelper.Error(
                "Could not persist the migrated " + AddinLocalConfigurationFile
                + "; continuing with in-memory defaults.");
        }

        /// <summary>
        /// Get params from file that was written by the WEB/Electron application
        /// </summary>
        public static ConfigSettings GetConfig()
        {
            string sessionFilePath = GetSessionFilePath();
            string commonDirectoryPath = "";

            // addinParams.json holds the user and organisation details. These are merged into the
            // session loaded from sessionKey.json.
            commonDirectoryPath = Path.Combine(DirectoryUtils.CurrentUserFolderPath(),
                "TalveZoSync\\storage\\addinParams.json");

            // If no settings come back, the user has not signed in yet, and null is returned
            // below.
            var generalSettings = JsonUtils.Deserialize<ConfigSettings>(FilesUtils.GetAllFileText(sessionFilePath));

            if (generalSettings == null)
            {
                //need to set the setting first by the user.
                LogHelper.Debug("Settings can not be found at " + sessionFilePath);
                return null;
            }

            // A usable session needs all three of these values. Any one missing means the user is
            // treated as not signed in.
            if (generalSettings.SessionId.IsNullOrWhiteSpace()
                 || generalSettings.CsrfToken.IsNullOrWhiteSpace()
                 || generalSettings.Host.IsNullOrWhiteSpace())
            {
                LogHelper.Debug("SessionId/CsrfToken/Username/Host can not be found at " + sessionFilePath);
                return null;
            }

            var additionSettings = JsonUtils.Deserialize<ConfigSettings>(FilesUtils.GetAllFileText(commonDirectoryPath));

            if (additionSettings == null)
            {
                //need to set the setting first by the user.
                LogHelper.Debug("Settings can not be found at " + sessionFilePath);
                return null;
            }

            // The merge must run before the UserName check below, because UserName comes from
            // addinParams.json, not from sessionKey.json.
            ApplyParamsToSession(generalSettings, additionSettings);

            if (generalSettings.UserName.IsNullOrWhiteSpace())
            {
                LogHelper.Error("ServerUrl/Username can not be found at " + commonDirectoryPath);
                return null;
            }

            // The settings count only while the desktop UI app runs in this Windows session, so
            // session files left by a closed app do not yield a live session.
            if (!Talvezo.DotNet.WinUtils.ProcessUtils.IsProcessRunningForCurrentSession(AppContext.UIAppExeName))
            {
                return null;
            }

            return generalSettings;
        }

        public static void ApplyParamsToSession(ConfigSettings configSettings, ConfigSettings paramSettings)
        {
            if (configSettings == null || paramSettings == null)
                return;

            configSettings.UserName = paramSettings.UserName;
            configSettings.UserFirstName = paramSettings.UserFirstName;
            configSettings.UserLastName = paramSettings.UserLastName;
            configSettings.UserPermissions = paramSettings.UserPermissions;
            configSettings.Features = paramSettings.Features;
            configSettings.UserId = paramSettings.UserId;
            configSettings.MixPanelToken = paramSettings.MixPanelToken;
            configSettings.MixPanelIngestUrl = paramSettings.MixPanelIngestUrl;
            configSettings.FiscalYear = paramSettings.FiscalYear;
            configSettings.WebView2DebuggingPort = paramSettings.WebView2DebuggingPort;
            configSettings.AnalyticsProvider = paramSettings.AnalyticsProvider;
            configSettings.Role = paramSettings.Role;
            configSettings.Name = paramSettings.Name;
            configSettings.OrganizationName = paramSettings.OrganizationName;
            configSettings.OrganizationId = paramSettings.OrganizationId;
            configSettings.OrganizationAccountId = paramSettings.OrganizationAccountId;
            configSettings.OrganizationCategory = paramSettings.OrganizationCategory;
            configSettings.IntegrationCore = paramSettings.IntegrationCore;
            configSettings.CoreInterface = paramSettings.CoreInterface;
            // IsCustomer is copied only when the params file sets it, so a value already in the
            // session file survives. Every other field is overwritten, even when the params file
            // has it as null.
            if (paramSettings.IsCustomer.HasValue)
                configSettings.IsCustomer = paramSettings.IsCustomer;
            configSettings.IsSupportUser = paramSettings.IsSupportUser;
            configSettings.ConnectFileBoxParentId = paramSettings.ConnectFileBoxParentId;
            configSettings.IsSupportingManager = paramSettings.IsSupportingManager;
            configSettings.IsLoggedAs = paramSettings.IsLoggedAs;
            configSettings.OriginalUserEmail = paramSettings.OriginalUserEmail;
            configSettings.OriginalUserRole = paramSettings.OriginalUserRole;
        }

        //Sends a message/event to the UI application
        public static void WriteCommandToCommandsFile(string command, ElectronModel data, bool preventDuplicates = false, string logLine = null)
        {
            // Creates the storage folder if it is missing, so the first command written on a fresh
            // profile has somewhere to go.
            Directory.CreateDirectory(AppContext.AppStoragePath);
            
            const string delimiter = "talvezo-delimiter";
            bool sendCommandToUi = true; //Default is to always send a command
            string commandsFile = Path.Combine(AppContext.AppStoragePath, AppContext.CommandsFile);
            // The line has the form "command talvezo-delimiter {json} -eol$". The reader in the
            // UI app has to parse this same layout, so change both sides together.
            string commandDataString = command + " " + delimiter + " " +
                                       JsonUtils.Serialize(data) + " -eol$";

            if (preventDuplicates)
            {
                var existingCommandInFile = FilesUtils.GetAllFileText(commandsFile);
                // A write is skipped only when the whole file already holds exactly this command
                // string. Any difference in the serialized data counts as a new command.
                sendCommandToUi = (existingCommandInFile != commandDataString);
            }

            if (sendCommandToUi)
            {
                LogHelper.Info("WriteCommandToCommandsFile " + commandsFile);
                // Callers can pass logLine to log a shorter or different text in place of the full
                // payload.
                LogHelper.Info(logLine ?? commandDataString);
                FilesUtils.SaveAllTextToFile(commandsFile, commandDataString, false);
            }
        }

        public static bool HasRole(string role)
        {
            string userRole = AppContext.ConfigSettings?.Role;
            // With no signed-in settings or an empty role, the user has no role at all.
            if (string.IsNullOrEmpty(userRole))
                return false;
            // Any non-negative index counts as a match, so this is a containment test, not an
            // equality test. For example, a user role of "SuperAdmin" passes HasRole("Admin").
            return userRole.IndexNoCase(role) >= 0;
        }
    }
}
