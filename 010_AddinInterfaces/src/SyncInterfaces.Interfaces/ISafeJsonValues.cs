namespace SyncInterfaces.Interfaces
{
    /// <summary>
    /// A server model whose string values may arrive encoded; DoDecode turns them back into plain
    /// values once the model is read.
    /// </summary>
    public interface ISafeJsonValues
    {
        void DoDecode();
    }
}
