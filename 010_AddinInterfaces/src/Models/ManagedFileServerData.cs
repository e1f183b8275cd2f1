/*
 * Holds one workbook's client-side state: the server's Document and DocumentVersion records, the
 * users who have the file open, AI query registries and the ribbon filter objects. Setting
 * FilePath resolves LocalPath, mapping a remote address to a synced local copy through a local
 * config override or the directories passed to the constructor. Server replies go through
 * LoadFromDocumentResponse and LoadFromOpenFilesReports, which return true when the ribbon should
 * be redrawn. Ribbon filter changes renumber RibbonFilters through SortAll and raise events on
 * FilterEventsPublisher, so that publisher and the filter sources must be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Filters;
using DotNetUtils;
using SyncInterfaces.Helpers;
using SyncInterfaces.Models;
using Talvezo.DotNet.WinUtils;

namespace AddinInterfaces.Models
{
    public class ManagedFileServerData
    {
        /// <summary>
        /// Synced folder mappings, searched in order by the FilePath setter; when null or empty,
        /// FilePath is used as LocalPath unchanged.
        /// </summary>
        private readonly List<OneDriveModel> _localDirectories;
        private string _filePath;

        /// <summary>
        /// Keyed by each object's GetKey(); the dictionary's enumeration order decides the
        /// IndexOnRibbon numbers that SortAll assigns.
        /// </summary>
        public Dictionary<string, IRibbonObject> RibbonFilters { get; set; } = new Dictionary<string, IRibbonObject>();
        public OpenedUsers OpenedUsers { get; private set; } = new OpenedUsers();
        /// <summary>When the other users who have the file open were last confirmed (null: never, so the list is not to be trusted).</summary>
        public DateTime? LastOpenedUsersUtc { get; private set; }

        /// <summary>Takes the users the server reports having the file open; true when the list changed.</summary>
        public bool ApplyOpenedBy(OpenedUsers openedUsers)
        {
            // A null report counts as an empty list, so it reports a change only when the current
            // signature differs from an empty list's.
            var users = openedUsers ?? new OpenedUsers();
            var changed = OpenedUsers == null || OpenedUsers.Signature != users.Signature;
            OpenedUsers = users;
            // The timestamp is refreshed even when the list is unchanged, since it records the
            // last confirmation, not the last change.
            LastOpenedUsersUtc = DateTime.UtcNow;
            return changed;
        }
        public bool IsOpened { get; private set; } = true;
        /// <summary>The file's AI prompt and forecast queries by query id (answered or pending), as its worksheet functions registered them.</summary>
        public System.Collections.Concurrent.ConcurrentDictionary<string, object> AIQueries { get; } = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();
        public System.Collections.Concurrent.ConcurrentDictionary<string, object> AIForecastQueries { get; } = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();

        public ManagedFileServerData(List<OneDriveModel> dirs)
        {
            _localDirectories = dirs;
        }

        /// <summary>
        /// These three must be set before the ribbon filter methods run, as those methods call them
        /// without null checks.
        /// </summary>
        public IFilterEventsPublisher FilterEventsPublisher { get; set; }
        public IFilterStorage TableFilterStorage { get; set; }
        public IFilters Filters { get; set; }
        /// <summary>
        /// Both values must be non-empty for the override in the FilePath setter to apply, and they
        /// are read there, so set them before FilePath.
        /// </summary>
        public string OneDriveEndPointUriLocalConfig { get; set; }
        public string OneDriveLocalRootDirLocalConfig { get; set; }

        public Document Document { get; private set; }
        public DocumentVersion DocumentVersion { get; private set; }
        public SyncFileConfig SyncFileConfig { get; private set; }
        public bool IsDocumentLocationBased => Document != null && Document.location_based;
        public bool IsReadOnly { get; set; }
        public bool ShouldRefreshTemplate { get; set; }
        public string RefreshReason { get; set; }

        public void ReportOpen(bool isOpen) => IsOpened = isOpen;

        /// <summary>
        /// Uses the bucket name when it is set, otherwise the document name, and "" when no
        /// document has been loaded.
        /// </summary>
        public string FileBoxName
        {
            get
            {
                if (Document == null)
                {
                    return "";
                }
                if (Document.bucket_name.IsNullOrWhiteSpace())
                {
                    return Document.name;
                }
                return Document.bucket_name;
            }
        }

        /// <summary>
        /// True when the workbook runs from a web address (not a local file): the add-in writes the
        /// copy at LocalPath itself.
        /// </summary>
        public bool WorkbookCopyNeeded => !string.IsNullOrEmpty(_filePath) && !_filePath.IsLocalFile();

        public bool AmIOwner => Document != null && Document.IsOwner;
        public bool CanISubmit => Document != null && Document.CanSubmit;

        public string FilePath
        {
            get => _filePath;
            // Resolves LocalPath as a side effect. When no candidate file is found and nothing
            // throws, LocalPath keeps whatever value it held before this assignment.
            set
            {
                _filePath = value;
                try
                {
                    // Local files, and the case where no synced folders are known, need no
                    // mapping.
                    if (_filePath.IsLocalFile() || _localDirectories.IsNullOrEmpty())
                    {
                        LocalPath = _filePath;
                    }
                    else //normalize to local path
                    {
                        //allow overriding the end point URI
                        if (!OneDriveEndPointUriLocalConfig.IsNullOrEmpty() &&
                            !OneDriveLocalRootDirLocalConfig.IsNullOrEmpty())
                        {
                            var localPath = FilePath;

                            LogHelper.Info(
                                $"Using local config data filePath={localPath} EndPointUri={OneDriveEndPointUriLocalConfig} LocalRoot={OneDriveLocalRootDirLocalConfig}");
                            localPath = localPath.Replace(OneDriveEndPointUriLocalConfig, OneDriveLocalRootDirLocalConfig);

                            if (System.IO.File.Exists(localPath))
                            {
                                LogHelper.Info("Found file for OneDrive (local config): " + localPath);
                                LocalPath = localPath;
                                return;
                            }

                            LogHelper.Info("File NOT found for OneDrive (local config): " + localPath);
                        }

                        foreach (var oneDriveModel in _localDirectories)
                        {
                            // A failure for one folder sets LocalPath to the raw path, but the
                            // loop goes on, and a later folder can still overwrite it.
                            try
                            {
                                var localDir = FilePath;
                                if (!oneDriveModel.RemoteRoot.IsNullOrWhiteSpace())
                                {
                                    localDir = FilePath.Replace(oneDriveModel.RemoteRoot, "");
                                    LogHelper.Info(
                                        $"Dir (remote root) after replace is {localDir} remoteRoot={oneDriveModel.RemoteRoot}");

                                    //SharePoint root may begin with /Documents/
                                    var standardSharePointAppRoot = "/Documents/";
                                    if (localDir.IndexOf(standardSharePointAppRoot) == 0)
                                    {
                                        localDir = localDir.Remove(0, standardSharePointAppRoot.Length);
                                        LogHelper.Info("Dir (remote root) after replace 2 is " + localDir);
                                    }
                                }
                                else
                                {
                                    //fallback for old model data which does not have REMOTE ROOT
                                    var onedrive = "https://d.docs.live.net/";
                                    LogHelper.Info($"No RemoteRoot. Trying to replace the doc {onedrive}");
                                    var dir = localDir.Replace(onedrive, "");
                                    LogHelper.Info("Dir after replace is " + dir);

                                    var pos = dir.IndexOf("/");
                                    if (pos > -1)
                                    {
                                        localDir = dir.Substring(pos);
                                        LogHelper.Info("localDir after replace is " + localDir);
                                    }
                                }

                                LogHelper.Info("One drive local directory=" + oneDriveModel.LocalDirectory);
                                // The leading '/' is trimmed because Path.Combine returns the
                                // second argument alone when it is rooted, which would discard the
                                // local folder.
                                var candidate = System.IO.Path.Combine(oneDriveModel.LocalDirectory, localDir.TrimStart('/'));
                                candidate = candidate.NormalizePath();
                                LogHelper.Info("Checking OneDrive candidate: " + candidate);
                                if (System.IO.File.Exists(candidate))
                                {
                                    LogHelper.Info("Found file for OneDrive: " + candidate);
                                    LocalPath = candidate;
                                    // The first folder whose candidate exists wins, so the order
                                    // of the list passed to the constructor matters.
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                e.LogExceptionError("OneDrive FilePath error " + _filePath);
                                LocalPath = _filePath;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    e.LogExceptionError("FilePath set error " + _filePath);
                    // Any failure outside the per-folder loop falls back to the raw path as
                    // LocalPath.
                    LocalPath = _filePath;
                }
            }
        }

        public string LocalPath { get; private set; }

        /// <summary>
        /// Set by callers; HasDocumentGuid needs both this and DocumentVersionGuid to be non-blank.
        /// </summary>
        public string DocumentGuid { get; set; }
        public string DocumentVersionGuid { get; set; }
        public string PrevDocumentVersionGuid { get; set; }

        public LastSubmitVersionData LastSubmitVersionData { get; set; }

        /// <summary>
        /// When the document carries date_latest_version_id, the version's own date_tag_latest flag
        /// decides; otherwise the version's id must equal the document's latest_version_id.
        /// </summary>
        public bool IsLatestVersion
        {
            get
            {
                if (DocumentVersion == null || Document?.latest_version_id == null)
                {
                    return false;
                }
                if (Document.date_latest_version_id != null)
                {
                    return DocumentVersion.date_tag_latest;
                }

                return DocumentVersion.id == Document.latest_version_id;
            }
        }

        /// <summary>
        /// Missing records read as 0, which IsValidDocumentVersion treats as not valid.
        /// </summary>
        public int DocumentId => Document?.id ?? 0;
        public int DocumentVersionId => DocumentVersion?.id ?? 0;

        /// <summary>
        /// Drops both server records and runs Init again so SyncFileConfig is reloaded for the
        /// current path.
        /// </summary>
        public void ClearDocumentData()
        {
            Document = null;
            DocumentVersion = null;
            Init();
        }

        public TagValue GetMonthTagValue()
        {
            if (DocumentVersion == null || Document == null)
            {
                return null;
            }
            return TagHelper.GetMonthTagValue(Document.tags_config, DocumentVersion.tags);
        }

        public TagValue GetDateTagValue()
        {
            if (DocumentVersion == null || Document == null)
            {
                return null;
            }
            return TagHelper.GetDateTagValue(Document.tags_config, DocumentVersion.tags);
        }

        public TagValue GetForecastTagValue()
        {
            if (DocumentVersion == null || Document == null)
            {
                return null;
            }
            return TagHelper.GetForecastTagValue(Document.tags_config, DocumentVersion.tags);
        }
        /// <summary>The document's scenario (Actual, Budget, Forecast ... or None).</summary>
        public string GetScenario() => Document?.Scenario;

        public bool IsBudgetScenario() => string.Equals(GetScenario(), "Budget", StringComparison.OrdinalIgnoreCase);

        public TagValue GetBudgetCycleTagValue()
            => Document == null || DocumentVersion == null ? null : TagHelper.GetTagValueOfType(Document.tags_config, DocumentVersion.tags, TagHelper.BUDGET_CYCLE_TAG);

        public TagValue GetForecastCycleTagValue()
            => Document == null || DocumentVersion == null ? null : TagHelper.GetTagValueOfType(Document.tags_config, DocumentVersion.tags, TagHelper.FORECAST_CYCLE_TAG);

        /// <summary>True when the document's tags include the file status tag.</summary>
        public bool HasFileStatusTag()
            => Document?.tags_config?.Any(c => c != null && string.Equals(c.name, CommonTagNames.FILE_STATUS, StringComparison.OrdinalIgnoreCase)) == true;

        /// <summary>The version's file status (Draft, Final ...), "" when it has none.</summary>
        public string FileStatusValue() => DocumentVersion?.tags?.GetByName(CommonTagNames.FILE_STATUS)?.DisplayName ?? "";

        public TagValue GetForecastNewTagValue()
        {
            if (DocumentVersion == null || Document == null)
            {
                return null;
            }
            return TagHelper.GetForecastNewTagValue(Document.tags_config, DocumentVersion.tags);
        }

        /// <summary>
        /// Tries the tags in a fixed order, date, forecast, new forecast and then plan, and returns
        /// the first one found; null when none exists or either record is missing.
        /// </summary>
        public TagValue GetActivePeriodTagValue()
        {
            if (DocumentVersion == null || Document == null)
            {
                return null;
            }

            var val = TagHelper.GetDateTagValue(Document.tags_config, DocumentVersion.tags);
            if (val != null)
            {
                return val;
            }

            val = TagHelper.GetForecastTagValue(Document.tags_config, DocumentVersion.tags);
            if (val != null)
            {
                return val;
            }

            val = TagHelper.GetForecastNewTagValue(Document.tags_config, DocumentVersion.tags);
            if (val != null)
            {
                return val;
            }

            val = TagHelper.GetPlanTagValue(Document.tags_config, DocumentVersion.tags);
            if (val != null)
            {
                return val;
            }

            return null;
        }

        public string GetActivePeriodTagValueAsString()
        {
            var val = GetActivePeriodTagValue();
            if (val != null)
            {
                return val.DisplayName;
            }

            return "";
        }

        /// <summary>
        /// Prefers the tag's label and falls back to its value as text; for example, a label of
        /// null and a value of 7 gives "7".
        /// </summary>
        public string GetActivePeriodTagValueAsRawString()
        {
            var val = GetActivePeriodTagValue();
            if (val != null)
            {
                return val.label ?? val.value?.ToString();
            }

            return "";
        }

        public long? GetDateTagValueAsNumberOrNull()
        {
            if (Document == null || DocumentVersion == null)
            {
                return null;
            }
            var val = TagHelper.GetDateTagValue(Document.tags_config, DocumentVersion.tags);
            if (val == null)
            {
                return null;
            }

            return val.value.ToLong();
        }

        /// <summary>
        /// Reads SyncFileConfig only for local paths, from the folder that holds the file; for
        /// remote paths it leaves SyncFileConfig as it was. It returns false only when an exception
        /// was caught.
        /// </summary>
        public bool Init()
        {
            try
            {
                if (FilePath.IsLocalFile())
                {
                    SyncFileConfig = SyncFileConfig.TryInitConfigFile(System.IO.Path.GetDirectoryName(FilePath));
                }

                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionError("Init");
            }

            return false;
        }

        public bool HasDocumentGuid()
        {
            return !DocumentVersionGuid.IsNullOrWhiteSpace() && !DocumentGuid.IsNullOrWhiteSpace();
        }

        /// <summary>
        /// CSV files never count as a valid version, even when both ids are set.
        /// </summary>
        public bool IsValidDocumentVersion()
        {
            return !FilePath.IsCsvFile() && DocumentId > 0 && DocumentVersionId > 0;
        }

        /// <summary>
        /// Returns true when the latest-version status flipped, when last-submit data appeared,
        /// disappeared or changed its update_time, or when the signature of the users who have the
        /// file open differs. Unlike ApplyOpenedBy, it leaves LastOpenedUsersUtc untouched.
        /// </summary>
        public bool LoadFromOpenFilesReports(ReportOpenedFilesResponse response)
        {
            var needsRibbonRefresh = LoadFromDocumentResponse(response);
            if ((LastSubmitVersionData == null && response.LastSubmitData != null) ||
                (LastSubmitVersionData != null && response.LastSubmitData == null) ||
                (LastSubmitVersionData != null && response.LastSubmitData != null &&
                 LastSubmitVersionData.update_time != response.LastSubmitData.update_time))
            {
                needsRibbonRefresh = true;
            }

            // The reply's submit data is stored in every case, including null, once the comparison
            // above has used the old value.
            LastSubmitVersionData = response.LastSubmitData;

            if (!needsRibbonRefresh && (OpenedUsers == null || OpenedUsers.Signature == response.OpenedUsers.Signature))
            {
                // No need to refresh because we haven't changed since our last function call, or a 
                //  function call before that which may have already refreshed the ribbon.
                return false;
            }

            OpenedUsers = response.OpenedUsers;

            return true; // Need to refresh the ribbon
        }

        public bool LoadFromDocumentResponse(CreateDocumentResponse response)
        {
            // Comparing before and after detects a flip; for example, a file that was on its
            // latest version and now gets a record with an older version id returns true.
            var latestVersionBefore = IsLatestVersion;
            Document = response.document;
            DocumentVersion = response.document_version;
            var latestVersionAfter = IsLatestVersion;
            return latestVersionBefore != latestVersionAfter;
        }

        public void RemoveRibbonFilters(ICallContext args, string widgetKey)
        {
            // Matching keys are copied into a list first, so the dictionary is not being
            // enumerated while entries are removed.
            foreach (var key in RibbonFilters
                         .Where(g => WidgetHelpers.IsSameWidget(g.Value.WidgetKey, widgetKey))
                         .Select(a => a.Key).ToList())
            {
                // The callback handed to RemoveStartsWith renumbers the remaining filters and
                // raises the removed event for the object it receives.
                RibbonFilters.RemoveStartsWith(key, ribbon =>
                {
                    SortAll();
                    FilterEventsPublisher.RaiseFilterRibbonRemoved(args, ribbon);
                });
            }
        }

        public void RemoveRibbonFilter(ICallContext args, string key)
        {
            if (!RibbonFilters.ContainsKey(key))
            {
                return;
            }

            var ribbon = RibbonFilters[key];
            // Order matters: the entry is removed and the rest renumbered before listeners hear of
            // it, and the underlying object is detached only after the event, so handlers can
            // still read it.
            RibbonFilters.Remove(key);
            SortAll();
            FilterEventsPublisher.RaiseFilterRibbonRemoved(args, ribbon);
            ribbon.SetUnderlyingObject(null);
        }

        public void AddRibbonFilter(ICallContext args, IRibbonObject ribbonFilter)
        {
            // The existing entry and its name are captured before replacement so that name and
            // order changes can be detected afterwards.
            IRibbonObject existingRibbon = null;
            string existingName = null;
            if (RibbonFilters.ContainsKey(ribbonFilter.GetKey()))
            {
                existingRibbon = RibbonFilters[ribbonFilter.GetKey()];
            }

            if (existingRibbon != null)
            {
                existingName = existingRibbon.DisplayName;
            }

            FilterValues filter;
            // Table filters are found by Id in the per-file TableFilterStorage, and all other
            // types through Filters.
            if (ribbonFilter.RibbonObjectType == RibbonObjectType.tableFilter)
            {
                //TABLE FILTER
                filter = TableFilterStorage.For(args.File.FilePath).FindById(ribbonFilter.Id);
            }
            else
            {
                //LIST
                filter = Filters.GetFilter(args.File.FilePath, ribbonFilter.ToFilterBaseInfo(args.File.FilePath));
            }

            // When no filter is found, the ribbon object keeps whatever underlying object it
            // already had.
            if (filter?.Filter != null)
            {
                ribbonFilter.SetUnderlyingObject(filter.Filter);
                filter.Filter.SetDisplayNameResolver(ribbonFilter);
            }

            RibbonFilters[ribbonFilter.GetKey()] = ribbonFilter;
            SortAll();
            // A new key raises only the added event; a replacement can raise both the name-change
            // and the order-change events. Re-adding the same instance raises none, since every
            // comparison is then equal.
            if (existingRibbon == null)
            {
                FilterEventsPublisher.RaiseFilterRibbonAdded(args, ribbonFilter);
            }

            if (existingRibbon != null && existingRibbon.DisplayName != ribbonFilter.DisplayName)
            {
                FilterEventsPublisher.RaiseFilterDisplayNameChanged(args, ribbonFilter, existingName);
            }

            if (existingRibbon != null && existingRibbon.CustomOrderOnRibbon != ribbonFilter.CustomOrderOnRibbon)
            {
                FilterEventsPublisher.RaiseFilterRibbonCustomOrderChanged(args, ribbonFilter,
                    existingRibbon.CustomOrderOnRibbon);
            }
        }

        /// <summary>
        /// Replaces the whole set: the old entries are cleared without removal events, and every
        /// new entry raises an added event after numbering. A null argument just empties the set.
        /// Unlike AddRibbonFilter, every entry is looked up through Filters, whatever its type.
        /// </summary>
        public void AddRibbonFilters(ICallContext args, RibbonFilters filters)
        {
            RibbonFilters.Clear();
            filters?.ForEach(f =>
            {
                var filter = Filters.GetFilter(args.File.FilePath, f.ToFilterBaseInfo(args.File.FilePath));
                if (filter != null)
                {
                    f.SetUnderlyingObject(filter.Filter);
                    filter.Filter?.SetDisplayNameResolver(f);
                }

                RibbonFilters[f.GetKey()] = f;
            });

            SortAll();
            // ReSharper disable once UseDeconstructionOnParameter
            foreach (var key in RibbonFilters.Keys)
            {
                FilterEventsPublisher.RaiseFilterRibbonAdded(args, RibbonFilters[key]);
            }
        }

        /// <summary>
        /// Numbers the filters 1 to n in dictionary enumeration order, not by key or
        /// CustomOrderOnRibbon; for example, removing the middle of three filters leaves the other
        /// two numbered 1 and 2.
        /// </summary>
        private void SortAll()
        {
            var idx = 1;
            RibbonFilters?.Values.ToList().ForEach(f => f.IndexOnRibbon = idx++);
        }

        public IRibbonObject GetRibbonFilter(int filterId)
        {
            // When no entry matches, FirstOrDefault yields the default pair, whose Value is null.
            return RibbonFilters.FirstOrDefault(a => a.Value.Id == filterId).Value;
        }

        public RibbonFilters GetRibbonObjects()
        {
            return new RibbonFilters(RibbonFilters.Values);
        }

        public RibbonFilters GetRibbonLists()
        {
            return new RibbonFilters(RibbonFilters.Values.Where(a => a.IsNewList));
        }

        public RibbonFilters GetRibbonNonListObjects()
        {
            return new RibbonFilters(RibbonFilters.Values.Where(a => !a.IsNewList));
        }

        /// <summary>
        /// Both type and Id must match; several entries can share an Id because only their keys are
        /// unique.
        /// </summary>
        public RibbonFilters GetRibbonObjectsByType(RibbonObjectType type, int id)
        {
            return new RibbonFilters(RibbonFilters.Values.Where(a => a.RibbonObjectType == type && a.Id == id));
        }

        public RibbonFilters GetRibbonObjectsByType(RibbonObjectType type)
        {
            return new RibbonFilters(RibbonFilters.Values.Where(a => a.RibbonObjectType == type));
        }
    }
}
