namespace Shared.Client.Logic.IdentityProviders.Interfaces
{
    /// <summary>
    /// A write-only flag for keeping credentials.
    /// </summary>
    public interface IRememberMe
    {
        bool RememberMe { set; }
    }
}
