using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoMapper;
using DotNetUtils;
using RestSharp;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using Talvezo.DotNet.WinUtils;

namespace LormeVio.Providers
{
    /// <summary>
    /// Manages the spreadsheets under the root folders the service is given. The roots sync by
    /// themselves with their subfolders; a folder's own config file (its folder id and AutoSync)
    /// comes first, else the root's path is the folder id. Watches the roots for file events,
    /// polls them every time the sync manager asks, and sends the files' permissions to the server.
    /// </summary>
    public class FileWatcherProvider : IFileWatcherProvider
    {
        private readonly IAppContext _appContext;
        private readonly List<string> _folders;
        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();

        static FileWatcherProvider()
        {
            Mapper.Initialize(cfg => cfg.CreateMap<ObjectPermission, ConnectionPermission>()
                .ForMember(c => c.domain, o => o.MapFrom(p => p.AccountInfo.Domain))
                .ForMember(c => c.name, o => o.MapFrom(p => p.AccountInfo.Name))
                .ForMember(c => c.type, o => o.MapFrom(p => p.AccountInfo.SidType.ToString()))
                .ForMember(c => c.control_type, o => o.MapFrom(p => p.ControlType.ToString()))
                .ForMember(c => c.permissions, o => o.MapFrom(p => p.Perms.ToString())));
        }

        public FileWatcherProvider(IAppContext appContext, IEnumerable<string> folders)
        {
            _appContext = appContext;
            _folders = folders.Select(Path.GetFullPath).ToList();
            ScanFolders();
        }

        public event FileSystemEventHandler FileChanged;
        public event FileSystemEventHandler FileCreated;
        public event FileSystemEventHandler FileRenamed;
        public event FileSystemEventHandler FileDeleted;
        public event ErrorEventHandler FileWatchError;
        public event EventHandler<FileState> FileChangedPolling;
        public event Action<List<FileReport>> FileDisconnectedFromServer;
        public event Action<List<FileReport>> FileConnectedFromServer;
        public event Action<List<FileReport>> FileConfigUpdatedFromServer;

        public Dictionary<string, FileState> ManagedFiles { get; } = new Dictionary<string, FileState>(StringComparer.OrdinalIgnoreCase);

