using SyncInterfaces.Models;

namespace SyncInterfaces.Interfaces {
    /// <summary>
    /// Sends a message to one connected client (pipeId) or, with -1, to all of them.
    /// </summary>
    public interface INotifyAPI {
        bool SendMessage(NotifyMessage nm, int pipeId = -1);
    }
}
