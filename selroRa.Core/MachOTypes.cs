using System;
using System.Runtime.InteropServices;

namespace selroRa.Core
{
    [Flags]
    public enum CPUType
    {
        CPU_ARCH_ABI64 = 0x01000000,
        CPU_TYPE_ARM64 = 0x0100000C
    }

    /// <summary>
    /// Mach-O file types (the filetype field of the header).
    /// </summary>
    public enum FileType : uint
    {
        Object = 0x1,
        Execute = 0x2,
        FixedVMLibrary = 0x3,
        Core = 0x4,
        Preload = 0x5,
        Dylib = 0x6,
        Dylinker = 0x7,
        Bundle = 0x8,
        DylibStub = 0x9,
        Dsym = 0xA,
        KextBundle = 0xB
    }

    /// <summary>
    /// The first four bytes of a file, read little-endian: the fat magics are stored big-endian
    /// (CA FE BA BE, CA FE BA BF).
    /// </summary>
    public enum MachOMagic : uint
    {
        MH_MAGIC = 0xFEEDFACE,
        MH_MAGIC_64 = 0xFEEDFACF,
        Fat = 0xBEBAFECA,
        Fat2 = 0xBFBAFECA
    }

    public enum MachOResult
    {
        MachO,
        FatMacho,
        NotDetermined
    }

    public enum CommandType : uint
    {
        LC_SEGMENT = 0x1,
        LC_SEGMENT_64 = 0x19,
        LC_CODE_SIGNATURE = 0x1D,
        LC_DYLIB_CODE_SIGN_DRS = 0x2B
    }

    /// <summary>
    /// A fat_arch entry. MachOReader reverses its 20 big-endian bytes as a whole before marshalling
    /// them, so the fields stand here in reverse file order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FatArchHeader
    {
        public uint Align;
        public uint Size;
        public uint Offset;
        public int CpuSubType;
        public CPUType CpuType;
    }
}
