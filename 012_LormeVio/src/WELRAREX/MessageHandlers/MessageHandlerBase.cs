using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;

namespace WELRAREX.MessageHandlers
{
    /// <summary>
    /// A handler for one message kind, found by MessagesHandler in this assembly and given the
    /// service's context and provider.
    /// </summary>
    public abstract class MessageHandlerBase
    {
        public IAppContext AppContext { get; set; }

        public IFileWatcherProvider FileWatcherProvider { get; set; }

        public abstract NotifyMessageType NotifyMessageType { get; }

        public abstract NotifyMessageType NotifyMessageTypeReply { get; }

        public abstract bool DoHandle(string data, string Id, int pipeId);
    }
}
