namespace SyncInterfaces.Models
{
    /// <summary>
    /// Per-user entry of the add-in's local configuration.
    /// </summary>
    public class UserInfo
    {
        public string Name { get; set; }
        public string LastAddinLoginTime { get; set; }
        public bool IsFirstAddinLogin { get; set; }
    }
}
