using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class PublicKeyContract
    {
        /// <summary>
        /// Key text is passed on exactly as received, with no decoding here.
        /// </summary>
        [DataMember(Name = "publicKey")]
        public string PublicKey { get; set; }
    }
}
