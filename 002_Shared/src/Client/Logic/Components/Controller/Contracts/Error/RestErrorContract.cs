using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    [DataContract]
    public class RestErrorContract
    {
        /// <summary>
        /// Error Id as reference in logs
        /// </summary>
        [DataMember(Name = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Error message defined by server
        /// </summary>
        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
