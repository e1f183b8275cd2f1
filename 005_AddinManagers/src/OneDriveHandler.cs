/*
 * Maps a file path given as a OneDrive or SharePoint web address to the matching file in a locally
 * synced folder, and otherwise returns the path unchanged. Init fills a list of candidates from
 * the current user's registry, first the OneDrive accounts and then the sync engine providers,
 * each pairing a local directory with a remote root, and gives each candidate a set of detector
 * suffixes. TryResolveLocal then tries the explicitly configured endpoint and local root, then
 * every candidate with every detector, and falls back to the input path. Init has to run first,
 * since it creates the candidate list that resolution reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using RegistryUtils = Talvezo.DotNet.WinUtils.RegistryUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.WinUtils;
using Microsoft.Win32;

namespace AddinManagers
{
    public class OneDriveHandler : IAddinFilePathResolver
    {
        /// <summary>
        /// Filled only by Init through the two registry loaders; an entry equal to an existing one
        /// under OneDriveModel.Comparer is not added.
        /// </summary>
        protected List<OneDriveModel> _oneDriveCandidates;

        public string OneDriveEndPointUriLocalConfig { get; set; }
        public string OneDriveLocalRootDirLocalConfig { get; set; }
        public string OneDriveRemotePrefixDir { get; set; }

        public void Init()
        {
            _oneDriveCandidates = new List<OneDriveModel>();

            if (!OneDriveEndPointUriLocalConfig.IsNullOrWhiteSpace())
            {
                // Trailing slashes are removed so that the endpoint joins cleanly with
                // OneDriveRemotePrefixDir in TryExplicitUserSettings.
                OneDriveEndPointUriLocalConfig = OneDriveEndPointUriLocalConfig.TrimEnd("/");
            }

            // Accounts load before sync engine providers, so account entries win duplicate checks
            // and are tried first during resolution.
            LoadRegistryOneDriveAccounts();
            LoadRegistrySyncEngineProviders();

            foreach (OneDriveModel oneDriveCandidate in _oneDriveCandidates)
            {
                // Detectors are suffixes appended to RemoteRoot before it is stripped from the
                // URL; the empty one tries the bare root first.
                oneDriveCandidate.Detectors.Add("");
                oneDriveCandidate.Detectors.Add("/Documents/");
                oneDriveCandidate.Detectors.Add("/Shared Documents/");
                if (!oneDriveCandidate.AccountId.IsNullOrWhiteSpace())
                {
                    oneDriveCandidate.Detectors.Add("/" + oneDriveCandidate.AccountId + "/");
                }

                LogHelper.Info("One drive: url=" + oneDriveCandidate.RemoteRoot + " dir=" + oneDriveCandidate.LocalDirectory + " detectors=" + string.Join(",", oneDriveCandidate.Detectors));
            }
        }


        public string TryResolveLocal(string tryPath)
        {
            string resolved = null;

            try
            {

                // Paths that are already local, or any path when no candidates were found, are
                // returned as given.
                if (FilesUtils.IsLocalFile(tryPath) || _oneDriveCandidates.IsNullOrEmpty())
                {
                    resolved = tryPath;
                }
                else
                {
                    // Returns null when nothing is configured or found, and File.Exists(null) is
                    // false, so that case falls through to the registry candidates.
                    resolved = TryExplicitUserSettings(tryPath);

                    if (!File.Exists(resolved))
                    {
                        // When no candidate file exists, the original path is kept.
                        resolved = TryLocalOneDriveCandidates(tryPath) ?? tryPath;
                    }
                }

            }
            catch (Exception exception)
            {
                // On any error the caller still gets the input path back.
                exception.LogExceptionError("FilePath set error " + tryPath);
                resolved = tryPath;
            }

            return resolved;
        }

        /// <summary>
        /// A provider is added only if MountPoint names an existing directory and the value named
        /// by urlKeyName is not blank. CID is optional; when present it becomes AccountId, which
        /// adds an extra detector in Init.
        /// </summary>
        protected void TryAddProvider(string accountRoot, string urlKeyName)
        {
            LogHelper.Info("TryAddProvider: " + accountRoot);
            string mountPoint = RegistryUtils.Read3264ValueAsString(RegistryHive.CurrentUser, accountRoot, "MountPoint");

            if (mountPoint.IsNullOrWhiteSpace())
            {
                LogHelper.Info("Directory is blank");
                return;
            }

            if (!Directory.Exists(mountPoint))
            {
                LogHelper.Warn("Directory " + mountPoint + " does not exist.");
                return;
            }

            string webUrl = RegistryUtils.Read3264ValueAsString(RegistryHive.CurrentUser, accountRoot, urlKeyName);
            if (webUrl.IsNullOrWhiteSpace())
            {
                LogHelper.Info("Service endpoint is blank");
                return;
            }

            string accoundId = RegistryUtils.Read3264ValueAsString(RegistryHive.CurrentUser, accountRoot, "CID");
            if (!accoundId.IsNullOrWhiteSpace())
            {
                LogHelper.Info("Account id " + accoundId);
            }

            OneDriveModel odm = new OneDriveModel()
            {
                LocalDirectory = mountPoint,
                RemoteRoot = webUrl,
                AccountId = accoundId
            };

            // Called once with WebUrl and once with UrlNamespace for the same key, so both entries
            // survive when their values differ under the comparer.
            if (!_oneDriveCandidates.Contains(odm, OneDriveModel.Comparer))
            {
                _oneDriveCandidates.Add(odm);
            }
        }

        protected virtual void LoadRegistrySyncEngineProviders()
        {
            string root = @"Software\SyncEngines\Providers";
            LogHelper.Info("Trying to enum sync engine providers");
            var entries = RegistryUtils.Enum3264Keys(RegistryHive.CurrentUser, root);

            if (entries == null)
            {
                return;
            }

            foreach (string engine in entries)
            {
                var types = RegistryUtils.Enum3264Keys(RegistryHive.CurrentUser, root + @"\" + engine);
                foreach (string type in types)
                {
                    // For example Software\SyncEngines\Providers\<engine>\<type>, the key that
                    // holds MountPoint, WebUrl, UrlNamespace and CID.
                    string accountRoot = root + @"\" + engine + @"\" + type;
                    TryAddProvider(accountRoot, "WebUrl");
                    TryAddProvider(accountRoot, "UrlNamespace");
                }
            }

            return;
        }

        protected virtual void LoadRegistryOneDriveAccounts()
        {
            LogHelper.Info("Trying to enum One Drive accounts.");
            var accounts = RegistryUtils.Enum3264Keys(RegistryHive.CurrentUser, @"Software\Microsoft\OneDrive\Accounts");

            if (accounts == null)
            {
                return;
            }

            foreach (string possibleAccount in accounts)
            {
                LogHelper.Info("Trying " + possibleAccount);
                // UserFolder holds the local root of the synced account.
                string folder = RegistryUtils.Read3264ValueAsString(RegistryHive.CurrentUser, @"Software\Microsoft\OneDrive\Accounts\" + possibleAccount, "UserFolder");

                if (folder.IsNullOrWhiteSpace())
                {
                    LogHelper.Info("Directory is blank");
                    continue;
                }

                if (!Directory.Exists(folder))
                {
                    LogHelper.Warn("Directory " + folder + " does not exist.");
                    continue;
                }

                // RemoteRoot may be blank here; TryLocalOneDriveCandidates skips such candidates.
                string sep = TryResolveOneDriveRoot(possibleAccount);

                OneDriveModel odm = new OneDriveModel()
                {
                    LocalDirectory = folder,
                    RemoteRoot = sep
                };


                if (!_oneDriveCandidates.Contains(odm, OneDriveModel.Comparer))
                {
                    _oneDriveCandidates.Add(odm);
                }
            }

            return;
        }

        private string TryResolveOneDriveRoot(string possibleAccount)
        {
            string sep = RegistryUtils.Read3264ValueAsString(RegistryHive.CurrentUser, @"Software\Microsoft\OneDrive\Accounts\" + possibleAccount, "ServiceEndpointUri");

            if (!sep.IsNullOrWhiteSpace())
            {
                LogHelper.Info("ServiceEndpointUri " + sep + " before.");
                sep = sep.Substring(0, sep.LastIndexOf('/'));
                LogHelper.Info("ServiceEndpointUri " + sep + " after.");
            }

            return sep;
        }

        private string TryDetectFile(OneDriveModel oneDrivePath, string tryPath, string extraReplace)
        {
            try
            {
                string remoteRoot = oneDrivePath.RemoteRoot + extraReplace;

                string localRemove = tryPath.ReplaceCaseInsensitive(remoteRoot, "");
                LogHelper.Info("Dir (remote root) after replace is " + localRemove + " remoteRoot=" + oneDrivePath.RemoteRoot);

                if (FilesUtils.IsLocalFile(localRemove))
                {
                    // Leading slashes are trimmed because Path.Combine discards the directory when
                    // the second part is rooted, and "/x.docx" counts as rooted on Windows.
                    string localPath = Path.Combine(oneDrivePath.LocalDirectory, localRemove.TrimStart('/'));
                    localPath = DirectoryUtils.NormalizePath(localPath);
                    LogHelper.Info("TryDetectFile: Checking local file candidate: " + localPath);
                    // Existence is not checked here; the caller tests File.Exists on the result.
                    return localPath;
                }
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("TryDetectFile");
            }

            // Null means the remainder was not a local path or an error occurred.
            return null;
        }

        private string TryLocalOneDriveCandidates(string tryPath)
        {
            string resolved = null;

            foreach (OneDriveModel oneDrivePath in _oneDriveCandidates)
            {
                try
                {
                    if (oneDrivePath.RemoteRoot.IsNullOrWhiteSpace())
                    {
                        continue;
                    }

                    // Detectors are tried in the order Init added them: bare root, "/Documents/",
                    // "/Shared Documents/", then the account id.
                    foreach (string detector in oneDrivePath.Detectors)
                    {
                        string candidate = TryDetectFile(oneDrivePath, tryPath, detector);
                        if (File.Exists(candidate))
                        {
                            LogHelper.Info("Found file for OneDrive local=" + candidate + " remote=" + tryPath);
                            // The first existing file wins, in candidate order and then detector
                            // order.
                            return candidate;
                        }
                    }
                }
                catch (Exception exception)
                {
                    exception.LogExceptionError("OneDrive FilePath error " + tryPath);
                    // The loop continues after an error, so a later candidate can still return a
                    // match; otherwise the input path is returned instead of null.
                    resolved = tryPath;
                }
            }

            return resolved;
        }

        private string TryExplicitUserSettings(string tryPath)
        {
            string resolved = null;
            // Both the endpoint and the local root must be set for the explicit mapping to apply.
            if (!OneDriveEndPointUriLocalConfig.IsNullOrEmpty() && !OneDriveLocalRootDirLocalConfig.IsNullOrEmpty())
            {
                LogHelper.Info("Using local config data filePath=" + tryPath + " EndPointUri=" + OneDriveEndPointUriLocalConfig + " LocalRoot=" + OneDriveLocalRootDirLocalConfig);
                tryPath = tryPath.ReplaceCaseInsensitive(OneDriveEndPointUriLocalConfig + OneDriveRemotePrefixDir, OneDriveLocalRootDirLocalConfig);
                if (File.Exists(tryPath))
                {
                    LogHelper.Info("Found file for OneDrive (local config): " + tryPath);
                    // Only a path that exists is normalized and returned.
                    resolved = DirectoryUtils.NormalizePath(tryPath);
                }
                else
                {
                    LogHelper.Info("File NOT found for OneDrive (local config): " + tryPath);
                }
            }
            // Null tells TryResolveLocal to go on to the registry candidates.
            return resolved;
        }
    }
}
