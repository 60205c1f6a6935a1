using System;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// Notice asking for multi-factor renewal; Done takes the response when it succeeds,
    /// NeedNewCredentials asks for a full new sign-in.
    /// </summary>
    public class RenewalMfaConsumable : IConsumable
    {
        public string Message { get; }

        public Action<PostAuthenticationResponse> Done { get; }

        public Action NeedNewCredentials { get; }

        public RenewalMfaConsumable(string message, Action<PostAuthenticationResponse> done, Action needNewCredentials)
        {
            Message = message;
            Done = done;
            NeedNewCredentials = needNewCredentials;
        }
    }
}
