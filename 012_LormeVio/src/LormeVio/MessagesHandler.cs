/*
 * Parses JSON NotifyMessage strings that arrive from a pipe slot and dispatches on MessageType.
 * Login, logout, user data, managed files, folder connect or disconnect, exit and cancel-tests are
 * handled here; any other type goes to a MessageHandlerBase found by reflection in Init. Replies
 * are sent through Context.NotifyAPI.SendMessage, with the pipe index of the request for
 * request/reply types and without one for folder changes. Init must run before OnMessage, or the
 * reflection-based handlers are not registered.
 */
using WELRAREX.MessageHandlers;
using LormeVio.Models;
using DotNetUtils;
using DotNetUtils.Pipes;
using DotNetUtils.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using Talvezo.DotNet.WinUtils;

namespace LormeVio {
    public class MessagesHandler : IMessageHandler {
        /// <summary>
        /// Makes concurrent DoLogin messages from different pipe threads apply their settings one
        /// at a time.
        /// </summary>
        private readonly Mutex _loginMessageSync = new Mutex(false);

        /// <summary>
        /// Keyed by message type; if two discovered handlers declare the same type, the one
        /// registered later replaces the earlier one.
        /// </summary>
        private readonly Dictionary<NotifyMessageType, MessageHandlerBase> _handlers =
            new Dictionary<NotifyMessageType, MessageHandlerBase>();

        public IAppContext Context { get; set; }
        public IFileWatcherProvider FileWatcherProvider { get; set; }

        public event AfterMessage AfterMessageHandler;

        public bool SendMessage(NotifyMessage nm) {
            return Context.NotifyAPI.SendMessage(nm);
        }
        /// <summary>
        /// Context and FileWatcherProvider are copied into each handler at this moment, so both
        /// must be set before Init is called.
        /// </summary>
        public void Init() {
            var htmlHandlers = DynamicLoader.GetProviders<MessageHandlerBase>(Assembly.GetExecutingAssembly());
            foreach (var h in htmlHandlers) {
                h.AppContext = Context;
                h.FileWatcherProvider = FileWatcherProvider;
                _handlers[h.NotifyMessageType] = h;
            }
        }

        /// <summary>
        /// Returns false only for blank input or JSON that parses to null; it returns true
        /// otherwise, even when parsing or handling threw, in which case the raw string is logged.
        /// AfterMessageHandler runs only when dispatch finished without throwing.
        /// </summary>
        public bool OnMessage(string str, int pipeIndex)
        {
            if (string.IsNullOrWhiteSpace(str)) {
                return false;
            }
            
            try {
                var msg = Utils.DeserializeJSON<NotifyMessage>(str);

                if (msg == null) {
                    LogHelper.Warn(string.Format("Got some data from client, but invalid JSON. Pipe {0}", pipeIndex));
                    return false;
                }

                LogHelper.Debug(string.Format("Got some data from client {0}. Pipe {1}", msg.MessageType, pipeIndex));

                switch (msg.MessageType) {
                    case NotifyMessageType.GetManagedFiles:
                        DoGetManagedFiles(NotifyMessageType.GetManagedFilesReply, msg.Id, pipeIndex);
                        break;
                    case NotifyMessageType.DoLogin:
                        DoGetLogin(msg, pipeIndex);
                        break;
                    case NotifyMessageType.DoLogout:
                        DoLogoutAndReply(msg, pipeIndex);
                        break;
                    case NotifyMessageType.MapSyncConnect:
                        // Connect and disconnect are handled the same way and differ only in the
                        // reply type.
                        FileAddedRemoved(msg, NotifyMessageType.FolderConnectedReply);
                        break;
                    case NotifyMessageType.MapSyncDisconnect:
                        FileAddedRemoved(msg, NotifyMessageType.FolderDisconnectedReply);
                        break;
                    case NotifyMessageType.GetUserData:
                        DoReplyUserData(msg, pipeIndex);
                        break;
                    // Logs out and then asks the service to close the app; failures are ignored
                    // and no reply is sent.
                    case NotifyMessageType.ExitApp:
                        try {
                            DoLogout();
                            Context.ServiceControlAPI.CloseApp();
                        } catch {
                            // ignore
                        }

                        break;
                    case NotifyMessageType.CancelTestsRequest:
                        DoCancelTests(msg.Id, pipeIndex);
                        break;
                    default:
                        // Types with no registered handler are ignored without logging.
                        if (_handlers.TryGetValue(msg.MessageType, out var handler) && handler != null)
                            handler.DoHandle(msg.Data, msg.Id, pipeIndex);
                        break;
                }

                AfterMessageHandler?.Invoke(msg);
            } catch (Exception e) {
                e.LogExceptionError("Error in DataReceived Pipe err=" + str);
            }

            return true;
        }

