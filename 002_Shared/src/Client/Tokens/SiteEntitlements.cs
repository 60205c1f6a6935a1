using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Sorted by Name without regard to case; a null compares before any instance.
    /// </summary>
    public class SiteEntitlements : IComparable<SiteEntitlements>
    {
        public string Name { get; set; }
        public string ShortName { get; set; }
        public List<Entitlement> Entitlements { get; set; }

        public int CompareTo(SiteEntitlements siteEntitlement)
        {
            if (siteEntitlement == null) return 1;

            // Two null names compare as equal.
            return String.Compare(Name, siteEntitlement.Name, StringComparison.OrdinalIgnoreCase);
        }
    }
    
    /// <summary>
    /// Ordering uses Name only, so different entitlements with the same name sort as ties.
    /// </summary>
    public class Entitlement : IComparable<Entitlement>
    {
        public string Name { get; set; }
        public List<EntitlementAction> Actions { get; set; }
        public List<string> Conditions { get; set; }
        public List<AppShortcutContract> AppShortcuts { get; set; }
        public List<string> PolicyNames { get; set; }

        public int CompareTo(Entitlement entitlement)
        {
            if (entitlement == null) return 1;

            return String.Compare(Name, entitlement.Name, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Description of an action; ports are kept as strings.
    /// </summary>
    public class EntitlementAction
    {
        public string Action { get; set; }
        public string Subtype { get; set; }
        public List<string> Hosts { get; set; }
        public List<string> Ports { get; set; }
        public List<string> Types { get; set; }
    }
}
