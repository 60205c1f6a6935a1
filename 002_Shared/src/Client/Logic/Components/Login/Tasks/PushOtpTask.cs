using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Tasks
{
    /// <summary>
    /// Tracks a pending push OTP task and whether it was cancelled or produced a result.
    /// </summary>
    public class PushOtpTask
    {
        public Task Task { get; set; }
        public bool Canceled;
        public bool HasResult;
    }
}
