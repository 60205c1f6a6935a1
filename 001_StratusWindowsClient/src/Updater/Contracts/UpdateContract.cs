using System.Runtime.Serialization;

namespace Stratus.WindowsClient.Updater.Contracts
{
    /// <summary>
    /// Parameters of the updater service's "update" call: the verified installer to run.
    /// </summary>
    [DataContract]
    public class UpdateContract
    {
        [DataMember(Name = "path")]
        public string Path { get; set; }
    }
}
