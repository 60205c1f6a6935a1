using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders
{
    public partial class IdentityProviderSerializer
    {
        public byte[] Serialize(IdentityProvider provider)
        {
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            // MemoryStream.ToArray still returns the data after Close.
            formatter.Serialize(stream, provider);
            stream.Close();
            return stream.ToArray();
        }

        /// <summary>
        /// Resolves types by type name alone. The assembly name in the stream is ignored, so data
        /// written under older type locations still loads.
        /// </summary>
        private sealed class DeserializationBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                return RebindType(typeName);
            }
        }

        /// <summary>
        /// A null input returns null. Any failure is logged and also returns null, so stored data
        /// that cannot be read acts like having no provider.
        /// </summary>
        public IdentityProvider? Deserialize(byte[]? provider)
        {
            if (provider == null)
            {
                return null;
            }

            try
            {
                var formatter = new BinaryFormatter();
                var stream = new MemoryStream(provider);
                formatter.Binder = new DeserializationBinder();
                var deserialized = formatter.Deserialize(stream);
                stream.Close();
                return (IdentityProvider?)deserialized;
            }
            catch (Exception ex)
            {
                Log.Warn($"could not deserialize stored provider with exception '{ex.Message}'");
                return null;
            }
        }

        /// <summary>
        /// Maps older fully qualified type names to the current types. Any other name is looked up
        /// in the executing assembly, and Assembly.GetType returns null when no type matches.
        /// </summary>
        public static Type RebindType(string typeName)
        {
            return typeName switch
            {
                "Shared.Client.Base.Types.Tokens.CredentialProvider" or
                    "Shared.Client.Types.Provider.CredentialProvider" => typeof(CredentialProvider),
                "Shared.Client.Base.Types.Tokens.SamlProvider" or
                    "Shared.Client.Types.Provider.SamlProvider" => typeof(SamlProvider),
                "Shared.Client.Base.Types.Tokens.IdentityProvider" => typeof(IdentityProvider),
                "Shared.Client.Base.Types.Tokens.ProviderType" or
                    "Shared.Client.Types.Provider.ProviderType" =>
                    typeof(ProviderType_BackwardCompatiblity),
                _ => Assembly.GetExecutingAssembly().GetType(typeName),
            };
        }
    }
}
