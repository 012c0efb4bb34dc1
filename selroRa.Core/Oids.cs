/*
 * Holds the object identifiers for two code-directory attributes and for the SHA-1 and SHA-256
 * digest algorithms. Each is built once from its dotted-decimal string and shared as a static Oid.
 */
using System.Security.Cryptography;

namespace selroRa.Core
{
    // From: http://www.alvestrand.no/objectid/index.html
    internal static class Oids
    {
        /// <summary>
        /// Private, so callers see only the Oid objects built below and not the raw strings.
        /// </summary>
        private static class DottedDecimalValues
        {
            internal const string CodeDirectoryInfoPlist = "1.2.840.113635.100.9.1";
            internal const string CodeDirectoryShaData = "1.2.840.113635.100.9.2";

            internal const string Sha1 = "1.3.14.3.2.26";
            internal const string Sha256 = "2.16.840.1.101.3.4.2.1";
        }

        internal static readonly Oid CodeDirectoryInfoPlist = new Oid(DottedDecimalValues.CodeDirectoryInfoPlist);
        internal static readonly Oid CodeDirectoryShaData = new Oid(DottedDecimalValues.CodeDirectoryShaData);

        internal static readonly Oid Sha1 = new Oid(DottedDecimalValues.Sha1);
        internal static readonly Oid Sha256 = new Oid(DottedDecimalValues.Sha256);
    }
}
