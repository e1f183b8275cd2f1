namespace SyncInterfaces.Models
{
    /// <summary>The server's answer to a cycle tag request.</summary>
    public class CycleTagResponse
    {
        public CycleValues ScenarioCycleValues { get; set; }
    }
}
