using System;
using System.Security.Cryptography;

namespace selroRa.Core
{
    public static class CryptoUtils
    {
        public static byte[] GetSha1Hash(byte[] data)
        {
            return SHA1.HashData(data);
        }

        public static byte[] GetSha256Hash(byte[] data)
        {
            return SHA256.HashData(data);
        }

        /// <summary>
        /// Lowercase hex of the SHA-1 digest.
        /// </summary>
        public static string GetSha1HashString(byte[] data)
        {
            return Convert.ToHexStringLower(GetSha1Hash(data));
        }

        public static string GetSha256HashString(byte[] data)
        {
            return Convert.ToHexStringLower(GetSha256Hash(data));
        }

        /// <summary>
        /// The bytes a hex string spells; a plist writes them (as PData) in base64.
        /// </summary>
        public static byte[] HexToBase64(string hex)
        {
            return Convert.FromHexString(hex);
        }
    }
}
