using SyncInterfaces.Models;

namespace SyncInterfaces.Interfaces {
    /// <summary>
    /// Collects log lines meant for the server and sends them on.
    /// </summary>
    public interface ILogManager {
        bool Init(IAppContext appContext);
        bool End();
        void Add(ServerLog log);
        bool Flush();
    }
}
