using SyncInterfaces.Models;

namespace SyncInterfaces.Interfaces {
    /// <summary>
    /// What a client message may ask of the service itself: new settings (null logs out) or an
    /// end to the process.
    /// </summary>
    public interface IServiceControlAPI {
        bool UpdateConfig(ConfigSettings configSettings);
        void CloseApp();
    }
}
