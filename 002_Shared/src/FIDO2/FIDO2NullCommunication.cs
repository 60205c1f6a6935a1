using System.Threading.Tasks;

namespace Shared.FIDO2
{
    /// <summary>
    /// Used where the platform offers no security-key access: every call fails with an internal
    /// error and no response.
    /// </summary>
    public class FIDO2NullCommunication : IFIDO2Communication
    {
        public Task<FIDO2Result> RegisterAsync(string request) => Task.FromResult(NoDevice());

        public Task<FIDO2Result> AuthenticateAsync(string request) => Task.FromResult(NoDevice());

        public bool IsNull() => true;

        private static FIDO2Result NoDevice()
        {
            return new FIDO2Result(null, new Fido2Error { error_code = Fido2ErrorCode.FidoErrInternal, error_text = "No FIDO2 device support on this platform." });
        }
    }
}
