namespace LormeVio
{
    /// <summary>
    /// The service's sync component: SyncManagerBase's queue and loop with its default syncer.
    /// </summary>
    public class SyncManager : SyncManagerBase
    {
    }
}
