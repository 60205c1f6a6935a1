using System.Security.Principal;
using Windows.Shared.UserSessionInfo;

namespace Stratus.WindowsClient.Plap.Login.Interfaces {
    /// <summary>
    /// Builds the login context for the given Windows user.
    /// </summary>
    public interface IUserLoginContextFactory {
        UserLoginContext Create(WindowsUser user);
    }
}
