using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Reply to sign-in holding the claims token and the DNS and network settings to apply.
/// </summary>
[DataContract]
public class AuthenticationResponseContract
{
    [DataMember(Name = "claimsToken")]
    public string ClaimsToken { get; set; }

    [DataMember(Name = "onDemandClaims")]
    public List<OnDemandClaimContract> OnDemandClaims { get; set; }

    [DataMember(Name = "customScriptChecksums")]
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; }

    [DataMember(Name = "onBoardingCookie")]
    public string OnBoardingCookie { get; set; }

    /// <summary>
    /// Private setter: only deserialization fills the DNS lists, so they stay null unless the reply
    /// includes them.
    /// </summary>
    [DataMember(Name = "dnsServers")]
    public List<string> DnsServers { get; private set; }

    [DataMember(Name = "dnsSearchDomains")]
    public List<string> DnsSearchDomains { get; private set; }

    [DataMember(Name = "blockLocalDnsRequests")]
    public bool BlockLocalDnsRequests { get; set; }

    [DataMember(Name = "enforceWindowsNetworkProfileAsDomain")]
    public bool EnforceWindowsNetworkProfileAsDomain { get; set; }

    [DataMember(Name = "inactivityTimeoutMinutes")]
    public int InactivityTimeoutMinutes { get; set; }

    [DataMember(Name = "passwordWarning")]
    public PasswordWarningContract PasswordWarning { get; set; }

    /// <summary>
    /// Leaves out ClaimsToken, OnBoardingCookie and PasswordWarning, so these are never written to
    /// logs.
    /// </summary>
    public override string ToString()
    {
        return $"OnDemandClaims: {OnDemandClaims.ToArrayString()}, DeviceScriptChecksums: {DeviceScriptChecksums.ToArrayString()}, DnsServers: {DnsServers.ToArrayString()}, DnsSearchDomains: {DnsSearchDomains.ToArrayString()}, " +
               $"BlockLocalDnsRequests: {BlockLocalDnsRequests}, EnforceWindowsNetworkProfileAsDomain: {EnforceWindowsNetworkProfileAsDomain}, InactivityTimeout: {InactivityTimeoutMinutes}";
    }
}
