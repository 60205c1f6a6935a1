using System.Threading.Tasks;

namespace Shared.FIDO2
{
    /// <summary>
    /// Talks to a security key on USB through the native FIDO2 library. Each call blocks until the
    /// key answers, so it runs off the calling thread.
    /// </summary>
    public class FIDO2OverUSBCommunication : IFIDO2Communication
    {
        public Task<FIDO2Result> RegisterAsync(string request)
        {
            return Task.Run(() =>
            {
                var response = FIDO2Wrapper.shim_fido2_register(request, out var error);
                return new FIDO2Result(response, error);
            });
        }

        public Task<FIDO2Result> AuthenticateAsync(string request)
        {
            return Task.Run(() =>
            {
                var response = FIDO2Wrapper.shim_fido2_authenticate(request, out var error);
                return new FIDO2Result(response, error);
            });
        }

        public bool IsNull() => false;
    }
}
