namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// A login action with a remember-me choice.
    /// </summary>
    public interface IAuthenticationsAction : ILoginAction
    {
        bool RememberMe { get; }
    }
}
