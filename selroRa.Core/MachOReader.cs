/*
 * Reads a file's leading magic number and builds MachO objects from it: one for a thin file, or
 * one per slice of a fat file. With thinning on, it rewrites a fat file on disk as just the slice
 * of the requested CPU type and returns that one thin MachO. Load turns TryLoad's result code into
 * either the list or an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace selroRa.Core
{
    public static class MachOReader
    {
        public static IEnumerable<MachO> Load(string fileName, bool useAppThinning, CPUType thinningCpuType)
        {
            switch (TryLoad(fileName, useAppThinning, thinningCpuType, out IEnumerable<MachO> result))
            {
                case MachOResult.MachO:
                case MachOResult.FatMacho:
                    return result;
                case MachOResult.NotDetermined:
                    // Any unrecognised magic number ends up here.
                    throw new InvalidOperationException("Given file is not a Mach-O file: " + fileName);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private static MachOResult TryLoad(string fileName, bool useAppThinning, CPUType thinningCpuType, out IEnumerable<MachO> result)
        {
            var machOs = new List<MachO>();
            var buffer = File.ReadAllBytes(fileName);
            using (var reader = new BinaryReader(new MemoryStream(buffer)))
            {
                var magic = (MachOMagic)reader.ReadUInt32();
                switch (magic)
                {
                    case MachOMagic.Fat2:
                    case MachOMagic.Fat:

                        // Fat headers are big-endian, so the count bytes are reversed before
                        // BitConverter reads them; for example, 00 00 00 02 becomes 2 on a
                        // little-endian host.
                        var bytes = reader.ReadBytes(4);
                        Array.Reverse(bytes);
                        var numberOfArchs = BitConverter.ToInt32(bytes, 0);
                        for (var i = 0; i < numberOfArchs; i++)
                        {
                            var fatArchHeader = default(FatArchHeader);
                            var fatArchHeaderSize = Marshal.SizeOf(fatArchHeader);
                            var headerPointer = Marshal.AllocHGlobal(fatArchHeaderSize);
                            // The record's file position is kept so MachO can later patch this
                            // slice's size field in place.
                            var archHeaderOffset = reader.BaseStream.Position;
                            var rawArchHeader = reader.ReadBytes(fatArchHeaderSize);
                            // Reversing the whole record turns each big-endian field
                            // little-endian, and also reverses the order of the fields within it.
                            Array.Reverse(rawArchHeader);
                            Marshal.Copy(rawArchHeader, 0, headerPointer, fatArchHeaderSize);

                            var archHeader = (FatArchHeader)Marshal.PtrToStructure(headerPointer, typeof(FatArchHeader));
                            Marshal.FreeHGlobal(headerPointer);

                            if (useAppThinning)
                            {
                                // Non-matching slices are skipped; if none matches, the loop ends
                                // and FatMacho is returned with an empty list.
                                if (thinningCpuType != archHeader.CpuType) continue;
                                var thinnedContent = new MachO(fileName, archHeader, (int)archHeaderOffset);
                                var data = thinnedContent.GetRawMachO();
                                // The fat container is replaced by just this slice's bytes, so
                                // every other slice and the fat header are gone from disk.
                                File.Delete(fileName);
                                File.WriteAllBytes(fileName, data);
                                // Reloaded as a thin file, so its fat header is default and
                                // offsets count from the file start.
                                machOs.Add(new MachO(fileName));
                                result = machOs;
                                return MachOResult.MachO;
                            }
                            // Without thinning, each slice reads its own bytes through the
                            // header's offset and size.
                            var macho = new MachO(fileName, archHeader, (int)archHeaderOffset);
                            machOs.Add(macho);
                        }

                        break;

                    case MachOMagic.MH_MAGIC_64:
                    case MachOMagic.MH_MAGIC:
                        machOs.Add(new MachO(fileName));
                        result = machOs;
                        return MachOResult.MachO;
                    default:
                        result = new List<MachO>();
                        return MachOResult.NotDetermined;
                }
            }
            result = machOs;
            return MachOResult.FatMacho;
        }
    }
}
