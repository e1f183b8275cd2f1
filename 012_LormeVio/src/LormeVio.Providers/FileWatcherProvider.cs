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
    /// Manages the spreadsheets under the folders the service is given (the folder path is its
    /// folder id) and sends their file permissions to the server.
    /// </summary>
    public class FileWatcherProvider : IFileWatcherProvider
    {
        private readonly IAppContext _appContext;
        private readonly string[] _folders;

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
            _folders = folders.ToArray();
            ScanFolders();
        }

        public Dictionary<string, FileState> ManagedFiles { get; } = new Dictionary<string, FileState>(StringComparer.OrdinalIgnoreCase);

        private void ScanFolders()
        {
            lock (ManagedFiles)
            {
                ManagedFiles.Clear();
                foreach (var folder in _folders.Where(Directory.Exists))
                foreach (var f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(ExcelUtils.IsExcelFile))
                    ManagedFiles[f] = new FileState {FilePath = f, FolderId = folder};
            }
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
