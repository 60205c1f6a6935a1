using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Convert server contract to actual instances
    /// </summary>
    public class IdentityProviderConverter : JsonConverter
    {
        public override bool CanRead => true;
        /// <summary>
        /// Read-only converter: WriteJson always throws, so writing must go through the default
        /// serializer.
        /// </summary>
        public override bool CanWrite => false;

        /// <summary>
        /// Check if we can convert from type
        /// </summary>
        /// <param name="objectType">Testable type</param>
        /// <returns>True if we can produce this type</returns>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(IdentityProvider);
        }
        
        /// <summary>
        /// Produce concrete object from json
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            // Throws if "type" is missing. Names match exactly and are case-sensitive, unlike the
            // lowercase service discovery names.
            JObject jo = JObject.Load(reader);
            string type = jo["type"]!.Value<string>();

            return type switch
            {
                "CredentialProvider" => jo.ToObject<CredentialProvider>(serializer),
                "CertificateProvider" => jo.ToObject<CertificateProvider>(serializer),
                "SamlProvider" => jo.ToObject<SamlProvider>(serializer),
                "OidcProvider" => jo.ToObject<OidcProvider>(serializer),
                _ => throw new NotSupportedException($"Identity provider type '{type}' is not supported.")
            };
        }

        /// <summary>
        /// Serialization is not supported
        /// </summary>
        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            throw new NotSupportedException("Writing identity providers is not supported.");
        }
    }
}
