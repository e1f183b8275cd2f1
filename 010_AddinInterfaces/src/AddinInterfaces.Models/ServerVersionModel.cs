
namespace AddinInterfaces.Models
{
    /// <summary>The backend's version (server: version route).</summary>
    public class ServerVersionModel
    {
        public string Version { get; set; }
    }
}
