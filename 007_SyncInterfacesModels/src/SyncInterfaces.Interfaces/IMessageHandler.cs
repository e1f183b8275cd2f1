using SyncInterfaces.Models;

namespace SyncInterfaces.Interfaces {
    public delegate void AfterMessage(NotifyMessage msg);

    /// <summary>
    /// Takes the JSON messages that clients write to the service pipe.
    /// </summary>
    public interface IMessageHandler {
        event AfterMessage AfterMessageHandler;
        bool OnMessage(string str, int pipeIndex);
        bool SendMessage(NotifyMessage nm);
    }
}
