using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class PasswordWarningContract
    {
        [DataMember(Name = "expires")]
        public string Expires { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        public override string ToString()
        {
            // Expires is kept as the server's string with no parsing on the client.
            return "Expires: " + Expires + ", Message: " + Message;
        }
    }
}
