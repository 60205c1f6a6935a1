using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Ranks certificates by an ordered list of template or issuer rules.
    /// </summary>
    public static class SecureCertificatePriorityExtensions
    {
        /// <summary>
        /// Certificates that match come first in rule order, earliest ValidTo first within each
        /// rule, and the rest keep their input order. Matches are flagged with HasPriority, which
        /// changes the inputs.
        /// </summary>
        public static List<SecureCertificate> SortCertificates(this List<SecureCertificate> certificates, List<CertificatePrioritiesContract> certificatePriorities)
        {
            var priorityList = new List<SecureCertificate>();
            var sortedCertificates = new List<SecureCertificate>();
            
            certificatePriorities.ForEach(certificatePriority =>
            {
                // A certificate that matches more than one rule is added more than once.
                priorityList.AddRange(certificates.FindAll(certificate =>
                    certificate.IsPrioritized(certificatePriority)).OrderBy(certificate => certificate.ValidTo));
            });

            priorityList.ForEach(priorityCertificate => priorityCertificate.HasPriority = true);

            sortedCertificates.AddRange(priorityList);
            // The remaining certificates are matched against the priority list by Id, so
            // certificates with the same Id count as matched.
            sortedCertificates.AddRange(certificates.FindAll(certificate =>
                !priorityList.Exists(priorityCertificate => priorityCertificate.Id == certificate.Id)));

            return sortedCertificates;
        }
        
        /// <summary>
        /// Returns the first list entry that matches the first rule with any match, without regard
        /// to validity dates; returns null if none match.
        /// </summary>
        public static SecureCertificate GetFirstPrioritizedCertificate(this List<SecureCertificate> certificates, IEnumerable<CertificatePrioritiesContract> certificatePriorities)
        {
            foreach (var certificatePriority in certificatePriorities)
            {
                var prioritizedCertificate = certificates.Find(certificate =>
                    certificate.IsPrioritized(certificatePriority));
                if (prioritizedCertificate != null)
                {
                    return prioritizedCertificate;
                }
            }
            
            return null;
        }
        
        private static bool IsPrioritized(this SecureCertificate secureCertificate,
            CertificatePrioritiesContract certificatePriority)
        {
            // A null rule or an unknown type never matches; the type names are case-sensitive.
            return certificatePriority?.Type switch
            {
                "Template" => certificatePriority.Value == secureCertificate.Template,
                "Issuer" => certificatePriority.Value == secureCertificate.Issuer,
                _ => false
            };
        }
    }
}
