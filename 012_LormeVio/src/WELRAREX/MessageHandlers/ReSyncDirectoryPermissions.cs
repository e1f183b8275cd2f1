/*
 * Handles the directory-permissions resync request: the file watcher provider updates physical
 * file permissions, the outcome goes back as the reply's Success flag on the caller's pipe, and
 * DoHandle returns true whatever the outcome.
 */
using System;
using DotNetUtils;
using SyncInterfaces.Models;

namespace WELRAREX.MessageHandlers
{
    public class ReSyncDirectoryPermissions : MessageHandlerBase
    {
        public override NotifyMessageType NotifyMessageType => NotifyMessageType.MsgReSyncDirectoryPermissions;

        public override NotifyMessageType NotifyMessageTypeReply =>
            NotifyMessageType.MsgReSyncDirectoryPermissionsReply;

        public override bool DoHandle(string data, string Id, int pipeId)
        {
            LogHelper.Info("ReSyncDirectoryPermissions");

            var msgReply = NotifyMessage.Create(Id, NotifyMessageTypeReply);
            var success = FileWatcherProvider.UpdatePhysicalFilesPermissions(true);
            msgReply.Success = success;
            AppContext.NotifyAPI.SendMessage(msgReply, pipeId);
            return true;
        }
    }
}
