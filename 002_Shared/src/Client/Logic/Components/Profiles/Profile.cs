using System;
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Client.Url;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Profiles
{
    /// <summary>
    /// A connection profile: display name, controller URL and identity provider, stored as JSON
    /// through ProfileContract.
    /// </summary>
    public class Profile
    {
        public string Name { get; set; }
        public ControllerUrl ControllerUrl { get; }
        public IdentityProvider IdentityProvider { get; private set; }

        /// <summary>
        /// Combines the controller URL hash and the provider name's stable hash, so the id changes
        /// whenever either one changes.
        /// </summary>
        public string ExtractedId => (ControllerUrl.GetHashCode() * 397 ^ IdentityProvider.Name.GetStableHashCode()).ToString();

        public Profile(string name, ControllerUrl controllerUrl, IdentityProvider identityProvider)
        {
            Name = name;
            // A profile always has a controller URL and an identity provider; a null for either
            // throws.
            ControllerUrl = controllerUrl ?? throw new UrlException("Invalid Controller URL.", DisplayMessages.InvalidControllerUrl);
            IdentityProvider = identityProvider ?? throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
        }

        public void UpdateIdentityProvider(IdentityProvider provider)
        {
            IdentityProvider = provider;
        }

        public static Profile CreateFromJson(string json)
        {
            var contract = Serializer.ToObject<ProfileContract>(json, new IdentityProviderConverter());
            // new Uri throws on a missing or malformed controllerUrl in the JSON, before the
            // constructor checks run.
            var controllerUrl = new ControllerUrl(new Uri(contract.ControllerUrl), contract.Spa);
            
            return new Profile(contract.Name, controllerUrl, contract.IdentityProvider);
        }

        public string ToJsonString()
        {
            return Serializer.ToJson(CreateContract(), new IdentityProviderConverter());
        }

        private ProfileContract CreateContract()
        {
            return new ProfileContract
            {
                Name = Name,
                ControllerUrl = ControllerUrl.Url.ToString(),
                Spa = ControllerUrl.Spa,
                IdentityProvider = IdentityProvider
            };
        }

        /// <summary>
        /// Sends only the host of the controller URL and the provider name, not the full URL or the
        /// provider data.
        /// </summary>
        public App.Connection.LiveApps.Empower.Outgoing.Contracts.ProfileOutgoingContract CreateOutgoingContract()
        {
            return new App.Connection.LiveApps.Empower.Outgoing.Contracts.ProfileOutgoingContract
            {
                Id = ExtractedId,
                Name = Name,
                Server = ControllerUrl.Url.Host,
                IdentityProvider = IdentityProvider.Name
            };
        }

        /// <summary>
        /// Compares the name, URL, SPA config and provider name only; other provider settings are
        /// not compared. The other profile must be non-null.
        /// </summary>
        public bool NeedsUpdate(Profile other)
        {
            return Name != other.Name ||
                   !ControllerUrl.Url.Equals(other.ControllerUrl.Url) ||
                   !Equals(ControllerUrl.Spa, other.ControllerUrl.Spa) ||
                   IdentityProvider.Name != other.IdentityProvider.Name;
        }
    }

    /// <summary>
    /// Serialized form of a profile; the member names are the JSON keys, so renaming them breaks
    /// profiles already stored.
    /// </summary>
    [DataContract]
    public class ProfileContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "controllerUrl")]
        public string ControllerUrl { get; set; }
        [DataMember(Name = "spa")]
        public SpaConfig Spa { get; set; }
        [DataMember(Name = "identityProvider")]
        public IdentityProvider IdentityProvider { get; set; }
    }
}
