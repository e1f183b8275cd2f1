using AddinInterfaces.Models;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Hands the API the add-in's local (per-user) configuration.
    /// </summary>
    public interface ISyncConfigurationProvider
    {
        AddinLocalConfiguration GetLocalConfig();
    }
}
