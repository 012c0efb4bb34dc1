namespace selroRa.Core
{
    /// <summary>
    /// Magic numbers of the code signature blobs, as Apple's code signing format stores them
    /// (big-endian).
    /// </summary>
    public enum CodeSignatureMagic : uint
    {
        CSMAGIC_REQUIREMENT = 0xfade0c00,
        CSMAGIC_REQUIREMENTS = 0xfade0c01,
        CSMAGIC_CODEDIRECTORY = 0xfade0c02,
        CSMAGIC_EMBEDDED_SIGNATURE = 0xfade0cc0,
        CSMAGIC_BLOBWRAPPER = 0xfade0b01,
        CSMAGIC_ENTITLEMENT = 0xfade7171,
        CSMAGIC_ENTITLEMENTDER = 0xfade7172
    }
}
