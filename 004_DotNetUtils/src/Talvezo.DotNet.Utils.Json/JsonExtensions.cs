using Newtonsoft.Json;

namespace Talvezo.DotNet.Utils.Json
{
    /// <summary>
    /// JSON text of an object and back. Names are written as declared and read without regard to case.
    /// </summary>
    public static class JsonExtensions
    {
        public static string Serialize(this object obj, bool ignoreNullValue = false, bool indent = false, bool minified = false) =>
            JsonConvert.SerializeObject(obj, indent && !minified ? Formatting.Indented : Formatting.None,
                new JsonSerializerSettings { NullValueHandling = ignoreNullValue ? NullValueHandling.Ignore : NullValueHandling.Include });

        public static T Deserialize<T>(this string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
