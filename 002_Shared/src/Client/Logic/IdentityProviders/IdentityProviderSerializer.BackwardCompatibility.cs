namespace Shared.Client.Logic.IdentityProviders
{
    public partial class IdentityProviderSerializer
    {
        /// <summary>
        /// Stands for the provider type enum of older versions, so their serialized providers still
        /// deserialize; only the stored number matters to the binary formatter.
        /// </summary>
        private enum ProviderType_BackwardCompatiblity
        {
            Credentials,
            Saml
        }
    }
}
