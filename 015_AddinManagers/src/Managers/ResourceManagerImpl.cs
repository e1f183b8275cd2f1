/*
 * Loads the string entries of a culture's resources from an assembly into one lookup table,
 * layering a fallback culture under the requested one. LoadResources clears the table, records the
 * assembly's manifest resource names, loads the fallback culture and then the requested culture,
 * so entries of the requested culture overwrite fallback entries with the same key. GetString then
 * reads from that table.
 */
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace AddinManagers.Managers
{
    public class ResourceManagerImpl :  AddinInterfaces.Interfaces.IResourceManager
    {
        private string _resourceBaseName;
        private readonly Dictionary<string, string> _stringKeys = new Dictionary<string, string>();
        private readonly HashSet<string> _availableResources = new HashSet<string>();

        public ResourceManagerImpl(string resourceBaseName)
        {
            _resourceBaseName = resourceBaseName;
        }

        public string GetString(string name)
        {
            if (!_stringKeys.TryGetValue(name, out var v))
            {
                // A missing key is logged and null is returned.
                LogHelper.Warn("Can't find resource " + name);
            }

            return v;
        }

        private bool AppendResources(CultureInfo cultureInfo, Assembly assembly)
        {
            try
            {
                // The base name is joined directly to the culture name, so "App.Strings." with
                // "de-DE" gives "App.Strings.de-DE".
                var cultureName = _resourceBaseName + cultureInfo.Name;
                LogHelper.Info("Loading culture " + cultureName);
                var rm = new ResourceManager(cultureName, assembly);
                // With both flags true, ResourceManager may load the set and fall back to parent
                // cultures; null means nothing was found.
                var rSet = rm.GetResourceSet(cultureInfo, true, true);
                if (rSet == null)
                {
                    LogHelper.Warn("Can't find culture set " + cultureName);
                }
                else
                {
                    foreach (System.Collections.DictionaryEntry entry in rSet)
                    {
                        // Non-string resources are skipped.
                        if (entry.Value is string desc)
                        {
                            var key = (string)entry.Key;
                            _stringKeys[key] = desc;
                        }
                    }
                }
                rm.ReleaseAllResources();
            }
            catch (Exception ex)
            {
                // Errors are logged and the method still returns true, so a failure in one culture
                // does not stop the other from loading.
                ExceptionUtils.LogExceptionError(ex, nameof(AppendResources));
            }

            return true;
        }

        public bool LoadResources(CultureInfo cultureInfo, CultureInfo fallBackInfo, Assembly assembly)
        {
            _stringKeys.Clear();
            foreach (var resourceName in assembly.GetManifestResourceNames())
            {
                LogHelper.Info("Available resource at " + resourceName);
                _availableResources.AddIfNotExists(resourceName);
            }

            // Skipped when both arguments are the same CultureInfo, which avoids loading it twice.
            if (fallBackInfo != cultureInfo)
            {
                AppendResources(fallBackInfo, assembly);
            }

            AppendResources(cultureInfo, assembly);
            return true;
        }
    }
}
