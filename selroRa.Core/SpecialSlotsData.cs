/*
 * Computes SHA-1 and SHA-256 digests of the files at a bundle's InfoPlistPath and
 * CodeResourcesPath, and optionally of a requirements blob, storing each result as a pair.
 */
using System;
using System.IO;

namespace selroRa.Core
{
    public class SpecialSlotsData
    {
        public (byte[] sha1, byte[] sha256) BoundInfoPlist { get; set; }
        public (byte[] sha1, byte[] sha256) InternalRequirements { get; set; }
        public (byte[] sha1, byte[] sha256) ResourceDirectory { get; set; }
        public (byte[] sha1, byte[] sha256) ApplicationSpecific { get; set; }
        public (byte[] sha1, byte[] sha256) Entitlements { get; set; }
        public (byte[] sha1, byte[] sha256) DerEntitlements { get; set; }

        /// <summary>
        /// Only three slots are filled here. ApplicationSpecific, Entitlements and DerEntitlements
        /// stay default pairs with both arrays null unless set afterwards, and InternalRequirements
        /// also stays that way when requirements is null.
        /// </summary>
        public SpecialSlotsData(Bundle bundle, byte[] requirements = null)
        {
            if (bundle == null)
            {
                throw new ArgumentNullException("bundle");
            }
            BoundInfoPlist = GetHashCodes(bundle.InfoPlistPath);
            ResourceDirectory = GetHashCodes(bundle.CodeResourcesPath);
            if (null != requirements)
            {
                InternalRequirements = GetHashCodes(requirements);
            }
        }

        public (byte[] sha1Hash, byte[] sha256Hash) GetHashCodes(string filePath)
        {
            // The whole file is read into memory, and the same bytes are hashed twice.
            byte[] contents = File.ReadAllBytes(filePath);
            return (CryptoUtils.GetSha1Hash(contents), CryptoUtils.GetSha256Hash(contents));
        }

        public (byte[] sha1Hash, byte[] sha256Hash) GetHashCodes(byte[] data)
        {
            return (CryptoUtils.GetSha1Hash(data), CryptoUtils.GetSha256Hash(data));
        }
    }
}
