/*
 * Queues file sync requests coming from file watcher events, server polling and server config
 * updates, and works them off one at a time on a dedicated background thread. Event handlers pass
 * their work to the thread pool and only enqueue a SyncItemRequest per path, skipping paths
 * already queued. The sync thread dequeues due items and runs each through DoSync on a pool task
 * it waits for. It commits successes to the provider and reschedules failures with a growing
 * delay. FinalizeTask writes each attempted result to the files DB and keeps a bounded report of
 * non-success results, which is pushed to the notify API. Init must run before events flow, and
 * Stop ends the timer, provider, thread and logs manager in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SyncInterfaces;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using DotNetUtils;
using LormeVio.DB;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.WinUtils;
using Timer = System.Timers.Timer;


// ReSharper disable once CheckNamespace
namespace LormeVio
{
    /// <summary>
    /// Subclasses can change the sync path through the virtual SyncFile, PreSyncValidations,
    /// GetNextUpdateTimeForFile and the watcher handlers.
    /// </summary>
    public abstract class SyncManagerBase : ISyncReports, IServiceComponent
    {
        protected SyncManagerBase()
        {
        }

        public IAppContext AppContext { get; set; }

        /// <summary>
        /// Written by handler tasks on pool threads and read by the sync thread; AddOrUpdateTask
        /// checks Exists before Enqueue so a path already waiting is not added again.
        /// </summary>
        protected readonly SearchableQueue<SyncItemRequest> _syncRequests = new SearchableQueue<SyncItemRequest>();
        private Thread _syncThread;
        /// <summary>
        /// Set only by Stop; the sync thread checks it at the top of each pass, so it stops after
        /// the current item finishes.
        /// </summary>
        private bool _isSyncThreadStopped;
        /// <summary>
        /// Cleared by Init and set by Stop; Init checks it after each provider step and
        /// OnTimedEvent checks it before doing any work.
        /// </summary>
        private bool _ended;
        /// <summary>
        /// One-shot timer (AutoReset false) that OnTimedEvent re-arms itself, so its passes never
        /// overlap.
        /// </summary>
        private Timer _configTimer;
        /// <summary>
        /// Serializes SyncFileConfig.TryInitConfigFile across concurrent file-created tasks.
        /// </summary>
        private readonly Mutex _rewriteIniMutex = new Mutex(false);

        /// <summary>
        /// Non-success results, oldest first, capped in FinalizeTask; writers lock on the list
        /// itself.
        /// </summary>
        public List<FileReport> SyncedFilesReport { get; set; }

        public IFileWatcherProvider FileWatcherProvider { get; set; }

        /// <summary>
        /// Seconds of delay added per failed attempt when a request is rescheduled.
        /// </summary>
        public virtual int FileRetryBaseDelaySeconds { get; protected set; } = 10;

        /// <summary>
        /// Linear backoff: with the default base of 10, a third failure gives now + 30 s, and the
        /// delay stops growing at twice DateUtils.SecondsInHour. A null return makes the sync
        /// thread drop the request instead of requeueing it.
        /// </summary>
        protected virtual DateTime? GetNextUpdateTimeForFile(SyncItemRequest item)
        {
            // An unauthorized result is never retried.
            if (item.Result == SyncResult.SkippedNotAuthorized)
                return null;
            return DateTime.UtcNow.AddSeconds(Math.Min(item.FailedAttempts *
                                                       FileRetryBaseDelaySeconds, DateUtils.SecondsInHour * 2));
        }

        /// <summary>
        /// Attaches handlers, starts the provider, the sync thread and the timer in that order;
        /// returns false if Stop ran during provider startup.
        /// </summary>
        public virtual bool Init()
        {
            _ended = false;

            LogHelper.Info("Initializing under user " + Environment.UserName);
            SyncedFilesReport = new List<FileReport>();

            NotifyStatus(NotifyMessage.Create(Guid.NewGuid().ToString(), NotifyMessageType.SYPMsgInitStarted));
            _configTimer = new Timer(10000);
            _configTimer.Elapsed += OnTimedEvent;

            // Handlers are attached before the provider is initialised and started, so events
            // raised during startup already reach them.
            FileWatcherProvider.FileChanged += fileSWatch_Changed;
            FileWatcherProvider.FileCreated += fileSWatch_Created;
            FileWatcherProvider.FileRenamed += fileSWatch_Renamed;
            FileWatcherProvider.FileWatchError += fileSWatch_Error;
            FileWatcherProvider.FileDeleted += fileSWatch_Deleted;
            FileWatcherProvider.FileChangedPolling += fileSWatch_ChangedPolling;
            FileWatcherProvider.FileDisconnectedFromServer += fileDisconnectedFromServer;
            FileWatcherProvider.FileConnectedFromServer += fileConnectedFromServer;
            FileWatcherProvider.FileConfigUpdatedFromServer += fileConfigUpdatedFromServer;

            LogHelper.Info("Initializing FileSystem Events Listener");
            FileWatcherProvider.Init();

            // Stop may run while the provider is starting; returning here leaves the sync thread
            // and the timer unstarted.
            if (_ended)
                return false;

            LogHelper.Info("Starting FileSystem Events Listener");
            FileWatcherProvider.Start();

            if (_ended)
                return false;

            LogHelper.Info("Starting the sync thread");
            _isSyncThreadStopped = false;
            _syncThread = new Thread(SyncThreadMethod);
            // SyncThreadMethod is static, so it gets this instance through the thread parameter.
            _syncThread.Start(this);
            _syncThread.IsBackground = true;

            _configTimer.Enabled = true;
            _configTimer.AutoReset = false;
            _configTimer.Start();
            // Runs the first cleanup and connection update right away on this thread instead of
            // waiting 10 seconds for the timer.
            OnTimedEvent(null, null);
            if (AppContext.MessageHandler != null)
                AppContext.MessageHandler.AfterMessageHandler += MessageHandler_AfterMessageHandler;

            return true;
        }

        /// <summary>
        /// After any handled message, the three types that can change the backlog, server config or
        /// permissions trigger an immediate server poll.
        /// </summary>
        private void MessageHandler_AfterMessageHandler(NotifyMessage msg)
        {
            if (FileWatcherProvider == null)
                return;
            if (msg.MessageType == NotifyMessageType.SYPMsgRefreshBacklog || msg.MessageType == NotifyMessageType.SYPMsgUpdateServerConfig || msg.MessageType == NotifyMessageType.MsgSyncPermissions)
            {
                LogHelper.Info($"Got {msg.MessageType}, Force polling request");
                FileWatcherProvider.DoServerPollingNow();
            }
        }

        /// <summary>
        /// Deletes sync-relevant cache files in the order given after Reverse and stops at the
        /// first such file that is still recent, so the deletions rely on that order running oldest
        /// first. Files the provider rejects for sync are passed over without being deleted and
        /// without ending the loop.
        /// </summary>
        private void CleanOldFiles()
        {
            try
            {
                var allFiles = DirectoryUtils.GetFilesByLastModifiedFile(AppContext.CacheDir, DirectoryUtils.WILDCARD).Reverse();
                var now = DateTime.UtcNow;
                foreach (var f in allFiles)
                {
                    // An error on one file is logged and the loop moves on to the next file.
                    try
                    {
                        if (FileWatcherProvider.IsValidFileForSync(f.FullName))
                        {
                            // TimeSpan.Days counts whole days, so a file must be at least 48 hours
                            // old: 47 hours gives Days = 1 and ends the loop, while 48 hours gives
                            // Days = 2 and deletes it.
                            if ((now - f.LastWriteTimeUtc).Days > 1)
                            {
                                FilesUtils.SafeDeleteFile(f.FullName);
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        e.LogExceptionError("Error in deleting old file " + f.FullName);
                    }
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError("Error in CleanOldFiles");
            }
        }

        /// <summary>
        /// Loop of the sync thread; items are handled strictly one at a time, each waited for in
        /// StartSyncTask.
        /// </summary>
        private static void SyncThreadMethod(object param)
        {
            LogHelper.Info("Start thread for syncing files");
            var self = (SyncManagerBase) param;
            SyncItemRequest item = null;
            SyncItemRequest result = null;
            while (!self._isSyncThreadStopped)
            {
                // Pause in ms after this pass; an empty queue raises it to 1500 and a cached-date
                // skip lowers it to 0. Because continue inside try still runs finally, every pass
                // ends with FinalizeTask and this sleep.
                int sleepVal = 10;

                try
                {
                    if (self._syncRequests.IsEmpty())
                    {
                        sleepVal = 1500;
                        continue;
                    }

                    item = self._syncRequests.Dequeue();
                    if (item == null)
                    {
                        LogHelper.Warn("Failed to get queue item");
                        continue;
                    }

                    // A request that is not yet due goes to the back of the queue; when only such
                    // requests wait, the thread cycles through them every 10 ms.
                    if (!item.IsTimeForItem())
                    {
                        self._syncRequests.Enqueue(item);
                        LogHelper.Debug($"Not a time for the item {item.FilePath}. next={item.NextSyncTime}");
                        continue;
                    }

                    var queueCount = self._syncRequests.Count();
                    // Logs only at exact multiples of 1000, for example at 2000 but not at 2001.
                    if (queueCount % 1000 == 0 && queueCount >= 1000)
                    {
                        LogHelper.Info($"Items in queue {queueCount}");
                    }


                    // The write time must be read before the cached-date check, which compares it
                    // with the local DB under the request key.
                    item.InitFileLastWrite();

                    // True unless the request came from a watcher change or create event, which
                    // always sync.
                    if (item.UseCachedDates)
                    {
                        // A false answer means the local DB already holds this date, so the
                        // request is dropped without syncing or committing.
                        if (!self.FileWatcherProvider.IsValidFileFromLocalDB(item.GetKey(), item.FileModifiedTime))
                        {
                            sleepVal = 0;
                            LogHelper.Debug($"Skip. File {item.FilePath} already synced with same date.");
                            continue;
                        }
                    }

                    item.Init();
                    
                    LogHelper.Info($"Queue Count={queueCount} Task starting " + item.FilePath + " changed date " + item.FileModifiedTime);
                    // Blocks until the sync ends; the returned object is item itself, filled in by
                    // DoSync.
                    result = self.StartSyncTask(item);
                    // Completed or not-relevant results are committed to the provider with the
                    // file date, document id and record time; any other outcome counts as a
                    // failure.
                    if (result.IsCompletedOrNotRelevant)
                    {
                        LogHelper.Info($"Task succeeded res={result.Result} {item.FilePath}");
                        self.FileWatcherProvider.CommitFile(item.FilePath, item.FileModifiedTime, item.ResultDocumentId,
                            result.RecordModifiedTime);
                    }
                    else
                    {
                        // The failure count drives the backoff in GetNextUpdateTimeForFile, and a
                        // null next time removes the request from the queue.
                        item.FailedAttempts++;
                        item.NextSyncTime = self.GetNextUpdateTimeForFile(item);
                        if (item.NextSyncTime != null)
                            self._syncRequests.Enqueue(item);
                    }
                }
                catch (Exception e)
                {
                    var file = (item != null) ? item.FilePath : "";
                    e.LogExceptionError("Error in sync items loop file=" + file);
                }
                finally
                {
                    // item and result are reset after every pass, so a later pass that skips the
                    // sync makes FinalizeTask return early instead of reporting a stale item.
                    self.FinalizeTask(item, result);
                    item = null;
                    result = null;
                    if (sleepVal > 0)
                        Thread.Sleep(sleepVal);
                }
            }

            try
            {
                LogHelper.Info("Start clear the queue.");
                // Requests still pending at stop are discarded.
                self._syncRequests.Clear();
                LogHelper.Info("End clear the queue");
            }
            catch (Exception e)
            {
                e.LogExceptionError("Error clearing queue");
            }

            LogHelper.Info("End thread");
        }

        /// <summary>
        /// Does nothing unless a sync was attempted; both arguments then refer to the same request.
        /// </summary>
        private void FinalizeTask(SyncItemRequest item, SyncItemRequest result)
        {
            if (item == null || result == null)
                return;

            // Every attempted result, success or not, is written to the files DB.
            AppContext.FilesDao.AddOrUpdate(DBFile.Create(item, result));
            if (result.Result != SyncResult.Success)
            {
                lock (SyncedFilesReport)
                {
                    // Removes the oldest entry before adding, so the list tops out at 2001: at
                    // 2000 entries nothing is removed and the add makes 2001; at 2001 one is
                    // removed and one added.
                    if (SyncedFilesReport.Count > 2000)
                        SyncedFilesReport.RemoveAt(0);

                    var fileRpt = new FileReport
                    {
                        DocumentId = item.ResultDocumentId,
                        FilePath = item.FilePath,
                        Result = result.Result,
                        UTCTime = DateTime.UtcNow,
                        UTCTimeStamp = DateUtils.UnixTimestampLong(DateTime.UtcNow),
                        ErrorInfo = result.LastError,
                        FolderId = item.SyncFileConfig?.FolderID
                    };
                    SyncedFilesReport.Add(fileRpt);
                }

                // The whole report list is sent, not just the new entry.
                NotifyStatus(new NotifyMessage
                {
                    MessageType = NotifyMessageType.SYPMsgSyncedFile,
                    Data = SyncedFilesReport.SerializeJSON(true, true),
                    Success = result.IsSuccess
                });

                TrySendLogReport(item, result);
            }

            // Retries are enqueued before this runs, so an empty queue means nothing is pending;
            // the completion notice can fire again after any later item that empties the queue.
            if (_syncRequests.IsEmpty())
            {
                NotifyStatus(new NotifyMessage {MessageType = NotifyMessageType.SYPMsgAllSyncCompleted, Success = true});
            }
        }

        /// <summary>
        /// Builds an error log entry from the request's help string plus any server error message
        /// parsed from LastError, and hands it to the logs manager.
        /// </summary>
        private void TrySendLogReport(SyncItemRequest item, SyncItemRequest result)
        {
            if (result.IsSuccess)
                return;
            var text = result.ToHelpString();
            var serverError = ServerError.TryLoadFromJson(item.LastError);
            // A null result or a blank message leaves only the help string.
            if (serverError != null && !string.IsNullOrWhiteSpace(serverError.Message))
            {
                text += serverError.Message;
            }

            try
            {
                var log = new ServerLog
                {
                    action = ServerLogs.ERROR_LOG,
                    file_name = Path.GetFileName(item.FilePath),
                    location = item.SyncFileConfig?.FolderID,
                    text = text
                };

                // Requests tied to a custom sync object with a positive query id also carry that
                // id in the log and report the error to the provider.
                if (item.CustomSyncObject != null && item.CustomSyncObject.DataQueryId > 0)
                {
                    LogHelper.Debug($"TrySendLogReport: add data_query_id={item.CustomSyncObject.DataQueryId}");
                    log.query_id = item.CustomSyncObject.DataQueryId;
                    FileWatcherProvider.ReportError(item.CustomSyncObject, text);
                }

                LogHelper.Debug("TrySendLogReport text=" + log.text + " file_name=" + log.file_name + " location=" +
                                log.location);

                AppContext.LogsManager.Add(log);
            }
            catch (Exception e)
            {
                e.LogExceptionError("TrySendLogReport " + item.FilePath);
            }
        }

        /// <summary>
        /// Tears down the timer, the provider and its handlers, the sync thread and the logs
        /// manager in that order; errors are only logged and the result is always true.
        /// </summary>
        public virtual bool Stop()
        {
            LogHelper.Info("SyncManager, start stopping");
            // Seen by Init and OnTimedEvent, so a start still in progress and any pending timer
            // pass bail out.
            _ended = true;
            try
            {
                if (_configTimer != null)
                {
                    _configTimer.Stop();
                    _configTimer.Dispose();
                    _configTimer = null;
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError("ConfigTimer end error");
            }

            try
            {
                if (FileWatcherProvider != null)
                {
                    FileWatcherProvider.End();
                    FileWatcherProvider.FileChanged -= fileSWatch_Changed;
                    FileWatcherProvider.FileCreated -= fileSWatch_Created;
                    FileWatcherProvider.FileRenamed -= fileSWatch_Renamed;
                    FileWatcherProvider.FileWatchError -= fileSWatch_Error;
                    FileWatcherProvider.FileDeleted -= fileSWatch_Deleted;
                    FileWatcherProvider.FileDisconnectedFromServer -= fileDisconnectedFromServer;
                    FileWatcherProvider.FileConnectedFromServer -= fileConnectedFromServer;
                }

                // The thread sees this at its next loop check; the current sync, which
                // StartSyncTask waits for without a limit, has to finish first.
                _isSyncThreadStopped = true;
                if (_syncThread != null)
                {
                    LogHelper.Info("Waiting for sync thread to exit");
                    // Waits up to 100 seconds before calling Thread.Abort.
                    if (!_syncThread.Join(100000))
                    {
                        try
                        {
                            LogHelper.Warn("Failed to wait for sync thread. Abort thread.");
                            _syncThread.Abort();
                        }
                        catch (Exception e)
                        {
                            e.LogExceptionError("Exception in abort thread stop");
                        }
                    }

                    LogHelper.Info($"Done Waiting for thread -> thread state {_syncThread.ThreadState}");
                }

                AppContext.LogsManager?.End();
                AppContext.LogsManager = null;
            }
            catch (Exception e)
            {
                e.LogExceptionError("Exception in stop");
            }

            return true;
        }


        /// <summary>
        /// The base only asks the provider whether the path is eligible for sync.
        /// </summary>
        protected virtual bool PreSyncValidations(SyncItemRequest r)
        {
            return FileWatcherProvider.IsValidFileForSync(r.FilePath);
        }

        /// <summary>
        /// Returns false without syncing when the request has no folder config or fails validation;
        /// otherwise it builds a DRSyncer for the request and hands it to DoSync. The sync thread
        /// reads the outcome from the request's fields, not from this return value.
        /// </summary>
        protected virtual bool SyncFile(SyncItemRequest r)
        {
            if (r.SyncFileConfig == null)
            {
                LogHelper.Warn("Sync file " + r.FilePath + " is missing config file.");
                return false;
            }

            if (!PreSyncValidations(r))
                return false;

            IFileSync fileSync = new WELRAREX.Syncers.DRSyncer
            {
                AppContext = AppContext,
                FileSyncRequest = r,
                ExcelPhysicalSupply = new ExcelInfo {AppContext = AppContext}
            };

            return DoSync(fileSync);
        }

        /// <summary>
        /// Runs InitSync, IsSyncable, the progress notice and Sync in order. FillResult and
        /// FinalizeSync in finally run on every path, including early returns and exceptions, so
        /// the request always carries the syncer's outcome.
        /// </summary>
        protected bool DoSync(IFileSync fileSync)
        {
            try
            {
                bool isSyncable = false;
                if (!fileSync.InitSync())
                    return false;

                isSyncable = fileSync.IsSyncable();
                // A file in an auto-sync folder that is missing on the server is still synced so
                // that the server side gets created.
                if (!isSyncable && fileSync.FileSyncRequest.SyncFileConfig.AutoSync &&
                    fileSync.Result == SyncResult.ServerFileNotFound)
                {
                    isSyncable = true;
                    LogHelper.Info($"Got ServerFileNotFound, but file is autoSync. Need to create file box.");
                }

                if (!isSyncable)
                    return false;

                NotifyStatus(new NotifyMessage
                {
                    MessageType = NotifyMessageType.SYPMsgProgressStarting,
                    Data = new FileReport
                    {
                        FilePath = fileSync.FileSyncRequest.FilePath,
                        FolderId = fileSync.FileSyncRequest.SyncFileConfig != null ? fileSync.FileSyncRequest.SyncFileConfig.FolderID : "",
                        Result = SyncResult.Started,
                        UTCTimeStamp = DateUtils.UnixTimestampLong(DateTime.UtcNow)
                    }.SerializeJSON(true, true),
                    Success = true,
                });

                return fileSync.Sync();
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(
                    $"Error syncing file {fileSync.FileSyncRequest.FilePath}, status {fileSync.Status}, result {fileSync.Result}");
            }
            finally
            {
                // Copies the syncer's result onto the request before the syncer is finalised.
                fileSync.FileSyncRequest.FillResult(fileSync);
                fileSync.FinalizeSync();
            }

            // Reached only after an exception has been logged.
            return false;
        }

        /// <summary>
        /// Runs the sync on a pool task and waits up to 15 minutes. After that a warning is logged
        /// and the wait goes on until the task ends, so the shared request is read only when done.
        /// </summary>
        private SyncItemRequest StartSyncTask(SyncItemRequest r)
        {
            //Create the Task
            var t1 = Task.Factory.StartNew(obj => SyncFile(r), r);

            if (!t1.Wait(900000))
            {
                LogHelper.Warn($"Sync of {r.FilePath} is taking longer than expected, waiting for it to finish.");
                t1.Wait();
            }
            // AsyncState is the r passed to StartNew, so res is the caller's own request, now
            // holding the outcome written by FillResult.
            SyncItemRequest res = (SyncItemRequest) (t1.AsyncState);
            LogHelper.Info(
                $"File={res.FilePath} task result={res.Result} document={res.ResultDocumentId} attempts={res.FailedAttempts}");
            return res;
        }

        /// <summary>
        /// Enqueues a request that is due at once, unless the path is already queued; when autoSync
        /// is false the provider must also accept the path.
        /// </summary>
        private void AddOrUpdateTask(string filePath, bool autoSync, bool useCachedDates = true)
        {
            if (!autoSync && !FileWatcherProvider.IsValidFileForSync(filePath))
                return;
            try
            {
                // A second event for a path already queued changes nothing, not even the queued
                // request's UseCachedDates flag.
                if (this._syncRequests.Exists(filePath))
                    return;

                this._syncRequests.Enqueue(new SyncItemRequest
                    {FilePath = filePath, NextSyncTime = DateTime.UtcNow, Status = SyncStatus.Ready, UseCachedDates = useCachedDates});
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("AddOrUpdateTask->Exception " + filePath);
            }
        }

        /// <summary>
        /// Path and name are copied and the work moves to a pool task, so the watcher callback
        /// returns at once.
        /// </summary>
        protected virtual void fileSWatch_Deleted(object sender, FileSystemEventArgs arg2)
        {
            string fullPath, fileName;
            try
            {
                fullPath = arg2.FullPath;
                fileName = arg2.Name;
                LogHelper.Debug("Deleted " + fullPath + " " + fileName);

                Task.Run(() =>
                {
                    // For non-Excel files only the config ini matters; its deletion, matched by
                    // file name ignoring case, is reported to the provider.
                    if (!ExcelUtils.IsExcelFile(fullPath))
                    {
                        try
                        {
                            if (StringUtils.CmpNoCase(Path.GetFileName(fileName), AppContext.DrIniFile))
                            {
                                FileWatcherProvider.AddToDeletedConfigFiles(fullPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.LogExceptionError("Exception in fileSWatch_Deleted " + fullPath);
                        }

                        return;
                    }

                    if (!FileWatcherProvider.IsValidFileForSync(fullPath))
                    {
                        LogHelper.Info("File deleted, but not relevant " + fullPath);
                        return;
                    }

                    LogHelper.Info("File deleted " + fullPath);

                    try
                    {
                        // The local record is removed and the path queued, so the sync step deals
                        // with the missing file.
                        AppContext.FilesDao.Delete(fullPath);
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError("Error UpdatingDB in fileSWatch_Deleted");
                    }

                    AddOrUpdateTask(fullPath, false);
                });
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("fileSWatch_Deleted");
            }
        }

        /// <summary>
        /// Removes the local record for each file the server reports as disconnected, then notifies
        /// the message handler; a DB error ends the loop for the remaining files, but the message
        /// is still sent.
        /// </summary>
        protected virtual void fileDisconnectedFromServer(List<FileReport> filesList)
        {
            try
            {
                foreach (var f in filesList)
                {
                    AppContext.FilesDao.DeleteByLocationAndFile(f.FilePath, f.FolderId);    
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error UpdatingDB in fileSWatch_Deleted");
            }

            AppContext.MessageHandler?.SendMessage(new NotifyMessage {Success = true, MessageType = NotifyMessageType.SYPMsgDisconnectedFiles, Data = filesList.SerializeJSON(true, true)});
        }

        /// <summary>
        /// Queues each file as a non-auto-sync request with AddOrUpdateTask's default
        /// UseCachedDates of true; a failing file is logged as a warning and the rest continue.
        /// </summary>
        private void fileConfigUpdatedFromServer(List<FileReport> files)
        {
            try
            {
                int count = files.Count;
                int cnt = 0;
                foreach (var f in files)
                {
                    try
                    {
                        cnt++;
                        LogHelper.Debug("Force adding file for sync " + f.FilePath);
                        AddOrUpdateTask(f.FilePath, false);
                        // Logs progress every 500 files and once at the end: for 1200 files it
                        // logs at 500, 1000 and 1200.
                        if (cnt % 500 == 0 || cnt >= count)
                        {
                            LogHelper.Info($"Added {cnt} of {count} files to queue.");
                        }
                    }
                    catch (Exception e)
                    {
                        e.LogExceptionWarn("fileConfigUpdatedFromServer -> loop error " + f.FilePath);
                    }
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError("fileConfigUpdatedFromServer");
            }
        }

        private void fileConnectedFromServer(List<FileReport> filesList)
        {
            AppContext.MessageHandler?.SendMessage(new NotifyMessage {Success = true, MessageType = NotifyMessageType.SYPMsgConnectedFiles, Data = filesList.SerializeJSON(true, true)});
        }


        /// <summary>
        /// On a pool task, ignores directories, hands a new config ini in a non-auto-sync folder to
        /// the provider, and gives a new Excel file a folder config, writing one if needed, before
        /// queueing it.
        /// </summary>
        protected virtual void fileSWatch_Created(object sender, FileSystemEventArgs arg)
        {
            string fullPath;
            try
            {
                fullPath = arg.FullPath;
                LogHelper.Debug("Created " + fullPath);
                Task.Run(() =>
                {
                    try
                    {

                        if (Directory.Exists(fullPath))
                    {
                        LogHelper.Info("Directory Created " + fullPath + ", do nothing");
                        return;

                    }

                    if (StringUtils.CmpNoCase(Path.GetFileName(fullPath), AppContext.DrIniFile))
                    {
                        var dir = Path.GetDirectoryName(fullPath);
                        var config = SyncFileConfig.GetConfig(dir);
                        // Auto-sync folders are not registered here.
                        if (config != null && !config.AutoSync)
                        {
                            LogHelper.Info("Dr ini file is created " + fullPath +
                                           " -> need to update the directory in 30 seconds.");
                            //in 30 seconds, if autoSync is false, will register the directory to the server
                            FileWatcherProvider.TryAddLocalDirectory(dir);
                        }

                        return;
                    }

                    if (ExcelUtils.IsExcelFile(fullPath))
                    {
                        LogHelper.Info("File created " + fullPath);

                        var dir = Path.GetDirectoryName(fullPath);

                        SyncFileConfig config = null;
                        try
                        {   
                            // Held only around TryInitConfigFile, so parallel create tasks do not
                            // initialise a config at the same moment.
                            _rewriteIniMutex.WaitOne();
                            config = SyncFileConfig.TryInitConfigFile(dir);
                        }
                        finally
                        {
                            _rewriteIniMutex.ReleaseMutex();
                        }

                        // With no config in the folder, the provider's root settings decide: only
                        // an auto-sync root that includes subfolders gets a default ini written.
                        if (config == null)
                        {
                            var rootSettings = FileWatcherProvider.GetFolderRootSettings(dir);
                            if (rootSettings == null)
                            {
                                LogHelper.Info("Folder " + dir + " is not managed.");
                            }
                            else if (rootSettings.AutoSync && rootSettings.FolderIncludeSub)
                            {
                                //write config as default autoSync, because acording to rootSettings it should be managed.
                                config = SyncFileConfig.WriteIniFromSyncLocation(dir, true, null);
                            }
                            else
                            {
                                LogHelper.Info($"Folder {dir} is not managed -> AutoSync={rootSettings.AutoSync} FolderIncludeSub={rootSettings.FolderIncludeSub}");
                            }
                        }

                        // Queued with the config's AutoSync flag and without cached-date skipping,
                        // so the new file is synced once it passes the validity check.
                        if (config != null)
                            FileChangedImpl(fullPath, config.AutoSync, false);
                    }
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError("Error in file/directory created event " + fullPath);
                    }
                });
            }
            catch (Exception e)
            {
                e.LogExceptionError("fileSWatch_Created");
            }
        }

        /// <summary>
        /// Tries, in order, a content change under the new name, a file rename, a config ini
        /// renamed away and a directory rename; the first match wins. Arguments that are not
        /// RenamedEventArgs leave both paths null.
        /// </summary>
        protected virtual void fileSWatch_Renamed(object sender, FileSystemEventArgs arg)
        {
            string fullPath, oldFullPath;
            try
            {
                var arg2 = arg as RenamedEventArgs;
                fullPath = arg2?.FullPath;
                oldFullPath = arg2?.OldFullPath;

                LogHelper.Debug("Renamed " + fullPath + ", " + oldFullPath);

                Task.Run(() =>
                {
                    // A rename that changed the file's content is handled as a change of the new
                    // path.
                    if (FileWatcherProvider.IsFileChanged(fullPath, oldFullPath))
                    {
                        LogHelper.Info(
                            $"File changed in rename event new={fullPath} old={oldFullPath}");
                        AddOrUpdateTask(fullPath, false);
                    }
                    else if (FileWatcherProvider.IsFileRenamed(fullPath, oldFullPath))
                    {
                        LogHelper.Info("File Renamed from " + oldFullPath + " to " + fullPath +
                                       ", add the old file to polling");

                        // When the provider rename succeeds, the DB rows for both the old and the
                        // new name are removed.
                        if (FileWatcherProvider.RenameFileBox(oldFullPath, fullPath))
                        {
                            LogHelper.Info("Ok rename file, from " + oldFullPath + " to " + fullPath + ".");

                            try
                            {
                                AppContext.FilesDao.Delete(oldFullPath);
                                AppContext.FilesDao.Delete(fullPath);
                            }
                            catch (Exception ex)
                            {
                                ex.LogExceptionError("Error UpdatingDB in fileSWatch_Renamed");
                            }
                        }
                    }
                    else if (StringUtils.CmpNoCase(Path.GetFileName(oldFullPath), AppContext.DrIniFile))
                    {
                        LogHelper.Info(
                            $"Dr ini file renamed new={fullPath} old={oldFullPath}");
                        FileWatcherProvider.AddToDeletedConfigFiles(oldFullPath);
                    }
                    else if (Directory.Exists(fullPath))
                    {
                        if (FileWatcherProvider.RenameFolder(oldFullPath, fullPath))
                        {
                            try
                            {
                                AppContext.FilesDao.DeleteByDirectory(oldFullPath);
                            }
                            catch (Exception ex)
                            {
                                ex.LogExceptionError("Error UpdatingDB for directory in fileSWatch_Renamed");
                            }

                            LogHelper.Info("Folder Renamed from " + oldFullPath + " to " + fullPath +
                                           ", add the old files to polling");
                            //new name folder will be added automatically by the folder monitor
                            foreach (var f in FileWatcherProvider.GetFilesUnderDirectory(fullPath))
                            {
                                AddOrUpdateTask(f, false);
                            }
                        }
                    }
                });
            }
            catch (Exception e)
            {
                e.LogExceptionError("fileSWatch_Renamed");
            }
        }

        /// <summary>
        /// Only logs the watcher error; any exception while logging is swallowed.
        /// </summary>
        protected virtual void fileSWatch_Error(object sender, ErrorEventArgs arg)
        {
            try
            {
                var fileWatcher = sender as FileSystemWatcher;
                LogHelper.Warn($"File watch error {arg.GetException()} {fileWatcher?.Path}");
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Runs on the caller's thread and queues with UseCachedDates true, so the sync thread
        /// skips files whose date already matches the local DB.
        /// </summary>
        protected virtual void fileSWatch_ChangedPolling(object sender, FileState arg)
        {
            try
            {
                LogHelper.Debug(string.Format("Changed Polling {0} autoSync={1}", arg.FilePath, arg.AutoSyncFolder));
                FileChangedImpl(arg.FilePath, arg.AutoSyncFolder, true);
            }
            catch (Exception e)
            {
                e.LogExceptionError("fileSWatch_ChangedPolling");
            }
        }

        protected virtual void fileSWatch_Changed(object sender, FileSystemEventArgs arg)
        {
            string fullPath;
            try
            {
                fullPath = arg.FullPath;
                LogHelper.Debug("Changed " + fullPath);

                // Watcher changes never use cached dates and always go through the validity check.
                Task.Run(() => { FileChangedImpl(fullPath, false, false); });
            }
            catch (Exception e)
            {
                e.LogExceptionError("fileSWatch_Changed");
            }
        }

        /// <summary>
        /// Validity is checked here and again in AddOrUpdateTask; with autoSync true both checks
        /// are skipped.
        /// </summary>
        private void FileChangedImpl(string fullPath, bool autoSync, bool useCachedDates)
        {
            if (!autoSync && !FileWatcherProvider.IsValidFileForSync(fullPath))
                return;

            LogHelper.Debug($"File Changed {fullPath} autoSync={autoSync}");

            AddOrUpdateTask(fullPath, autoSync, useCachedDates);
        }


        /// <summary>
        /// Body of the one-shot config timer: it disables the timer while working and re-arms it in
        /// finally, so each pass starts 10 seconds after the previous one ends.
        /// </summary>
        private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (_ended)
                {
                    LogHelper.Debug("ConfigTimer->the component ended.");
                    return;
                }

                if (_configTimer == null)
                {
                    return;
                }

                _configTimer.Enabled = false; // Don't reenter!						

                CleanOldFiles();
                // Exceptions from cleanup or the connection update are not caught here; finally
                // still re-arms the timer.
                FileWatcherProvider.UpdateConnection();
            }
            finally
            {
                _configTimer.Enabled = true;
                _configTimer.Start();
            }
        }

        public virtual bool Start()
        {
            return true;
        }

        /// <summary>
        /// Sends with pipe id -1 and ignores any failure, so reporting never interrupts syncing.
        /// </summary>
        private void NotifyStatus(NotifyMessage msg)
        {
            try
            {
                AppContext.NotifyAPI?.SendMessage(msg, -1);
            }
            catch
            {
                //ignored
            }
        }
    }
}
