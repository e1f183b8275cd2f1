/*
 * Exposes the add-in's local configuration to sync code by delegating to
 * AddinUtils.GetLocalConfig.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using SyncInterfaces.Models;

namespace AddinAPI
{
    public class SyncConfigurationProvider : ISyncConfigurationProvider
    {
        public AddinLocalConfiguration GetLocalConfig() => AddinUtils.GetLocalConfig();
    }
}
