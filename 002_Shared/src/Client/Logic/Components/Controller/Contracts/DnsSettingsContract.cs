using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

[DataContract]
public class DnsSettingsContract
{
    [DataMember(Name = "domain")]
    public string Domain { get; set; }

    [DataMember(Name = "servers")]
    public List<string> Servers { get; set; }
}

/// <summary>
/// Settings with Servers null make both methods throw.
/// </summary>
public static class DnsSettingsExtensions
{
    public static List<string> ToDomains(this IEnumerable<DnsSettingsContract> dnsSettings)
    {
        return dnsSettings.SelectMany(dnsSetting => dnsSetting.Servers, 
                (dnsSetting, server) => "dns.server." + server + "." + dnsSetting.Domain)
            .ToList();
    }

    /// <summary>
    /// Splits the settings: plain servers for the "default" domain, and encoded names for every
    /// other domain.
    /// </summary>
    public static (List<string>, List<string>) ToDomainsExt(this List<DnsSettingsContract> dnsSettings)
    {
        // The domain match is exact and case sensitive; several "default" entries are merged in
        // order.
        var defaultDns = dnsSettings
            .Where(dnsSetting => dnsSetting.Domain == "default")
            .SelectMany(defaultDnsSettings => defaultDnsSettings.Servers)
            .ToList();

        var nonDefaultDns = dnsSettings
            .Where(dnsSetting => dnsSetting.Domain != "default")
            .ToList()
            .ToDomains();

        return (defaultDns, nonDefaultDns);
    }
}
