/*
 * Holds the add-in's fixed names, its storage paths, and the connection state of the current
 * session. Most members are constants, or are derived from the machine, the assembly version and
 * the local application-data folder. Urls and RestClient are rebuilt each time ConfigSettings is
 * assigned, whether directly or through Init. The file, message, notify and service-control
 * services are null here.
 */
using System;
using System.IO;
using System.Net;
using DotNetUtils;
using RestSharp;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;

namespace AddinAPI
{
    /// <summary>
    /// The add-in's context (Excel's and PowerPoint's ribbon make one at load). The server it talks to is the Host of
    /// the signed-in session: setting ConfigSettings points Urls and RestClient at it; without a session both are null.
    /// </summary>
    public class AddinContext : IAppContext
    {
        private ConfigSettings _configSettings;

        public string ApplicationName => "TalveZoAddin";
        public string ServiceName => "LormeVio";
        public string Version => typeof(AddinContext).Assembly.GetName().Version.ToString();
        public Version ParsedVersion => typeof(AddinContext).Assembly.GetName().Version;
        /// <summary>
        /// The log, cache and payload folders all sit under AppStoragePath, so the log folder is
        /// the TalveZoAddin folder under LocalApplicationData followed by "logs".
        /// </summary>
        public string LogPath => Path.Combine(AppStoragePath, "logs");
        public string LogFileName => ApplicationName;
        public string RegPathSyncApp => @"Software\" + UIAppExeName;
        public string PipeName => "LormeVio";
        /// <summary>
        /// This path is computed once when the context is constructed; the other paths are
        /// recomputed on each read.
        /// </summary>
        public string AppStoragePath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalveZoAddin");
        public string CacheDir => Path.Combine(AppStoragePath, "cache");
        public string DrIniFile => SyncFileConfig.IniFileName;
        public string SavedAsFolderName => "SavedAs";
        public string MachineKey => Environment.MachineName;
        /// <summary>
        /// This asks DNS on every read, while MachineKey reads the machine name from the
        /// environment; the two values can differ.
        /// </summary>
        public string HostName => Dns.GetHostName();
        public string DeviceType => Environment.OSVersion.Platform.ToString();
        public SyncInterfaces.Models.Urls Urls { get; private set; }
        public IRestClient RestClient { get; private set; }
        public RestRequestSettings RequestSettings { get; set; } = new RestRequestSettings();
        public string UIAppExeName => "TalveZoSync";
        public string CommandsFile => "commands.txt";
        public string PayloadDir => Path.Combine(AppStoragePath, "payloads");
        public IFilesDao FilesDao => null;
        public IMessageHandler MessageHandler => null;
        public INotifyAPI NotifyAPI => null;
        public IServiceControlAPI ServiceControlAPI => null;
        public ILogManager LogsManager { get; set; }

        public void ShutDown() => LogHelper.ShutDown();

        /// <summary>A new session (or none): the server of its Host from now on.</summary>
        public void Init(ConfigSettings config) => ConfigSettings = config;
        /// <summary>
        /// The ConfigSettings setter does not touch this, so it keeps the previous session's value
        /// until a caller sets it again.
        /// </summary>
        public string ServerVersion { get; set; }

        public ConfigSettings ConfigSettings
        {
            get => _configSettings;
            set
            {
                _configSettings = value;
                var host = value?.Host;
                // A null config, or a blank or whitespace Host, leaves both Urls and RestClient
                // null, so callers must check for null before sending requests. Any non-blank
                // value creates new instances, even when the host is the same as before.
                Urls = host.IsNullOrWhiteSpace() ? null : new SyncInterfaces.Models.Urls(MachineKey, host);
                RestClient = host.IsNullOrWhiteSpace() ? null : new RestClientEx(host);
            }
        }
    }
}
