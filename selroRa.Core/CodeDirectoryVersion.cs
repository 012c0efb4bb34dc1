using System;

namespace selroRa.Core
{
    /// <summary>
    /// Code directory versions; each one adds fields to the code directory header.
    /// </summary>
    public enum CodeDirectoryVersion
    {
        SupportsSCatteredSignature = 0x20100,
        SupportsTeamID = 0x20200,
        Supports64bitCodeLimit = 0x20300,
        ExecSegment = 0x20400,
        XNU_iOS11 = 0x20400
    }

    [Flags]
    public enum CodeDirectoryFlags
    {
        None = 0
    }
}
