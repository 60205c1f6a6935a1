using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Spa;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Profile
{
    /// <summary>
    /// These DataMember names are the keys in the stored profile JSON. Renaming one stops existing
    /// stored profiles from reading that field.
    /// </summary>
    [DataContract]
    public class ProfileContract
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "controllerUrl")] public string ControllerUrl { get; set; }
        [DataMember(Name = "spa")] public SpaConfig Spa { get; set; }

        [DataMember(Name = "identityProvider")]
        public IdentityProvider? IdentityProvider { get; set; }
    }

    public class Profile
    {
        public string Name { get; set; }
        public ControllerUrl ControllerUrl { get; }
        public IdentityProvider? IdentityProvider { get; private set; }

        /// <summary>
        /// Storage key for the profile. It is built from the controller URL and the provider name,
        /// never from Name, so renaming a profile keeps its ID. IdentityProvider must be set.
        /// </summary>
        public string ExtractedId
        {
            get
            {
                var hash = ControllerUrl.GetHashCode();
                // Combines the two hashes, and int overflow wraps in the default unchecked
                // context. For example, hash 2 and name hash 5 give 2*397 = 794, and 794 ^ 5 =
                // 799.
                hash = (hash * 397) ^ IdentityProvider!.Name.GetStableHashCode();
                return hash.ToString();
            }
        }

        public Profile(string name, ControllerUrl controllerUrl, IdentityProvider? identityProvider)
        {
            Name = name;
            ControllerUrl = controllerUrl;
            IdentityProvider = identityProvider;
        }

        public void UpdateIdentityProvider(IdentityProvider? provider)
        {
            IdentityProvider = provider;
        }

        public static Profile CreateFromJson(string json)
        {
            var profileContract = Serializer.ToObject<ProfileContract>(json, new IdentityProviderConverter());
            // new Uri throws ArgumentNullException for a missing URL and a FormatException subtype
            // for a malformed one. Callers of this method catch those exception types.
            var controllerUrl = new ControllerUrl(new Uri(profileContract.ControllerUrl), profileContract.Spa);
            return new Profile(profileContract.Name, controllerUrl, profileContract.IdentityProvider);
        }

        public string ToJsonString()
        {
            var json = Serializer.ToJson(CreateContract(), new IdentityProviderConverter());
            return json;
        }

        private ProfileContract CreateContract()
        {
            return new ProfileContract
            {
                Name = Name,
                ControllerUrl = ControllerUrl.Url.ToString(),
                Spa = ControllerUrl.Spa,
                IdentityProvider = IdentityProvider!
            };
        }

        public ProfileOutgoingContract CreateOutgoingContract()
        {
            return new ProfileOutgoingContract
            {
                Id = ExtractedId,
                Name = Name,
                Server = ControllerUrl.Url.Host,
                IdentityProvider = IdentityProvider!.Name
            };
        }
    }
}
