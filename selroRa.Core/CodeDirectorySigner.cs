/*
 * Produces a detached CMS signature over code-signing data, using a developer certificate loaded
 * from a password-protected file. The constructor loads that certificate and adds the root
 * certificates the provider returns for it. GenerateSignature builds signed attributes from two
 * hex-encoded code-directory hashes, signs with SHA-256 and returns the encoded message. The
 * private helpers turn the hex strings into bytes and wrap them as ASN.1 attribute values: one
 * attribute holds digests tagged with their algorithm, the other holds a plist of hashes. Dispose
 * releases the developer certificate, and the provider too if it is disposable.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace selroRa.Core
{
    public class CodeDirectorySigner : IDisposable
    {
        private readonly IAppleCertificatesProvider certificatesProvider;
        /// <summary>
        /// The developer certificate comes first, then the root certificates. All of them are
        /// handed to every signer, so they end up in the message's certificate set.
        /// </summary>
        private readonly List<X509Certificate2> certificatesList;

        public X509Certificate2 DeveloperCert { get; private set; }

        public CodeDirectorySigner(
            string signerCertificatePath, System.Security.SecureString certificatePassword)
        {
            if (string.IsNullOrEmpty(signerCertificatePath))
            {
                throw new ArgumentException("signerCertificatePath");
            }

            if (certificatePassword == null)
            {
                throw new ArgumentNullException("certificatePassword");
            }

            this.certificatesList = new List<X509Certificate2>();
            this.certificatesProvider = new AppleCertificatesProvider();
            // The file is opened as a certificate with its private key, using the password. The
            // same object signs the data and is embedded in the message.
            this.DeveloperCert = new X509Certificate2(signerCertificatePath, certificatePassword, X509KeyStorageFlags.DefaultKeySet);
            this.certificatesList.Add(this.DeveloperCert);
            // Roots are looked up from the developer certificate, so it must be loaded before this
            // call.
            IEnumerable<X509Certificate2> rootCertificates = this.certificatesProvider.GetRootCertificates(this.DeveloperCert);
            this.certificatesList.AddRange(rootCertificates);
        }

        /// <summary>
        /// Each hash argument is a hex string with two digits per byte. A null or empty one is
        /// rejected before any ASN.1 is built.
        /// </summary>
        public byte[] GenerateSignature(byte[] dataToSign, string sha1CodeDirectoryHash, string sha256CodeDirectoryHash)
        {
            if (dataToSign == null)
            {
                throw new ArgumentNullException("dataToSign");
            }

            if (string.IsNullOrEmpty(sha1CodeDirectoryHash))
            {
                throw new ArgumentException("sha1CodeDirectoryHash");
            }

            if (string.IsNullOrEmpty(sha256CodeDirectoryHash))
            {
                throw new ArgumentException("sha256CodeDirectoryHash");
            }

            var contentInfo = new ContentInfo(dataToSign);
            // Passing true makes the signature detached: the content is hashed and signed but left
            // out of the encoded message, so a verifier must supply dataToSign itself.
            var signedCms = new SignedCms(contentInfo, true);

            var signer = new CmsSigner();
            var codeDirectoryShaData = CreateCodeDirectoryShaDataAttribute(sha1CodeDirectoryHash, sha256CodeDirectoryHash);
            var codeDirectoryInfoPlist = CreateCodeDirectoryInfoPlistAttribute(sha1CodeDirectoryHash, sha256CodeDirectoryHash);

            signer.SignedAttributes.Add(new Pkcs9SigningTime());
            signer.SignedAttributes.Add(codeDirectoryShaData);
            signer.SignedAttributes.Add(codeDirectoryInfoPlist);
            signer.Certificate = this.DeveloperCert;
            signer.Certificates.AddRange(this.certificatesList.ToArray());
            signer.DigestAlgorithm = Oids.Sha256;
            // EndCertOnly limits chain building to the signing certificate alone. The certificates
            // added above, developer and roots, are still written into the message.
            signer.IncludeOption = X509IncludeOption.EndCertOnly;

            signedCms.ComputeSignature(signer);

            return signedCms.Encode();
        }

        public void Dispose()
        {
            // Setting DeveloperCert to null after disposal means a second Dispose call skips it
            // through the null-conditional.
            this.DeveloperCert?.Dispose();
            this.DeveloperCert = null;
            (this.certificatesProvider as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Builds one attribute holding two values, SHA-1 first and then SHA-256, each encoded by
        /// AddAsnEncodedData.
        /// </summary>
        private static CryptographicAttributeObject CreateCodeDirectoryShaDataAttribute(string sha1CodeDirectoryHash, string sha256CodeDirectoryHash)
        {
            var attributeValues = new AsnEncodedDataCollection();

            AddAsnEncodedData(attributeValues, Oids.CodeDirectoryShaData, Oids.Sha1, DecodeHex(sha1CodeDirectoryHash));
            AddAsnEncodedData(attributeValues, Oids.CodeDirectoryShaData, Oids.Sha256, DecodeHex(sha256CodeDirectoryHash));
            return new CryptographicAttributeObject(Oids.CodeDirectoryShaData, attributeValues);
        }

        /// <summary>
        /// Encodes SEQUENCE { algorithm OID, OCTET STRING digest } under BER rules and tags it with
        /// the attribute OID before adding it to the collection.
        /// </summary>
        private static void AddAsnEncodedData(AsnEncodedDataCollection attributeValues, Oid oid, Oid hashAlgorithm, byte[] octetString)
        {
            var asnWriter = new AsnWriter(AsnEncodingRules.BER);

            using (var sequence = asnWriter.PushSequence())
            {
                asnWriter.WriteObjectIdentifier(hashAlgorithm.Value);
                asnWriter.WriteOctetString(octetString);
            }

            var asnEncodedData = new AsnEncodedData(oid, asnWriter.Encode());
            attributeValues.Add(asnEncodedData);
        }

        private static CryptographicAttributeObject CreateCodeDirectoryInfoPlistAttribute(string sha1CodeDirectoryHash, string sha256CodeDirectoryHash)
        {
            var asnWriter = new AsnWriter(AsnEncodingRules.DER);

            byte[] sha1DirectoryHash = DecodeHex(sha1CodeDirectoryHash);
            byte[] sha256DirectoryHash = DecodeHex(sha256CodeDirectoryHash);

            // The plist carries the SHA-1 hash whole and the SHA-256 hash cut to its first
            // HashSize.Sha1 bytes, so a 32-byte SHA-256 digest contributes only its first 20
            // bytes.
            var hashesArray = new PArray
            {
                new PData(sha1DirectoryHash),
                new PData(sha256DirectoryHash.Take(HashSize.Sha1).ToArray())
            };

            var dictionary = new PDictionary();
            // The dictionary has a single key, cdhashes, mapped to the two-element array.
            dictionary["cdhashes"] = hashesArray;

            var dictionaryContents = dictionary.ToByteArray(true);
            // The serialized plist becomes the content of a DER OCTET STRING, which is the
            // attribute's only value.
            asnWriter.WriteOctetString(dictionaryContents);

            var codeDirectoryInfoPlist = new AsnEncodedData(Oids.CodeDirectoryInfoPlist, asnWriter.Encode());

            var codeDirectoryInfoPlistValues = new AsnEncodedDataCollection(codeDirectoryInfoPlist);
            return new CryptographicAttributeObject(Oids.CodeDirectoryInfoPlist, codeDirectoryInfoPlistValues);
        }

        /// <summary>
        /// Reads two hex characters per output byte in base 16, so "0aFF" becomes { 0x0A, 0xFF };
        /// upper and lower case both parse.
        /// </summary>
        private static byte[] DecodeHex(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }

            return bytes;
        }
    }
}
