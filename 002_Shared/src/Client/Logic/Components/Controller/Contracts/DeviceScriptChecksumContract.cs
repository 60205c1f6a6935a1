using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

[DataContract]
public class DeviceScriptChecksumContract
{
    [DataMember(Name = "name")]
    public string Name { get; set; }

    [DataMember(Name = "filename")]
    public string Filename { get; set; }

    /// <summary>
    /// SHA-256 checksum kept as the text received.
    /// </summary>
    [DataMember(Name = "checksumSha256")]
    public string ChecksumSha256 { get; set; }

    public override string ToString()
    {
        return "Name: " + Name + ", Filename: " + Filename + ", ChecksumSha256: " + ChecksumSha256;
    }
}
