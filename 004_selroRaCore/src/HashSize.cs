namespace selroRa.Core
{
    /// <summary>
    /// Digest lengths in bytes; they are typed as byte, so callers cast them for Take or array
    /// sizes.
    /// </summary>
    public static class HashSize
    {
        public const byte Sha1 = 20;
        public const byte Sha256 = 32;
    }
}
