using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace selroRa.Core
{
    /// <summary>
    /// Picks C, O, OU and CN out of the issuer's relative names; a part that is missing leaves
    /// its property null.
    /// </summary>
    public class X509Issuer
    {
        private readonly X500DistinguishedName issuerName;
        private readonly IEnumerable<string> issuerParts;

        public string C { get; private set; }
        public string O { get; private set; }
        public string OU { get; private set; }
        public string CN { get; private set; }

        public X509Issuer(X500DistinguishedName issuerName)
        {
            this.issuerName = issuerName;
            // One "key=value" part per relative name, values unquoted, so a comma inside a value
            // stays in it.
            this.issuerParts = issuerName.EnumerateRelativeDistinguishedNames().Select(name => name.GetSingleElementType().FriendlyName + "=" + name.GetSingleElementValue());
            this.ParseIssuer();
        }

        public override string ToString()
        {
            return this.issuerName.ToString();
        }

        private void ParseIssuer()
        {
            this.ParseIssuerPart("C", value => this.C = value);
            this.ParseIssuerPart("O", value => this.O = value);
            this.ParseIssuerPart("OU", value => this.OU = value);
            this.ParseIssuerPart("CN", value => this.CN = value);
        }

        private void ParseIssuerPart(string partName, Action<string> partSetter)
        {
            var partKey = partName + "=";
            // The key includes "=", so "O=" never matches an "OU=" part; the first match wins.
            var part = this.issuerParts.FirstOrDefault(p => p.TrimStart().StartsWith(partKey));
            if (!string.IsNullOrEmpty(part))
            {
                partSetter(part.Replace(partKey, string.Empty).Trim());
            }
        }
    }
}
