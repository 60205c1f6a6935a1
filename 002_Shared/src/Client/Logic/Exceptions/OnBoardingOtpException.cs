using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// Has no constructor taking a message. Callers set the OTP text and username through
    /// properties.
    /// </summary>
    public class OnBoardingOtpException : Exception
    {
        public string OtpMessage { get; set; }
        public string Username { get; set; }
    }
}
