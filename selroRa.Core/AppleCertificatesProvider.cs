/*
 * Supplies the certificates that complete a chain for a signing certificate: a root certificate
 * plus one intermediate, both read from resources embedded in this assembly. Results are cached
 * per issuer distinguished name, so each issuer loads its resources once. Dispose disposes every
 * cached certificate, including instances already handed to callers.
 */
namespace selroRa.Core
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;

    public class AppleCertificatesProvider : IAppleCertificatesProvider, IDisposable
    {
        /// <summary>
        /// Keyed by the issuer's Name string; each value lists the root certificate first, then the
        /// intermediate.
        /// </summary>
        private readonly IDictionary<string, IEnumerable<X509Certificate2>> intermediateCertificatesByIssuer;

        private readonly string incRootCertificatePath = "selroRa.Core.Resources.RootCertificate.cer";
        private readonly string g1IntermediateCertificatePath = "selroRa.Core.Resources.IntermediateG1Certificate.cer";
        private readonly string g3IntermediateCertificatePath = "selroRa.Core.Resources.IntermediateG3Certificate.cer";

        public AppleCertificatesProvider()
        {
            intermediateCertificatesByIssuer = new Dictionary<string, IEnumerable<X509Certificate2>>();

        }

        public void Dispose()
        {
            if (this.intermediateCertificatesByIssuer != null)
            {
                foreach (var certList in this.intermediateCertificatesByIssuer.Values)
                {
                    foreach (var cert in certList)
                    {
                        cert?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Picks the intermediate from the issuer's OU: "G3" selects the resource at
        /// g3IntermediateCertificatePath, "Apple Worldwide Developer Relations" the one at
        /// g1IntermediateCertificatePath. Any other OU throws AppleSigningException before anything
        /// is cached, so the next call with that issuer throws again.
        /// </summary>
        public IEnumerable<X509Certificate2> GetRootCertificates(X509Certificate2 certificate)
        {
            var x509Issuer = new X509Issuer(certificate.IssuerName);
            var issuerKey = certificate.IssuerName.Name;

            // A cache hit returns the same list and certificate instances as the first call.
            if (intermediateCertificatesByIssuer.TryGetValue(issuerKey, out var existingIntermediates))
            {
                return existingIntermediates;
            }

            var intermediates = new List<X509Certificate2>();

            var assembly = Assembly.GetExecutingAssembly();
            var incRootStream = assembly.GetManifestResourceStream(incRootCertificatePath);
            var incRootCertificate = new X509Certificate2(incRootStream.ReadBytesOrThrow());

            intermediates.Add(incRootCertificate);

            string intermediateCertificatePath;

            if (x509Issuer.OU == "G3")
            {
                intermediateCertificatePath = this.g3IntermediateCertificatePath;
            }
            else if (x509Issuer.OU == "Apple Worldwide Developer Relations")
            {
                intermediateCertificatePath = this.g1IntermediateCertificatePath;
            }
            else
            {
                throw new AppleSigningException("There's no intermediate certificate currently supported for issuer: '" + issuerKey + "'");
            }

            var intermediateStream = assembly.GetManifestResourceStream(intermediateCertificatePath);
            var intermediateCertificate = new X509Certificate2(intermediateStream.ReadBytesOrThrow());

            intermediates.Add(intermediateCertificate);

            // Cached only after both certificates load; the earlier TryGetValue keeps this Add
            // from meeting a duplicate key.
            intermediateCertificatesByIssuer.Add(issuerKey, intermediates);

            return intermediates;
        }
    }
}
