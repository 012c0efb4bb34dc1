namespace selroRa.Core
{
    /// <summary>
    /// Digest lengths in bytes.
    /// </summary>
    public static class HashSize
    {
        public const byte Sha1 = 20;
        public const byte Sha256 = 32;
    }
}
