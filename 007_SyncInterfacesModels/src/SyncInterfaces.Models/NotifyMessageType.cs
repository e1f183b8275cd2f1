/*
 * Lists the values a NotifyMessage's MessageType can take; most request kinds are followed by a
 * reply kind, while PipeReady, ExitApp, CancelTestsRequest, MsgSyncPermissions and the SYPMsg
 * kinds have no reply member here.
 */
namespace SyncInterfaces.Models {
    /// <summary>
    /// Message kinds on the service pipe; they travel as names.
    /// </summary>
    public enum NotifyMessageType {
        PipeReady,
        GetManagedFiles,
        GetManagedFilesReply,
        DoLogin,
        DoLoginReply,
        DoLogout,
        DoLogoutReply,
        /// <summary>
        /// MapSyncConnect and MapSyncDisconnect are followed by FolderConnectedReply and
        /// FolderDisconnectedReply rather than by same-named reply kinds.
        /// </summary>
        MapSyncConnect,
        FolderConnectedReply,
        MapSyncDisconnect,
        FolderDisconnectedReply,
        GetUserData,
        GetUserDataReply,
        ExitApp,
        CancelTestsRequest,
        MsgReSyncDirectoryPermissions,
        MsgReSyncDirectoryPermissionsReply,
        MsgSyncPermissions,
        SYPMsgInitStarted,
        SYPMsgRefreshBacklog,
        SYPMsgUpdateServerConfig,
        SYPMsgProgressStarting,
        SYPMsgSyncedFile,
        SYPMsgAllSyncCompleted,
        SYPMsgConnectedFiles,
        SYPMsgDisconnectedFiles,
    }
}
