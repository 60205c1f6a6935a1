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
            var b = new BinaryFormatter();
            var m = new MemoryStream();
            b.Serialize(m, provider);
            m.Close();
            return m.ToArray();
        }

        private sealed class DeserializationBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                return RebindType(typeName);
            }
        }

        public IdentityProvider? Deserialize(byte[]? provider)
        {
            if (provider == null)
            {
                return null;
            }

            try
            {
                var b = new BinaryFormatter();
                var m = new MemoryStream(provider);
                b.Binder = new DeserializationBinder();
                var o = b.Deserialize(m);
                m.Close();
                return (IdentityProvider?)o;
            }
            catch (Exception ex)
            {
                Log.Warn($"could not deserialize stored provider with exception '{ex.Message}'");
                return null;
            }
        }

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
