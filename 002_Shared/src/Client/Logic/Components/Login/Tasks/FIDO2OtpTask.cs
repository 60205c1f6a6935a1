namespace Shared.Client.Logic.Components.Login.Tasks
{
    /// <summary>
    /// Has no members of its own; it only marks a FIDO2 OTP task as separate from a push OTP task.
    /// </summary>
    public class FIDO2OtpTask : PushOtpTask
    {
    }
}