        private string RootOf(string path) =>
            _folders.FirstOrDefault(f => path.Equals(f, StringComparison.OrdinalIgnoreCase) ||
                                         path.StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

        private FileState StateOf(string filePath)
        {
            var config = SyncFileConfig.TryInitConfigFile(Path.GetDirectoryName(filePath));
            return new FileState {
                FilePath = filePath,
                FolderId = config?.FolderID ?? RootOf(filePath),
                AutoSyncFolder = config?.AutoSync ?? true
            };
        }

        private void ScanFolders()
        {
            lock (ManagedFiles)
            {
                ManagedFiles.Clear();
                foreach (var folder in _folders.Where(Directory.Exists))
                foreach (var f in GetFilesUnderDirectory(folder))
                    ManagedFiles[f] = StateOf(f);
            }
        }

        /// <summary>
        /// A root without a config gets one, syncing by itself, with its path as folder id.
        /// </summary>
        public void Init()
        {
            foreach (var folder in _folders.Where(Directory.Exists))
            {
                if (SyncFileConfig.GetConfig(folder) == null)
                    SyncFileConfig.WriteIniFromSyncLocation(folder, true, folder);
                var watcher = new FileSystemWatcher(folder) {IncludeSubdirectories = true};
                watcher.Changed += (s, e) => FileChanged?.Invoke(s, e);
                watcher.Created += (s, e) => FileCreated?.Invoke(s, e);
                watcher.Deleted += (s, e) => FileDeleted?.Invoke(s, e);
                watcher.Renamed += (s, e) => FileRenamed?.Invoke(s, e);
                watcher.Error += (s, e) => FileWatchError?.Invoke(s, e);
                _watchers.Add(watcher);
            }
        }

        public void Start()
        {
            _watchers.ForEach(w => w.EnableRaisingEvents = true);
        }

        public void End()
        {
            _watchers.ForEach(w => w.Dispose());
            _watchers.Clear();
        }

        /// <summary>
        /// Rescans the folders and raises FileChangedPolling for every managed file; the sync
        /// loop skips those whose date the local DB already holds.
        /// </summary>
        public void UpdateConnection()
        {
            ScanFolders();
            List<FileState> files;
            lock (ManagedFiles)
                files = ManagedFiles.Values.ToList();
            foreach (var f in files)
                FileChangedPolling?.Invoke(this, f);
        }

        public void DoServerPollingNow()
        {
            UpdateConnection();
        }

        /// <summary>
        /// A spreadsheet, not a temp file, whether or not it still exists.
        /// </summary>
        public bool IsValidFileForSync(string filePath)
        {
            return ExcelUtils.IsExcelFile(filePath);
        }

        /// <summary>
        /// True when the local DB holds no sync of this file at this modified time.
        /// </summary>
        public bool IsValidFileFromLocalDB(string filePath, DateTime fileModifiedTime)
        {
            return _appContext.FilesDao.Get(filePath)?.FileModifiedTime != fileModifiedTime;
        }

        public void CommitFile(string filePath, DateTime fileModifiedTime, string documentId, DateTime? recordModifiedTime)
        {
            LogHelper.Info($"Committed {filePath} modified={fileModifiedTime} document={documentId}");
            lock (ManagedFiles)
                ManagedFiles[filePath] = StateOf(filePath);
        }

        public void ReportError(CustomSyncObject customSyncObject, string text)
        {
            LogHelper.Error($"Data query {customSyncObject.DataQueryId}: {text}");
        }

        public void AddToDeletedConfigFiles(string configFile)
        {
            LogHelper.Info($"Config {configFile} is gone, rescanning");
            ScanFolders();
        }

        public void TryAddLocalDirectory(string dir)
        {
            if (RootOf(dir) == null)
                _folders.Add(Path.GetFullPath(dir));
            ScanFolders();
        }

        public FolderRootSettings GetFolderRootSettings(string dir)
        {
            return RootOf(dir) == null ? null : new FolderRootSettings {AutoSync = true, FolderIncludeSub = true};
        }

        /// <summary>
        /// Excel saves to a temp name and renames it over the workbook: the content changed.
        /// </summary>
        public bool IsFileChanged(string fullPath, string oldFullPath)
        {
            return IsValidFileForSync(fullPath) && !ExcelUtils.IsExcelFile(oldFullPath);
        }

        public bool IsFileRenamed(string fullPath, string oldFullPath)
        {
            return IsValidFileForSync(fullPath) && ExcelUtils.IsExcelFile(oldFullPath);
        }

        public bool RenameFileBox(string oldFullPath, string fullPath)
        {
            lock (ManagedFiles)
            {
                if (!ManagedFiles.Remove(oldFullPath))
                    return false;
                ManagedFiles[fullPath] = StateOf(fullPath);
                return true;
            }
        }

        public bool RenameFolder(string oldFullPath, string fullPath)
        {
            lock (ManagedFiles)
            {
                var moved = ManagedFiles.Keys.Where(k => k.StartsWith(oldFullPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var old in moved)
                {
                    ManagedFiles.Remove(old);
                    var path = fullPath + old.Substring(oldFullPath.Length);
                    ManagedFiles[path] = StateOf(path);
                }
                return moved.Any();
            }
        }

        public IEnumerable<string> GetFilesUnderDirectory(string dir)
        {
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Where(IsValidFileForSync);
        }

        /// <summary>
        /// This provider runs no connection tests, so there is nothing to cancel.
        /// </summary>
        public void CancelRunningTests()
        {
        }

        /// <summary>
        /// Reads each managed file's permissions again and posts them all in one request. A file
        /// whose permissions can't be read is sent with has_error and the reason. The folders are
        /// rescanned first, so every call sends the full current set.
        /// </summary>
        public bool UpdatePhysicalFilesPermissions(bool force)
        {
            ScanFolders();
            List<FileState> files;
            lock (ManagedFiles)
                files = ManagedFiles.Values.ToList();

            var perms = files.Select(f => {
                var p = new PhysicalConnectionPermission {location_uuid = f.FolderId, filename = f.FilePath};
                try {
                    var objectPermissions = new ObjectPermissions();
                    Permissions.GetFileOrDirectoryPermissions(f.FilePath, Permissions.CommonSids, objectPermissions);
                    p.connection_permissions = ConnectionPermission.FromObjectPermissionsToServerJSON(objectPermissions);
                } catch (Exception e) {
                    p.has_error = true;
                    p.error_info = e.Message;
                }
                return p;
            }).ToList();

            var request = new RestRequest(_appContext.Urls.PhysicalFilesPermissions, Method.POST);
            request.AddParameter(Utils.APPLICATION_JSON, Utils.SerializeJSON(perms), ParameterType.RequestBody);
            var r = _appContext.RestClient.Execute(request);
            LogHelper.Info($"Sent permissions of {perms.Count} files, status {r.StatusCode}");
            return r.IsSuccessful();
        }
    }
}
