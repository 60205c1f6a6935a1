using System.Threading.Tasks;

namespace Shared.FIDO2
{
    /// <summary>
    /// Sign-in with a security key; each call takes the request as a string and reports the outcome
    /// as a FIDO2Result.
    /// </summary>
    public interface IFIDO2Communication
    {
        Task<FIDO2Result> RegisterAsync(string request);
        Task<FIDO2Result> AuthenticateAsync(string request);

        bool IsNull();
    }
}