        /// <summary>
        /// Each file's database row is deleted on its own, so one failed delete does not stop the
        /// others. The reply is sent without a pipe index, always marks Success as true, and lists
        /// every file received, including any whose delete failed. If the data parses to null, the
        /// loop throws, the error is logged and no reply is sent.
        /// </summary>
        private void FileAddedRemoved(NotifyMessage msg, NotifyMessageType replyType) {
            try {
                var files = Utils.DeserializeJSON<List<FileConnectDisconnect>>(msg.Data);

                foreach (var file in files) {
                    LogHelper.Info($"File {file.file}, message {msg.MessageType}");

                    try {
                        Context.FilesDao.Delete(file.file);
                    } catch (Exception e) {
                        LogHelper.Error("Error UpdatingDB in FileAddedRemoved " + e.Message);
                    }
                }

                Context.NotifyAPI.SendMessage(new NotifyMessage() {
                    MessageType = replyType,
                    Success = true,
                    Data = Utils.SerializeJSON(files.Select(b => new FileState() {
                        FilePath = b.file,
                        FolderId = b.guid
                    }).ToList())
                });
            } catch (Exception e) {
                LogHelper.Error("Error in FileAddedRemoved " + e.Message);
            }
        }

        private void DoLogout() {
            try {
                LogHelper.Info("Got new logout message");
                // A null configuration is how logout is passed to UpdateConfig.
                Context.ServiceControlAPI.UpdateConfig(null);
            } catch (Exception e) {
                LogHelper.Error("Error in DoLogout " + e.Message);
            }
        }

        private void DoLogoutAndReply(NotifyMessage msg, int pipeId) {
            DoLogout();
            // The reply always reports success, because DoLogout catches its own errors.
            ReplyGeneric("", NotifyMessageType.DoLogoutReply, msg.Id, true, pipeId);
        }

        /// <summary>
        /// Only AccountType is copied into an otherwise default ConfigSettings; err holds that
        /// serialized object as the reply payload, and stays empty if an exception occurred.
        /// </summary>
        private void DoReplyUserData(NotifyMessage msg, int pipeId) {
            var success = true;
            var errorMsg = "";
            var err = "";
            try {
                var userData = new ConfigSettings();
                if (Context.ConfigSettings != null) {
                    userData.AccountType = Context.ConfigSettings.AccountType;
                }

                err = Utils.SerializeJSON(userData);
                LogHelper.Info($"DoReplyUserData for pipe {pipeId}");
            } catch (Exception e) {
                LogHelper.Error("Error in DoReplyUserData " + e.Message);
                success = false;
                errorMsg = e.Message;
            }

            ReplyGeneric(err, NotifyMessageType.GetUserDataReply, msg.Id, success, pipeId, errorMsg);
        }

        private void DoGetLogin(NotifyMessage msg, int pipeId) {
            var success = true;
            var errorMsg = "";

            try {
                LogHelper.Info("DoGetLogin->try to perform the login.");
                _loginMessageSync.WaitOne();

                ConfigSettings settings = Utils.DeserializeJSON<ConfigSettings>(msg.Data);

                LogHelper.Info("Got new login message");
                // Both proxy flags are forced off, whatever the client sent.
                settings.UseProxy = false;
                settings.BypassProxy = false;
                Context.ServiceControlAPI.UpdateConfig(settings);
            } catch (Exception e) {
                e.LogExceptionError("Error in DoGetLogin");
                success = false;
                errorMsg = e.Message;
            } finally {
                _loginMessageSync.ReleaseMutex();
            }

            // A reply is always sent; a null or invalid payload ends up here with success false
            // and the exception message.
            ReplyGeneric("", NotifyMessageType.DoLoginReply, msg.Id, success, pipeId, errorMsg);
        }

        private void ReplyGeneric(string data, NotifyMessageType replyMessage, string Id, bool success, int pipeId,
            string errorMsg = null) {
            LogHelper.Debug(string.Format("ReplyGeneric {0}", replyMessage));
            // The request's Id is copied into the reply so the client can match it to the request.
            var msg = NotifyMessage.Create(Id, replyMessage, data);

            msg.Update(success, errorMsg);
            Context.NotifyAPI.SendMessage(msg, pipeId);
        }

        private void DoGetManagedFiles(NotifyMessageType replyMessage, string Id, int pipeId) {
            LogHelper.Debug(string.Format("DoSyncDoGetManagedFilesReport {0}", replyMessage));
            var err = "";
            // Without a FileWatcherProvider the reply reports failure with an empty payload.
            var success = FileWatcherProvider != null;
            if (success) {
                // Locking ManagedFiles keeps the snapshot consistent with any other code that
                // locks the same object.
                lock (FileWatcherProvider.ManagedFiles) {
                    err = Utils.SerializeJSON(FileWatcherProvider.ManagedFiles.Values.ToList());
                }

                LogHelper.Info($"DoGetManagedFiles for pipe {pipeId}");
            }

            ReplyGeneric(err, replyMessage, Id, success, pipeId);
        }

        /// <summary>
        /// Sends no reply; any exception, including one from a null provider, is only logged.
        /// </summary>
        private void DoCancelTests(string Id, int pipeId) {
            try {
                LogHelper.Info("DoCancelTests");
                FileWatcherProvider.CancelRunningTests();
                LogHelper.Info("DoCancelTests-after");
            } catch (Exception e) {
                e.LogExceptionError("DoCancelTests");
            }
        }
    }
}
