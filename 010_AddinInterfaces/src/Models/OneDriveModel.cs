/*
 * Pairs a local directory with a remote root, both plain strings.
 */
namespace AddinInterfaces.Models
{
    public class OneDriveModel
    {
        public string LocalDirectory { get; set; }

        public string RemoteRoot { get; set; }
    }
}
