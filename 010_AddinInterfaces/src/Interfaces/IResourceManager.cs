/*
 * LoadResources takes a culture, a fallback culture and the resource assembly; GetString looks a
 * string up by name.
 */
using System.Globalization;
using System.Reflection;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// The add-in's localized strings.
    /// </summary>
    public interface IResourceManager
    {
        string GetString(string name);
        bool LoadResources(CultureInfo cultureInfo, CultureInfo fallBackInfo, Assembly assembly);
    }
}
