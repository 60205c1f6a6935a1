using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

[DataContract]
public class DeviceScriptFileContract
{
    [DataMember(Name = "name")]
    public string Name { get; set; }

    [DataMember(Name = "filename")]
    public string Filename { get; set; }

    /// <summary>
    /// Raw file bytes, left out of ToString.
    /// </summary>
    [DataMember(Name = "file")]
    public byte[] File { get; set; }

    public override string ToString()
    {
        return "Name: " + Name + ", Filename: " + Filename;
    }
}
