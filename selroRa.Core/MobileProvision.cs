using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;

namespace selroRa.Core
{
    /// <summary>
    /// A provisioning profile: CMS signed data whose content is an XML plist.
    /// </summary>
    public class MobileProvision : IDisposable
    {
        private readonly byte[] fileData;
        private readonly PDictionary plist;
        private SignedCms signedCms;

        /// <summary>
        /// The plist is parsed from the CMS content and never re-encoded. The raw bytes are kept
        /// for Save.
        /// </summary>
        private MobileProvision(byte[] fileData)
        {
            this.fileData = fileData;
            signedCms = new SignedCms();
            signedCms.Decode(fileData);

            using (var content = new MemoryStream(signedCms.ContentInfo.Content))
            {
                // A profile whose top-level plist value is not a dictionary throws
                // InvalidCastException here.
                plist = (PDictionary)PObject.FromStream(content);
            }
        }

        public static MobileProvision LoadFromFile(string path)
        {
            return new MobileProvision(File.ReadAllBytes(path));
        }

        public PDictionary Entitlements
        {
            // Null when the key is missing or not a dictionary.
            get { return plist["Entitlements"] as PDictionary; }
        }

        /// <summary>
        /// The team identifiers the profile names.
        /// </summary>
        public IEnumerable<string> TeamIdentifierPrefix
        {
            // Empty when TeamIdentifier is missing. Entries that are not strings are skipped.
            get { return plist.GetArray("TeamIdentifier").OfType<PString>().Select(s => s.Value); }
        }

        /// <summary>
        /// Writes the profile as it was read, signature included.
        /// </summary>
        public void Save(string path)
        {
            File.WriteAllBytes(path, fileData);
        }

        public void Dispose()
        {
            // Calling Dispose again does nothing, because signedCms is null after the first call.
            if (signedCms != null)
            {
                foreach (var certificate in signedCms.Certificates)
                {
                    certificate.Dispose();
                }
                signedCms = null;
            }
        }
    }
}
