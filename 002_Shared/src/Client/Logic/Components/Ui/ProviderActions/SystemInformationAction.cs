using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Carries system information without any group ids.
    /// </summary>
    public class SystemInformationAction : Action
    {
        public SystemInformationAction(string message)
        {
            Message = message;
            GroupIds = new List<string>();
        }

        public string Message { get; }

        public override string ToString()
        {
            return "Message: " + Message;
        }
    }
}
