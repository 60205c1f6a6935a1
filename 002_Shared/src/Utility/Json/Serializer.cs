using System;
using Newtonsoft.Json;

namespace Shared.Utility.Json
{
    /// <summary>
    /// JSON over Newtonsoft.Json, which honours [DataContract], [DataMember(Name)] and [JsonConstructor].
    /// </summary>
    public static class Serializer
    {
        public static string ToJson(object value, params JsonConverter[] converters)
        {
            return JsonConvert.SerializeObject(value, converters);
        }

        /// <summary>
        /// Text that is not valid JSON for T throws FormatException.
        /// </summary>
        public static T ToObject<T>(this string json, params JsonConverter[] converters)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json, converters);
            }
            catch (JsonException e)
            {
                throw new FormatException(e.Message, e);
            }
        }
    }
}
