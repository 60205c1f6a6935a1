namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// The phases of the login handler.
    /// </summary>
    public enum LoginState
    {
        Setup,
        NeedsProcessing,
        Login,
        OnBoardingOtp,
        LoggingIn
    }
}
