/*
 * Builds the service's shared context: the server URLs and REST client from the ServerUrl setting,
 * a cache folder under the temp path, and the file-records DAO. Most members are fixed names or
 * paths; ConfigSettings, ServerVersion, RequestSettings and LogsManager are settable and filled
 * later, ConfigSettings through Init.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using DotNetUtils;
using LormeVio.DB;
using RestSharp;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using SyncInterfaces.Urls;

namespace LormeVio
{
    /// <summary>
    /// The running service's context. The server address and pipe name are settings
    /// (LormeVio.exe.config, appSettings ServerUrl and PipeName).
    /// </summary>
    public class AppContext : IAppContext
    {
        public AppContext(INotifyAPI notifyAPI, IServiceControlAPI serviceControlAPI, IMessageHandler messageHandler)
        {
            NotifyAPI = notifyAPI;
            ServiceControlAPI = serviceControlAPI;
            MessageHandler = messageHandler;
            // Creating the cache folder also creates its parent, where the DAO's files.json
            // (CacheDir/..) is written, so the DAO's first write finds its folder.
            Directory.CreateDirectory(CacheDir);
            // Falls back to a local address when the ServerUrl setting is missing.
            Urls = new Urls(ConfigurationManager.AppSettings["ServerUrl"] ?? "http://127.0.0.1:5081/");
            RestClient = new RestClient(Urls.Machine);
            // files.json sits beside the cache folder, not inside it.
            FilesDao = new FilesDao(Path.Combine(CacheDir, "..", "files.json"));
        }

        public string ApplicationName => "LormeVio";
        public string ServiceName => "LormeVio";
        /// <summary>
        /// Both come from this assembly's version; Version is its string form.
        /// </summary>
        public string Version => typeof(AppContext).Assembly.GetName().Version.ToString();
        public Version ParsedVersion => typeof(AppContext).Assembly.GetName().Version;
        public string LogPath => Path.GetTempPath();
        public string LogFileName => "LormeVio";
        public string RegPathSyncApp => @"Software\" + ApplicationName;
        public void ShutDown() => DotNetUtils.LogHelper.ShutDown();
        /// <summary>
        /// Falls back to the service name when PipeName is not set.
        /// </summary>
        public string PipeName => ConfigurationManager.AppSettings["PipeName"] ?? "LormeVio";
        /// <summary>
        /// Both lie under the temp folder, so the paths depend on the account the service runs as.
        /// </summary>
        public string AppStoragePath { get; } = Path.Combine(Path.GetTempPath(), "LormeVio");
        public string SavedAsFolderName => "SavedAs";
        public string CacheDir { get; } = Path.Combine(Path.GetTempPath(), "LormeVio", "cache");
        public string DrIniFile => SyncFileConfig.IniFileName;
        public string MachineKey => Environment.MachineName;
        public string HostName => Dns.GetHostName();
        public string DeviceType => Environment.OSVersion.Platform.ToString();
        public Urls Urls { get; }
        public IRestClient RestClient { get; }
        public RestRequestSettings RequestSettings { get; set; } = new RestRequestSettings { RestRequestTraceFormat = "lormevio-{0}" };
        public string UIAppExeName => "TalveZoSync";
        public string CommandsFile => "commands.txt";
        public string PayloadDir => Path.Combine(CacheDir, "payloads");
        public ConfigSettings ConfigSettings { get; set; }
        public string ServerVersion { get; set; }
        public void Init(ConfigSettings config) => ConfigSettings = config;
        public IFilesDao FilesDao { get; }
        public IMessageHandler MessageHandler { get; }
        public INotifyAPI NotifyAPI { get; }
        public IServiceControlAPI ServiceControlAPI { get; }
        public ILogManager LogsManager { get; set; }
    }
}
