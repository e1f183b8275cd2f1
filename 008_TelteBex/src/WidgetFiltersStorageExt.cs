using AddinInterfaces.Models;
using Talvezo.DotNet.Utils.Json;
using System.Collections.Generic;

namespace TelteBex
{
    /// <summary>
    /// Creates widget filter storages from JSON holding either a list of storages or a single storage.
    /// </summary>
    public static class WidgetFiltersStorageExt
    {
        public static object CreateFromJson(string content)
        {
            // A leading "[" is taken to mean a JSON array of storages; leading whitespace or a
            // null string is not handled here.
            if (content.StartsWith("["))
            {
                return JsonUtils.Deserialize<WidgetFiltersStorages>(content);
            }

            var storages = new WidgetFiltersStorages();
            var storage = JsonUtils.Deserialize<WidgetFiltersStorage>(content);
            // A null result or a storage with no values yields an empty collection instead of
            // null.
            if (storage != null && storage.FilterStorageValues != null)
            {
                // Split a single storage into one storage per filter value
                foreach (var value in storage.FilterStorageValues)
                {
                    storages.Add(new WidgetFiltersStorage
                    {
                        Key = storage.Key,
                        FilterStorageValues = new List<FiltersStorageValues> { value }
                    });
                }
            }
            return storages;
        }
    }
}
