namespace Shared.Client.Resources
{
    /// <summary>
    /// The texts of a failed sign-in; the base class is the one for user name and password.
    /// </summary>
    public class AuthenticationDisplayMessages
    {
        public virtual string AuthenticationFailed => DisplayMessages.InvalidPassword;
    }
}
