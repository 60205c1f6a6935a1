using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Validity dates are kept as strings and not parsed.
/// </summary>
[DataContract]
public class CertificateContract
{
    [DataMember(Name = "version")]
    public int Version { get; set; }

    [DataMember(Name = "serial")]
    public string Serial { get; set; }

    [DataMember(Name = "issuer")]
    public string Issuer { get; set; }

    [DataMember(Name = "validFrom")]
    public string ValidFrom { get; set; }

    [DataMember(Name = "validTo")]
    public string ValidTo { get; set; }

    [DataMember(Name = "subject")]
    public string Subject { get; set; }

    [DataMember(Name = "subjectPublicKey")]
    public string SubjectPublicKey { get; set; }

    [DataMember(Name = "certificate")]
    public string Certificate { get; set; }

    [DataMember(Name = "certificatePem")]
    public string CertificatePem { get; set; }

    /// <summary>
    /// Leaves out the full certificate bodies to keep log lines short.
    /// </summary>
    public override string ToString()
    {
        return $"Version: {Version}, Serial: {Serial}, Issuer: {Issuer}, ValidFrom: {ValidFrom}, ValidTo: {ValidTo}, " +
               $"Subject: {Subject}, SubjectPublicKey: {SubjectPublicKey}";
    }
}
