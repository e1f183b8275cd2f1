using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Talvezo.DotNet.Utils.Json
{
    /// <summary>
    /// JSON text to and from objects. Serialize leaves out null values when ignoreNullValues is set,
    /// writes enums by name when includeEnums is set, and keeps the property names as declared when
    /// raw is set (camelCase otherwise). Reading matches names without regard to case.
    /// </summary>
    public static class JsonUtils
    {
        public static string Serialize(object obj, bool ignoreNullValues = false, bool includeEnums = false, bool raw = false)
        {
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = ignoreNullValues ? NullValueHandling.Ignore : NullValueHandling.Include,
            };
            if (includeEnums)
            {
                settings.Converters.Add(new StringEnumConverter());
            }
            if (!raw)
            {
                settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            }
            return JsonConvert.SerializeObject(obj, settings);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
