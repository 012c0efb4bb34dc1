using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace selroRa.Core
{
    /// <summary>
    /// A segment load command (LC_SEGMENT or LC_SEGMENT_64) with its sections.
    /// </summary>
    public class Segment : Command
    {
        private readonly Func<FileStream> streamProvider;
        private readonly long sliceOffset;

        public string Name { get; private set; }
        public long Size { get; private set; }
        public long FileOffset { get; private set; }
        public long FileSize { get; private set; }
        public IList<Section> Sections { get; private set; }

        public Segment(CommandType commandType, uint commandSize, long commandOffset, BinaryReader reader, Func<FileStream> streamProvider, bool is64, long sliceOffset)
            : base(commandType, commandSize, commandOffset, reader)
        {
            this.streamProvider = streamProvider;
            this.sliceOffset = sliceOffset;

            Name = ReadName(reader);
            ReadWord(reader, is64); // vmaddr
            Size = ReadWord(reader, is64);
            FileOffset = ReadWord(reader, is64);
            FileSize = ReadWord(reader, is64);
            reader.ReadInt32(); // maxprot
            reader.ReadInt32(); // initprot
            var numberOfSections = reader.ReadUInt32();
            reader.ReadUInt32(); // flags

            Sections = new List<Section>();
            for (var i = 0; i < numberOfSections; i++)
            {
                var sectionName = ReadName(reader);
                ReadName(reader); // segment name
                var address = ReadWord(reader, is64);
                var size = ReadWord(reader, is64);
                var offset = reader.ReadUInt32();
                var align = reader.ReadInt32();
                // reloff, nreloc, flags, reserved1, reserved2 (and reserved3 in section_64)
                reader.ReadBytes(is64 ? 24 : 20);
                Sections.Add(new Section(sectionName, address, size, offset - FileOffset, align, this));
            }

            reader.BaseStream.Position = commandOffset + commandSize;
        }

        /// <summary>
        /// The segment's bytes in the file.
        /// </summary>
        public byte[] GetData()
        {
            using (var stream = streamProvider())
            {
                stream.Seek(sliceOffset + FileOffset, SeekOrigin.Begin);
                return stream.ReadBytesOrThrow(checked((int)FileSize));
            }
        }

        private static string ReadName(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(16)).TrimEnd('\0');
        }

        private static long ReadWord(BinaryReader reader, bool is64)
        {
            return is64 ? reader.ReadInt64() : reader.ReadUInt32();
        }
    }
}
