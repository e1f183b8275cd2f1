using DotNetUtils;
using RestSharp;
using SyncInterfaces.Models;
using SyncInterfaces.Urls;

namespace SyncInterfaces.Interfaces {
    /// <summary>
    /// What a running sync service shares with its parts: names, folders, the server it talks to
    /// and the objects that carry messages and logs.
    /// </summary>
    public interface IAppContext {
        string ApplicationName { get; }
        string ServiceName { get; }
        string Version { get; }
        System.Version ParsedVersion { get; }
        string LogPath { get; }
        string LogFileName { get; }
        /// <summary>
        /// The desktop app's key under HKEY_CURRENT_USER (its InstallDir).
        /// </summary>
        string RegPathSyncApp { get; }
        void ShutDown();
        string PipeName { get; }
        string CacheDir { get; }
        string AppStoragePath { get; }
        string DrIniFile { get; }
        /// <summary>The folder, under AppStoragePath, that keeps the copies of files saved under another name.</summary>
        string SavedAsFolderName { get; }
        string MachineKey { get; }
        string HostName { get; }
        string DeviceType { get; }
        Models.Urls Urls { get; }
        IRestClient RestClient { get; }
        RestRequestSettings RequestSettings { get; set; }
        string UIAppExeName { get; }
        string CommandsFile { get; }
        string PayloadDir { get; }
        ConfigSettings ConfigSettings { get; set; }
        /// <summary>The backend's version, as its version route last gave it.</summary>
        string ServerVersion { get; set; }
        void Init(ConfigSettings config);
        IFilesDao FilesDao { get; }
        IMessageHandler MessageHandler { get; }
        INotifyAPI NotifyAPI { get; }
        IServiceControlAPI ServiceControlAPI { get; }
        ILogManager LogsManager { get; set; }
    }
}
