/*
 * Loads the string entries of .NET resource sets from an assembly into one key-to-text map and
 * answers lookups from that map. LoadResources clears the map and logs the assembly's manifest
 * resource names. It then loads the fallback culture first when it differs from the requested one,
 * and the requested culture after it. Requested entries therefore overwrite fallback ones, and
 * keys the requested culture lacks keep the fallback text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;
using AddinInterfaces.Interfaces;
using DotNetUtils;

namespace AddinManagers.Managers
{
    /// <summary>
    /// Resource manager implementation. Used to read resource files for internalization of the Excel add-in.
    /// </summary>
    public class ResourceManagerImpl : IResourceManager
    {
        public ResourceManagerImpl(string resourceBaseName)
        {
            _resourceBaseName = resourceBaseName;
        }
        public string GetString(string name)
        {
            // A missing key (none given too) is logged and null is returned, so callers must handle null.
            string val = null;
            if (name == null || !_stringKeys.TryGetValue(name, out val))
            {
                LogHelper.Warn("Can't find resource " + name);
            }
            return val;
        }

        private bool AppendResources(CultureInfo cultureInfo, Assembly assembly)
        {
            try
            {
                // The resource base name is the configured base with the culture name appended.
                var assemblyPath = _resourceBaseName + cultureInfo.Name;
                LogHelper.Info("Loading culture " + assemblyPath);
                var rm = new ResourceManager(assemblyPath, assembly);
                // Both flags are true, so the set is loaded if needed and the lookup falls back to
                // parent cultures.
                var cultureSet = rm.GetResourceSet(cultureInfo, true, true);

                if (cultureSet == null)
                {
                    LogHelper.Warn("Can't find culture set " + assemblyPath);
                }
                else
                {
                    foreach (var item in cultureSet)
                    {
                        // Only entries with string values are copied; non-string resources are
                        // skipped.
                        if (item is System.Collections.DictionaryEntry entry && entry.Value is string strVal)
                        {
                            var key = (string)entry.Key;
                            _stringKeys[key] = strVal;
                        }
                    }
                }

                // The strings have already been copied into the map, so the manager's resources
                // can be released.
                rm.ReleaseAllResources();
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "AppendResources");

            }
            // The result is true in every case, including a missing set or a caught exception.
            return true;
        }
        public bool LoadResources(CultureInfo cultureInfo, CultureInfo fallBackInfo, Assembly assembly)
        {
            // Clearing first stops keys from an earlier culture from lingering after a reload.
            _stringKeys.Clear();
            //logging
            foreach(var resourceName in assembly.GetManifestResourceNames())
            {
                LogHelper.Info("Available resource at " + resourceName);
                _availableResources.AddIfNotExists(resourceName);
            }

            // loads default fall back.
            if (fallBackInfo!=cultureInfo)
            {
                AppendResources(fallBackInfo, assembly);
            }

            return AppendResources(cultureInfo, assembly);
        }

        private string _resourceBaseName;
        private Dictionary<string, string> _stringKeys = new Dictionary<string, string>();
        private HashSet<string> _availableResources = new HashSet<string>();
    }
}
