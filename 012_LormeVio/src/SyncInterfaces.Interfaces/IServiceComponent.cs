namespace SyncInterfaces.Interfaces {
    /// <summary>
    /// The part of the service that does its work; the service stops it last.
    /// </summary>
    public interface IServiceComponent {
        bool Stop();
    }
}
