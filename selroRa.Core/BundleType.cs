using System;

namespace selroRa.Core
{
    public enum BundleType
    {
        Application,
        Framework
    }

    public enum AppArchiveType
    {
        App,
        Zip,
        Ipa
    }

    /// <summary>
    /// Flag values are distinct powers of two so they can be combined bitwise and tested
    /// separately.
    /// </summary>
    [Flags]
    public enum PathRuleFlags
    {
        NONE = 0,
        OPTIONAL = 1,
        OMITTED = 2,
        NESTED = 4,
        EXCLUSION = 8,
        TOP = 16
    }

    public enum Endianess
    {
        BigEndian,
        LittleEndian
    }
}
