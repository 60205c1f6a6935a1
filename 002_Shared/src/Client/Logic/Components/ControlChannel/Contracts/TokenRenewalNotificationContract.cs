using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// Id is the id of the token to renew; TimeLeft is passed on to the token provider as is.
    /// </summary>
    [DataContract]
    public class TokenRenewalNotificationContract
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "timeLeft")]
        public int TimeLeft { get; set; }
    }
}
